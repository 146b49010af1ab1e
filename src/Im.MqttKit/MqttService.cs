/*
 * Drives libmosquitto through P/Invoke as a small MQTT client built around one native handle,
 * mosq, which lives from the constructor until DisposeAsync destroys it. Subscribe only records
 * topic handlers. ConnectAsyncWithAutoReconnect makes the first connection and then starts the
 * library's network thread. OnConnect and OnMessage run on that thread, so the handler map is
 * always used under a lock on itself. Topics reach the broker only from OnConnect, so they should
 * be registered before connecting.
 */
using EvmeTor.Market.Common.Util;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace EvmeTor.Im.MqttKit
{
    /// <summary>
    /// MQTT client on libmosquitto (Debian's libmosquitto1). Its network thread reconnects
    /// by itself, and every connection subscribes the registered topics again.
    /// </summary>
    public class MqttService
    {
        private const string TAG = "MqttService";
        private const string LIB = "libmosquitto.so.1";

        private readonly string host;
        private readonly int port;
        private IntPtr mosq;
        /// <summary>
        /// Volatile because the connect retry loop may read it on another thread after an await,
        /// while DisposeAsync sets it.
        /// </summary>
        private volatile bool disposed;
        private readonly Dictionary<string, Action<string, string>> handlers = new Dictionary<string, Action<string, string>>();
        // held here so that the collector keeps the callbacks that libmosquitto calls
        private readonly ConnectCallback onConnect;
        private readonly MessageCallback onMessage;

        static MqttService()
        {
            // Runs once per process, before any instance calls mosquitto_new.
            mosquitto_lib_init();
        }

        public MqttService(string host, int port, string clientId)
        {
            this.host = host;
            this.port = port;
            // A clean session is requested, so the broker keeps no subscriptions between
            // connections; this is why OnConnect subscribes every registered topic again.
            mosq = mosquitto_new(clientId, true, IntPtr.Zero);
            onConnect = OnConnect;
            onMessage = OnMessage;
            mosquitto_connect_callback_set(mosq, onConnect);
            mosquitto_message_callback_set(mosq, onMessage);
        }

        public void Subscribe(string topic, Action<string, string> handler)
        {
            lock (handlers)
            {
                // Replaces any handler already held for the topic and sends nothing to the broker,
                // so a topic added after connecting is subscribed only on the next connection.
                handlers[topic] = handler;
            }
        }

        public async Task ConnectAsyncWithAutoReconnect()
        {
            // Governs the network thread's own reconnects: the wait starts at 1 s, grows after
            // each failure and is capped at 10 s.
            mosquitto_reconnect_delay_set(mosq, 1, 10, true);
            int rc;
            // The first connect is a blocking native call with a 60 s keepalive, retried every 2 s
            // until it returns 0 or disposed is set.
            while (!disposed && (rc = mosquitto_connect(mosq, host, port, 60)) != 0)
            {
                Log.e(TAG, $"MQTT connect to {host}:{port} failed ({rc}), retrying.");
                await Task.Delay(2000);
            }
            if (!disposed)
            {
                // Started only after a first successful connect; from then on the network thread
                // reconnects by itself and calls OnConnect with each result.
                mosquitto_loop_start(mosq);
            }
        }

        public Task SendBroadcastAsync(string topic, string payload)
        {
            var bytes = Encoding.UTF8.GetBytes(payload);
            // Sent at QoS 1 without retain; a non-zero result is only logged, never thrown or
            // retried, and the returned task is always already complete.
            var rc = mosquitto_publish(mosq, IntPtr.Zero, topic, bytes.Length, bytes, 1, false);
            if (rc != 0)
            {
                Log.e(TAG, $"MQTT publish to '{topic}' failed ({rc}).");
            }
            return Task.CompletedTask;
        }

        public Task DisposeAsync()
        {
            disposed = true;
            // Disconnect must come before loop_stop with force false, which waits for the network
            // thread to end on its own; after destroy the handle must not be used again.
            mosquitto_disconnect(mosq);
            mosquitto_loop_stop(mosq, false);
            mosquitto_destroy(mosq);
            Log.i(TAG, $"MQTT disconnected from {host}:{port}.");
            return Task.CompletedTask;
        }

        private void OnConnect(IntPtr m, IntPtr obj, int rc)
        {
            // A non-zero code means the broker refused, so nothing is subscribed for that
            // connection.
            if (rc != 0)
            {
                Log.e(TAG, $"MQTT connection to {host}:{port} refused ({rc}).");
                return;
            }
            lock (handlers)
            {
                foreach (var topic in handlers.Keys)
                {
                    mosquitto_subscribe(m, IntPtr.Zero, topic, 1);
                }
                Log.i(TAG, $"MQTT connected to {host}:{port}, subscribed: {string.Join(", ", handlers.Keys)}");
            }
        }

        private void OnMessage(IntPtr m, IntPtr obj, IntPtr message)
        {
            var msg = Marshal.PtrToStructure<MosquittoMessage>(message);
            // Topic and payload are copied into managed memory while the callback still holds the
            // native message; a zero-length payload becomes an empty array.
            var topic = Marshal.PtrToStringAnsi(msg.topic);
            var payload = new byte[msg.payloadlen];
            Marshal.Copy(msg.payload, payload, 0, msg.payloadlen);
            Action<string, string> handler;
            lock (handlers)
            {
                // Exact string match only, so a message whose topic has no handler is dropped.
                handlers.TryGetValue(topic, out handler);
            }
            // Runs outside the lock on the network thread, so a slow handler holds up the next
            // message but not Subscribe.
            handler?.Invoke(topic, Encoding.UTF8.GetString(payload));
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MosquittoMessage
        {
            public int mid;
            public IntPtr topic;
            public IntPtr payload;
            public int payloadlen;
            public int qos;
            [MarshalAs(UnmanagedType.I1)] public bool retain;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ConnectCallback(IntPtr mosq, IntPtr obj, int rc);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MessageCallback(IntPtr mosq, IntPtr obj, IntPtr message);

        [DllImport(LIB)] private static extern int mosquitto_lib_init();
        [DllImport(LIB)] private static extern IntPtr mosquitto_new(string id, [MarshalAs(UnmanagedType.I1)] bool cleanSession, IntPtr obj);
        [DllImport(LIB)] private static extern void mosquitto_connect_callback_set(IntPtr mosq, ConnectCallback callback);
        [DllImport(LIB)] private static extern void mosquitto_message_callback_set(IntPtr mosq, MessageCallback callback);
        [DllImport(LIB)] private static extern int mosquitto_reconnect_delay_set(IntPtr mosq, uint delay, uint delayMax, [MarshalAs(UnmanagedType.I1)] bool exponential);
        [DllImport(LIB)] private static extern int mosquitto_connect(IntPtr mosq, string host, int port, int keepalive);
        [DllImport(LIB)] private static extern int mosquitto_loop_start(IntPtr mosq);
        [DllImport(LIB)] private static extern int mosquitto_loop_stop(IntPtr mosq, [MarshalAs(UnmanagedType.I1)] bool force);
        [DllImport(LIB)] private static extern int mosquitto_subscribe(IntPtr mosq, IntPtr mid, string topic, int qos);
        [DllImport(LIB)] private static extern int mosquitto_publish(IntPtr mosq, IntPtr mid, string topic, int payloadlen, byte[] payload, int qos, [MarshalAs(UnmanagedType.I1)] bool retain);
        [DllImport(LIB)] private static extern int mosquitto_disconnect(IntPtr mosq);
        [DllImport(LIB)] private static extern void mosquitto_destroy(IntPtr mosq);
    }
}
