using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// One TCP connection to the data server.  Requests and answers are framed as big-endian
    /// int32 lengths: a request is its length, its id, then a length and bytes for each key and
    /// value; an answer is its length, the id of the request it answers, then the body.
    /// 
    /// Connect() returns at once.  A private reader thread connects, sends what was queued
    /// before the socket was up, and then calls the listener and the responses back.
    /// </summary>
    public class TalkWithServer
    {
        public interface IListener
        {
            void OnDisconnected(string errorMessage);
            void OnAutoRetry(string errorMessage);
            void OnMessagePreview(byte[] body);
        }
        /// <summary>
        /// Called with each answer to a request, or once with null when the connection ends first.
        /// </summary>
        public delegate void Response(byte[] body, object clientId);
        public enum Status
        {
            Connecting,
            Connected,
            Disconnected
        }

        private class Waiting
        {
            public Response Response;
            public bool Streaming;
            public object ClientId;
        }

        private readonly string _host;
        private readonly int _port;
        private readonly IListener _listener;
        /// <summary>
        /// Protects every field below.
        /// </summary>
        private readonly object _mutex = new object();
        private readonly TcpClient _client = new TcpClient();
        private Stream _stream;
        private Status _status = Status.Connecting;
        private bool _disconnectRequested;
        private int _lastId;
        private readonly Dictionary<int, Waiting> _waiting = new Dictionary<int, Waiting>();
        /// <summary>
        /// Requests sent before the socket was up, in order.
        /// </summary>
        private readonly List<byte[]> _unsent = new List<byte[]>();

        public TalkWithServer(string host, int port, IListener listener)
        {
            _host = host;
            _port = port;
            _listener = listener;
        }

        public Status GetStatus()
        {
            lock (_mutex)
                return _status;
        }

        public void Connect()
        {
            Thread reader = new Thread(ReadThread);
            reader.IsBackground = true;
            reader.Start();
        }

        /// <summary>
        /// Closes the connection.  The waiting responses get null, but the listener is not told,
        /// since the owner asked for this.  Safe to call from a callback.
        /// </summary>
        public void Disconnect()
        {
            lock (_mutex)
            {
                _disconnectRequested = true;
                _status = Status.Disconnected;
            }
            _client.Close();
        }

        /// <summary>
        /// Builds a message from pairs of keys and values.  A null value leaves its key out.
        /// </summary>
        public static Dictionary<string, byte[]> CreateMessage(params object[] keysAndValues)
        {
            Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
            {
                if (null != keysAndValues[i + 1])
                    result[keysAndValues[i].ToString()] = Encoding.UTF8.GetBytes(Convert.ToString(keysAndValues[i + 1], CultureInfo.InvariantCulture));
            }
            return result;
        }

        public void SendMessage(Dictionary<string, byte[]> message, Response response = null, bool streaming = false, object clientId = null)
        {
            lock (_mutex)
            {
                if (Status.Disconnected == _status)
                    return;
                int id = ++_lastId;
                if (null != response)
                    _waiting[id] = new Waiting { Response = response, Streaming = streaming, ClientId = clientId };
                MemoryStream frame = new MemoryStream();
                WriteInt(frame, 0);
                WriteInt(frame, id);
                foreach (KeyValuePair<string, byte[]> pair in message)
                {
                    WriteBytes(frame, Encoding.UTF8.GetBytes(pair.Key));
                    WriteBytes(frame, pair.Value);
                }
                byte[] bytes = frame.ToArray();
                SetInt(bytes, 0, bytes.Length - 4);
                if (null == _stream)
                    _unsent.Add(bytes);
                else
                {
                    try
                    {
                        _stream.Write(bytes, 0, bytes.Length);
                    }
                    catch
                    {   // The reader thread reports the broken connection.
                    }
                }
            }
        }

        private void ReadThread()
        {
            string reason = "Connection closed by server.";
            try
            {
                _client.Connect(_host, _port);
                Stream stream = _client.GetStream();
                lock (_mutex)
                {
                    if (_disconnectRequested)
                        return;
                    foreach (byte[] bytes in _unsent)
                        stream.Write(bytes, 0, bytes.Length);
                    _unsent.Clear();
                    _stream = stream;
                    _status = Status.Connected;
                }
                while (true)
                {
                    byte[] frame = ReadExactly(stream, ReadInt(stream));
                    byte[] body = new byte[frame.Length - 4];
                    Array.Copy(frame, 4, body, 0, body.Length);
                    Deliver(GetInt(frame, 0), body);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is EndOfStreamException))
                    reason = ex.Message;
            }
            finally
            {
                EndConnection(reason);
            }
        }

        private void Deliver(int id, byte[] body)
        {
            try
            {
                _listener.OnMessagePreview(body);
            }
            catch
            {
            }
            Waiting waiting;
            lock (_mutex)
            {
                if (_waiting.TryGetValue(id, out waiting) && !waiting.Streaming)
                    _waiting.Remove(id);
            }
            if (null != waiting)
                Call(waiting, body);
        }

        /// <summary>
        /// The listener hears of a loss before the status reads Disconnected, so the owner never
        /// replaces this connection before it has been told this one is gone.  Requests sent
        /// meanwhile are still answered with null below.
        /// </summary>
        private void EndConnection(string reason)
        {
            bool report;
            _client.Close();
            lock (_mutex)
            {
                report = !_disconnectRequested;
                _disconnectRequested = true;
            }
            if (report)
            {
                try
                {
                    _listener.OnDisconnected(reason);
                }
                catch
                {
                }
            }
            List<Waiting> waiting;
            lock (_mutex)
            {
                _status = Status.Disconnected;
                waiting = new List<Waiting>(_waiting.Values);
                _waiting.Clear();
            }
            foreach (Waiting w in waiting)
                Call(w, null);
        }

        private static void Call(Waiting waiting, byte[] body)
        {
            try
            {
                waiting.Response(body, waiting.ClientId);
            }
            catch
            {   // An error in one caller must not end the connection for the others.
            }
        }

        private static void WriteInt(Stream stream, int value)
        {
            byte[] bytes = new byte[4];
            SetInt(bytes, 0, value);
            stream.Write(bytes, 0, 4);
        }

        private static void WriteBytes(Stream stream, byte[] bytes)
        {
            WriteInt(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void SetInt(byte[] bytes, int offset, int value)
        {
            bytes[offset] = (byte)(value >> 24);
            bytes[offset + 1] = (byte)(value >> 16);
            bytes[offset + 2] = (byte)(value >> 8);
            bytes[offset + 3] = (byte)value;
        }

        private static int GetInt(byte[] bytes, int offset)
        {
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        private static int ReadInt(Stream stream)
        {
            return GetInt(ReadExactly(stream, 4), 0);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] result = new byte[count];
            for (int done = 0; done < count; )
            {
                int read = stream.Read(result, done, count - done);
                if (read <= 0)
                    throw new EndOfStreamException();
                done += read;
            }
            return result;
        }
    }
}
