using System;
using System.Linq;

using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// This will attempt to establish and re-establish the connection as required.  Pretty simple stuff.
    /// </summary>
    class ConnectionLifeCycle : ConnectionBase, TalkWithServer.IListener, IDisposable
    {
        #region Events
        /// <summary>
        /// See the delegate for more info.
        /// </summary>
        public event ConnectionStatusUpdate ConnectionStatusUpdate;
        /// <summary>
        /// See the delegate for more info.
        /// </summary>
        public event Preview Preview;
        private string _statusMessage;
        public event Disconnected Disconnected;
        #endregion
        #region Externally Set
        /// <summary>
        /// Volatile because the background timer thread reads it while callers may set it from
        /// other threads. This default is used until Hostname is set.
        /// </summary>
        private volatile string _hostname = "www.data-server.example";
        /// <summary>
        /// See the interface for more info.
        /// </summary>
        public string Hostname
        {
            get { return _hostname; }
            set
            {
                // Only a real change drops the connection. Setting the same host again leaves the
                // current connection alone.
                if (_hostname != value)
                {
                    _hostname = value;
                    // SoftReset only drops the connection. With Status at Full, the timer connects
                    // to the new host on its next tick, within about half a second.
                    SoftReset();
                }
            }
        }
        /// <summary>
        /// Volatile for the same reason as _hostname. A changed port drops the connection through
        /// SoftReset.
        /// </summary>
        private volatile int _port = 8888;
        /// <summary>
        /// See the interface for more info.
        /// </summary>
        public int Port
        {
            get { return _port; }
            set
            {
                if (_port != value)
                {
                    _port = value;
                    SoftReset();
                }
            }
        }
        #endregion
        #region "Full/Limited/None"
        /// <summary>
        /// Full keeps a connection open.  None drops any connection and then moves on to Limited.  Limited leaves the connection as it is.
        /// </summary>
        public volatile ConnectionStatus Status = ConnectionStatus.None;
        #endregion
        /// <summary>
        /// Starts the background timer thread.
        /// </summary>
        public ConnectionLifeCycle()
        {
            // A background thread does not keep the process alive. It loops until Dispose sets
            // _endThread.
            System.Threading.Thread timerThread = new System.Threading.Thread(new System.Threading.ThreadStart(DoTimerThread));
            timerThread.IsBackground = true;
            timerThread.Start();
        }
        #region Callbacks 
        /// <summary>
        /// The "OnTimer" event is fired about twice per second from a private background thread.  This is fine for the data protocol, but you probably don't want to touch any controls from here.
        /// </summary>
        /// <param name="source">The connection that's calling back.</param>
        public delegate void Callback(ConnectionLifeCycle source);
        /// <summary>
        /// The "OnConnection" event is fired once each time a new connection to the server is created, right after it was told to connect.
        /// </summary>
        /// <param name="source">This object.</param>
        /// <param name="serverConnection">The newly initialized connection to the server.</param>
        public delegate void ConnectionCallback(ConnectionLifeCycle source, TalkWithServer serverConnection);
        public event ConnectionCallback OnConnection;
        #endregion
        TalkWithServer _serverConnection;
        /// <summary>
        /// This will return the current TalkWithServer instance.  If there is none and createIfRequired is set, a new one is created and connected, and the OnConnection callbacks are fired.
        /// </summary>
        /// <param name="createIfRequired">Create a new connection if there is none.</param>
        /// <returns>The current connection, or null.</returns>
        public TalkWithServer GetServerConnection(bool createIfRequired = true)
        {
            // Tracked so that OnConnection fires only when this call made the connection, and only
            // after this method's own lock block ends.
            bool createdAConnection = false;
            TalkWithServer returnValue = null;
            lock (this)
            {
                if (null == _serverConnection)
                {
                    if (createIfRequired)
                    {
                        createdAConnection = true;
                        // The new connection takes the host and port as they are now. A later
                        // change has to go through SoftReset to take effect.
                        _serverConnection = new TalkWithServer(_hostname, _port, this);
                        _serverConnection.Connect();
                    }
                }
                // With createIfRequired false and no connection, this returns null.
                returnValue = _serverConnection;
            }
            if (createdAConnection)
            {
                ConnectionCallback tmp = OnConnection;
                if (null != tmp)
                {
                    tmp(this, returnValue);
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Drops the current connection, if any.  A new one is created when it is next needed.
        /// </summary>
        public void SoftReset()
        {
            lock (this)
            {
                if (null != _serverConnection)
                {
                    TalkWithServer temp = _serverConnection;
                    // The field is cleared before Disconnect, so the next GetServerConnection
                    // builds a fresh connection instead of returning the one being closed.
                    _serverConnection = null;
                    temp.Disconnect();
                }
            }
        }
        /// <summary>
        /// This just fires off what was passed in to ConnectionStatusUpdate if it's set.
        /// </summary>
        /// <param name="statusMessage">A human readable string with extra information.</param>
        public void SetStatus(string statusMessage)
        {
            // Exceptions from handlers are swallowed, so a failing subscriber cannot break the
            // timer thread or the disconnect callback.
            _statusMessage = statusMessage;
            ConnectionStatusUpdate cs = ConnectionStatusUpdate;
            if (null != cs)
            {
                try
                {
                    cs(this, statusMessage);
                }
                catch { }
            }
        }
        /// <summary>
        /// Called about twice per second from the background thread.
        /// </summary>
        public event Callback OnTimer;
        #region Full/Limited/None
        private void DoTimerThread()
        {
            Callback ontime;
            while (!_endThread)
            {
                lock (this)
                {
                    // Limited has no case here, so the existing connection, or the lack of one, is
                    // left as it is.
                    switch (Status)
                    {
                        case ConnectionLifeCycle.ConnectionStatus.None:
                            // Drop the connection if we have one.
                            Status = ConnectionLifeCycle.ConnectionStatus.Limited;
                            SoftReset();
                            break;
                        case ConnectionLifeCycle.ConnectionStatus.Full:
                            // A connection that reports Disconnected is dropped first, so the null
                            // check below replaces it in the same tick.
                            if ((null != _serverConnection) && (TalkWithServer.Status.Disconnected == _serverConnection.GetStatus()))
                            {
                                SoftReset();
                            }
                            if (null == _serverConnection)
                            {
                                GetServerConnection();
                            }
                            break;
                    }
                }
                // The event is copied to a local so that an unsubscribe between the null check and
                // the call cannot leave a null delegate.
                ontime = OnTimer;
                if (null != ontime)
                {
                    ontime(this);
                }
                // About 501 ms per pass plus the work time, which gives roughly two ticks per
                // second.
                System.Threading.Thread.Sleep(500 + 1);
            }
            // When the loop ends after Dispose, the last connection is closed here on the timer
            // thread.
            lock (this)
            {
                if (null != _serverConnection)
                {
                    _serverConnection.Disconnect();
                }
            }
        }
        public enum ConnectionStatus
        {
            /// <summary>
            /// The connection is kept open and re-established whenever it is lost.
            /// </summary>
            Full = 0,
            /// <summary>
            /// The connection is left as it is.  No new connection is made by the timer.
            /// </summary>
            Limited = 1,
            /// <summary>
            /// Any connection is dropped, then the state moves on to Limited.
            /// </summary>
            None = 2
        }
        #endregion
        #region TalkWithServer.IListener Members

        void TalkWithServer.IListener.OnDisconnected(string errorMessage)
        {
            // Cleared so that the timer's Full case, or the next GetServerConnection, creates a
            // new connection.
            _serverConnection = null;
            Disconnected dis = Disconnected;
            if (null != dis)
            {
                try
                {
                    // The status message reaches ConnectionStatusUpdate before the Disconnected
                    // handlers run, and only when Disconnected has a subscriber.
                    SetStatus(errorMessage);
                    dis(this);
                }
                catch { }
            }
        }

        void TalkWithServer.IListener.OnAutoRetry(string errorMessage) { }

        void TalkWithServer.IListener.OnMessagePreview(byte[] body)
        {
            Preview pre = Preview;
            if (null != pre)
            {
                try
                {
                    PreviewArgs args;
                    // A null body gives goodMessage false, so handlers can test the flag instead
                    // of the array.
                    if (null != body)
                    {
                        args.goodMessage = true;
                        args.messageBody = body;
                    }
                    else
                    {
                        args.goodMessage = false;
                        args.messageBody = null;
                    }
                    pre(this, args);
                }
                catch { }
            }
        }

        #endregion
        #region IDisposable Members
        ~ConnectionLifeCycle()
        {
            Dispose();
        }
        public void Dispose()
        {
            // Only sets the flag. The thread notices it within one tick, about 501 ms plus
            // callback time, and then disconnects.
            _endThread = true;
        }
        private volatile bool _endThread;
        #endregion
    }
}
