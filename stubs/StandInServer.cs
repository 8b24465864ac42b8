// A stand-in for the real market-data server, which cannot be had here.  It speaks the same
// framing as the library's TalkWithServer and computes each answer from the request and from
// the files in the data folder it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace StandIn
{
    public partial class StandInServer
    {
        private readonly TcpListener _listener;
        private readonly List<Session> _sessions = new List<Session>();
        /// <summary>
        /// The session and login stream of each user logged in, to tell it of a newer login.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<Session, int>> _loggedIn = new Dictionary<string, KeyValuePair<Session, int>>();
        private int _lastKey;

        public readonly MarketData Data;
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }
        /// <summary>
        /// Each request, as it arrives, with its command's keys and values.
        /// </summary>
        public event Action<Dictionary<string, string>> Received;

        public StandInServer(string dataFolder, int port = 0)
        {
            Data = new MarketData(dataFolder);
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            StandInServer server = new StandInServer(args.Length > 1 ? args[1] : "data", args.Length > 0 ? int.Parse(args[0]) : 8888);
            server.Start();
            Console.WriteLine("Stand-in server listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Thread accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Session session = new Session(this, _listener.AcceptTcpClient());
                        lock (_sessions)
                            _sessions.Add(session);
                        session.Start();
                    }
                }
                catch (SocketException)
                {   // Stop() closed the listener.
                }
                catch (ObjectDisposedException)
                {
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            DropConnections();
        }

        /// <summary>
        /// Closes every open connection, as a lost network would.
        /// </summary>
        public void DropConnections()
        {
            lock (_sessions)
            {
                foreach (Session session in _sessions)
                    session.Close();
                _sessions.Clear();
            }
        }

        /// <summary>
        /// Tells every user logged in that the server restarts, so each logs in again.
        /// </summary>
        public void GracefulRestart()
        {
            lock (_loggedIn)
                foreach (KeyValuePair<Session, int> login in _loggedIn.Values)
                    login.Key.Send(login.Value, Xml(new XElement("STATUS", new XAttribute("GRACEFUL_RESTART", "1"))));
        }

        internal static string Xml(params object[] content)
        {
            return new XElement("API", content).ToString(SaveOptions.DisableFormatting);
        }

        private void Login(Session session, int id, Dictionary<string, string> request)
        {
            string[] user = Data.FindUser(Get(request, "username"));
            string state = "good";
            session.Served = false;
            if (null == user)
                state = "bad username";
            else if (user[1] != Get(request, "password"))
                state = "bad password";
            else if (Array.IndexOf(user, "unpaid") >= 0)
                state = "require payment";
            XElement status = new XElement("ACCOUNT_STATUS", new XAttribute("STATE", state));
            if ("good" == state && Array.IndexOf(user, "disabled") >= 0)
            {
                session.Send(id, Xml(new XElement("STATUS", new XAttribute("DISCONNECT_FOR_GOOD", "1"), new XAttribute("TI-ErrorMsg", "This account is disabled."))));
                return;
            }
            if ("good" != state)
            {
                session.Send(id, Xml(status));
                return;
            }
            session.OddsMaker = Array.IndexOf(user, "oddsmaker") >= 0;
            status.Add(new XAttribute("ODDSMAKER", session.OddsMaker ? "1" : "0"));
            foreach (string flag in user)
                if (flag.StartsWith("next_payment="))
                    status.Add(new XAttribute("NEXT_PAYMENT", flag.Substring("next_payment=".Length)));
            long.TryParse(Get(request, "restart_after"), out session.RestartAfter);
            int sequence;
            int.TryParse(Get(request, "sequence"), out sequence);
            XElement restart = new XElement("RESTART",
                new XAttribute("KEY", Get(request, "restart_key") ?? "K" + Interlocked.Increment(ref _lastKey)),
                new XAttribute("SEQUENCE", sequence + 1));
            if (session.RestartAfter > 0)
                restart.Add(new XAttribute("LAST_ID", session.RestartAfter));
            KeyValuePair<Session, int> earlier;
            lock (_loggedIn)
            {
                if (!_loggedIn.TryGetValue(user[0], out earlier))
                    earlier = new KeyValuePair<Session, int>(session, id);
                _loggedIn[user[0]] = new KeyValuePair<Session, int>(session, id);
            }
            if (earlier.Key != session)
            {
                earlier.Key.Served = false;
                earlier.Key.Send(earlier.Value, Xml(new XElement("ACCOUNT_STATUS", new XAttribute("STATE", "another user"))));
            }
            session.Served = true;
            session.Send(id, Xml(status, restart));
        }

        internal static string Get(Dictionary<string, string> request, string key)
        {
            string value;
            request.TryGetValue(key, out value);
            return value;
        }

        /// <summary>
        /// Answers one request.  Runs on the session's reader thread, so a command that waits
        /// must hand its work on.
        /// </summary>
        internal void Handle(Session session, int id, Dictionary<string, string> request)
        {
            Action<Dictionary<string, string>> received = Received;
            if (null != received)
                received(request);
            switch (Get(request, "command"))
            {
                case "login":
                    Login(session, id, request);
                    break;
                case "ping":
                    session.Send(id, Xml(new XElement("PONG", new XAttribute("TIME", DateTime.UtcNow.Ticks))));
                    break;
                default:
                    if (session.Served)
                        HandleData(session, id, request);
                    break;
            }
        }

        partial void HandleData(Session session, int id, Dictionary<string, string> request);
    }

    /// <summary>
    /// One client connection: reads framed requests and writes framed answers.
    /// </summary>
    public partial class Session
    {
        private readonly StandInServer _server;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        public long RestartAfter;
        /// <summary>
        /// True while the connection's last login was answered "good" and no newer login of its
        /// user was made elsewhere; only then are its requests after login answered.
        /// </summary>
        public volatile bool Served;
        /// <summary>
        /// Whether the good login's user may run OddsMaker.
        /// </summary>
        public bool OddsMaker;

        public Session(StandInServer server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public void Start()
        {
            Thread reader = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        byte[] frame = Read(ReadInt(Read(4), 0));
                        Dictionary<string, string> request = new Dictionary<string, string>();
                        for (int offset = 4; offset < frame.Length; )
                        {
                            string key = ReadString(frame, ref offset);
                            request[key] = ReadString(frame, ref offset);
                        }
                        _server.Handle(this, ReadInt(frame, 0), request);
                    }
                }
                catch (Exception)
                {   // The client went away, or Close() was called.
                }
                Close();
            });
            reader.IsBackground = true;
            reader.Start();
        }

        public bool Closed { get; private set; }

        public void Close()
        {
            Closed = true;
            lock (TopLists)
                if (null != _topListTimer)
                    _topListTimer.Dispose();
            _client.Close();
        }

        public void Send(int id, string body)
        {
            Send(id, Encoding.UTF8.GetBytes(body));
        }

        public void Send(int id, byte[] bytes)
        {
            byte[] frame = new byte[8 + bytes.Length];
            SetInt(frame, 0, 4 + bytes.Length);
            SetInt(frame, 4, id);
            bytes.CopyTo(frame, 8);
            try
            {
                lock (_stream)
                    _stream.Write(frame, 0, frame.Length);
            }
            catch (Exception)
            {
                Close();
            }
        }

        private static void SetInt(byte[] bytes, int offset, int value)
        {
            for (int i = 0; i < 4; i++)
                bytes[offset + i] = (byte)(value >> (24 - 8 * i));
        }

        private static int ReadInt(byte[] bytes, int offset)
        {
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        private static string ReadString(byte[] frame, ref int offset)
        {
            int length = ReadInt(frame, offset);
            string result = Encoding.UTF8.GetString(frame, offset + 4, length);
            offset += 4 + length;
            return result;
        }

        private byte[] Read(int count)
        {
            byte[] result = new byte[count];
            for (int done = 0; done < count; )
            {
                int read = _stream.Read(result, done, count - done);
                if (read <= 0)
                    throw new EndOfStreamException();
                done += read;
            }
            return result;
        }
    }
}
