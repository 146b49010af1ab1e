#!/usr/bin/env python3
"""Stand-in Kafka broker for local runs and tests; not Apache Kafka.

One node on 127.0.0.1, one partition a topic, everything kept in memory. It speaks only
the API versions that librdkafka needs for SASL PLAIN (any user is let in), an idempotent
producer and a consumer group; each member that joins leads a generation of its own.
Record batches are stored as they come and handed out by offset.
It prints "listoffsets <client id> <topic>" once a consumer's start offset is fixed,
and "closed <client id>" when a consumer closes its fetching connection.
Usage: kafka_broker.py [port]   (9092 by default)"""
import socketserver, struct, sys, threading, time, uuid

HOST, PORT = '127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 9092
# api key -> the one version implemented (ApiVersions: 0..3, answered as 3)
VERSIONS = {0: 3, 1: 4, 2: 1, 3: 1, 8: 2, 9: 1, 10: 0, 11: 1, 12: 0, 13: 0, 14: 0, 17: 1, 18: 3, 22: 0, 36: 0}
logs = {}         # topic -> [(base offset, next offset, batch)]
commits = {}      # (group, topic, partition) -> offset
generations = {}  # group -> generation id
assignments = {}  # (group, member) -> assignment
producer_ids = [0]
state = threading.Condition()


def pack(fmt, *values):
    return struct.pack('>' + fmt, *values)


def string(s):
    return pack('h', -1) if s is None else pack('h', len(s.encode())) + s.encode()


def data(b):
    return pack('i', -1) if b is None else pack('i', len(b)) + b


def say(*words):
    sys.stdout.write(' '.join(map(str, words)) + '\n')
    sys.stdout.flush()


def end(log):
    return log[-1][1] if log else 0


class Reader:
    def __init__(self, buf):
        self.buf, self.pos = buf, 0

    def read(self, fmt):
        value = struct.unpack_from('>' + fmt, self.buf, self.pos)[0]
        self.pos += struct.calcsize('>' + fmt)
        return value

    def raw(self, n):
        self.pos += max(n, 0)
        return None if n < 0 else self.buf[self.pos - n:self.pos]

    def string(self):
        b = self.raw(self.read('h'))
        return None if b is None else b.decode()

    def bytes(self):
        return self.raw(self.read('i'))

    def array(self, item):
        return [item() for _ in range(max(self.read('i'), 0))]

    def uvarint(self):
        value = shift = 0
        while True:
            b = self.read('B')
            value |= (b & 0x7f) << shift
            shift += 7
            if b < 0x80:
                return value


def each(r, item):
    """Reads a request array and answers it with an array of item()'s answers."""
    answers = r.array(item)
    return pack('i', len(answers)) + b''.join(answers)


def per_partition(r, part):
    def topic():
        name = r.string()
        return string(name) + each(r, lambda: part(name))
    return each(r, topic)


def api_versions(r, client):
    return (pack('hB', 0, len(VERSIONS) + 1) + b''.join(pack('hhhB', k, 0, v, 0) for k, v in sorted(VERSIONS.items()))
            + pack('iB', 0, 0))


def metadata(r, client):
    n = r.read('i')
    names = list(logs) if n < 0 else [r.string() for _ in range(n)]
    with state:
        for name in names:
            logs.setdefault(name, [])
    partition = pack('hiiiiii', 0, 0, 0, 1, 0, 1, 0)
    return (pack('ii', 1, 0) + string(HOST) + pack('i', PORT) + string(None) + pack('ii', 0, len(names))
            + b''.join(pack('h', 0) + string(name) + pack('bi', 0, 1) + partition for name in names))


def produce(r, client):
    r.string(), r.read('h'), r.read('i')

    def part(name):
        index, records, pos = r.read('i'), r.bytes(), 0
        with state:
            log = logs.setdefault(name, [])
            base = end(log)
            while pos < len(records):
                batch = bytearray(records[pos:pos + 12 + struct.unpack_from('>i', records, pos + 8)[0]])
                pos += len(batch)
                struct.pack_into('>q', batch, 0, end(log))
                log.append((end(log), end(log) + struct.unpack_from('>i', batch, 23)[0] + 1, bytes(batch)))
            state.notify_all()
        return pack('ihqq', index, 0, base, -1)
    return per_partition(r, part) + pack('i', 0)


