#!/usr/bin/env python3
"""Stand-in for the cloud web API that upload confirmation posts to; not the real cloud.

Answers each POST on 127.0.0.1 with JSON made from what it received: the path and the
request body.  Usage: cloud_api.py [port]   (8080 by default)"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        answer = json.dumps({'path': self.path, 'received': json.loads(body or 'null')}).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    print('listening 127.0.0.1', port, flush=True)
    ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