def fetch(r, client):
    r.read('i')
    deadline = time.time() + r.read('i') / 1000
    r.read('i'), r.read('i'), r.read('b')
    asked = r.array(lambda: (r.string(), r.array(lambda: (r.read('i'), r.read('q'), r.read('i')))))
    with state:
        while time.time() < deadline and not any(end(logs.get(t, [])) > o for t, ps in asked for p, o, m in ps):
            state.wait(deadline - time.time())
        answer = pack('ii', 0, len(asked))
        for name, parts in asked:
            log = logs.get(name, [])
            answer += string(name) + pack('i', len(parts))
            for index, offset, max_bytes in parts:
                records = b''.join(batch for base, following, batch in log if following > offset)
                answer += pack('ihqqi', index, 0, end(log), end(log), -1) + data(records)
    return answer


def list_offsets(r, client):
    r.read('i')

    def part(name):
        index, timestamp = r.read('i'), r.read('q')
        with state:
            offset = 0 if timestamp == -2 else end(logs.setdefault(name, []))
        say('listoffsets', client, name)
        return pack('ihqq', index, 0, -1, offset)
    return per_partition(r, part)


def offset_commit(r, client):
    group = r.string()
    r.read('i'), r.string(), r.read('q')

    def part(name):
        index, offset, _ = r.read('i'), r.read('q'), r.string()
        commits[(group, name, index)] = offset
        return pack('ih', index, 0)
    return per_partition(r, part)


def offset_fetch(r, client):
    group = r.string()

    def part(name):
        index = r.read('i')
        return pack('iq', index, commits.get((group, name, index), -1)) + string('') + pack('h', 0)
    return per_partition(r, part)


def find_coordinator(r, client):
    return pack('hi', 0, 0) + string(HOST) + pack('i', PORT)


def join_group(r, client):
    group = r.string()
    r.read('i'), r.read('i')
    member = r.string() or '%s-%s' % (client, uuid.uuid4())
    r.string()
    protocol, meta = r.array(lambda: (r.string(), r.bytes()))[0]
    with state:
        generations[group] = generation = generations.get(group, 0) + 1
    return (pack('hi', 0, generation) + string(protocol) + string(member) + string(member)
            + pack('i', 1) + string(member) + data(meta))


def sync_group(r, client):
    group = r.string()
    r.read('i')
    member = r.string()
    for to, assignment in r.array(lambda: (r.string(), r.bytes())):
        assignments[(group, to)] = assignment
    return pack('h', 0) + data(assignments.get((group, member), b''))


def init_producer_id(r, client):
    with state:
        producer_ids[0] += 1
        return pack('ihqh', 0, 0, producer_ids[0], 0)


HANDLERS = {0: produce, 1: fetch, 2: list_offsets, 3: metadata, 8: offset_commit, 9: offset_fetch,
            10: find_coordinator, 11: join_group, 12: lambda r, c: pack('h', 0),
            13: lambda r, c: pack('h', 0),
            14: sync_group, 17: lambda r, c: pack('h', 0) + pack('i', 1) + string('PLAIN'), 18: api_versions,
            22: init_producer_id, 36: lambda r, c: pack('h', 0) + string(None) + data(b'')}


class Connection(socketserver.BaseRequestHandler):
    def receive(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise EOFError
            buf += chunk
        return buf

    def handle(self):
        client, fetched = None, False
        try:
            while True:
                r = Reader(self.receive(struct.unpack('>i', self.receive(4))[0]))
                key, version, correlation = r.read('h'), r.read('h'), r.read('i')
                client, fetched = r.string(), fetched or key == 1
                if key == 18 and version >= 3:  # flexible header: skip its tagged fields
                    for _ in range(r.uvarint()):
                        r.uvarint(), r.raw(r.uvarint())
                answer = pack('i', correlation) + HANDLERS[key](r, client)
                self.request.sendall(pack('i', len(answer)) + answer)
        except (EOFError, ConnectionError):
            if fetched:
                say('closed', client)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = allow_reuse_address = True


if __name__ == '__main__':
    with Server((HOST, PORT), Connection) as server:
        say('listening', HOST, PORT)
        server.serve_forever()
