using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// Big picture, a singleton, this supports this particular feature, StreamingAlerts, of TIPro.
    /// Every StreamingAlerts object (instance of StreamingAlertsImpl) will forward all of its commands
    /// here.  We'll then talk to the server.  In this case we talk to the TL server.
    /// 
    /// If we don't hear from the TL server in 12 seconds we'll reconnect to the TL server.
    /// </summary>
    public partial class StreamingAlertsManager {
        
        #region Constructor
        /// <summary>
        /// Create the singleton StreamingAlertsManager.
        /// </summary>
        /// <param name="connectionLifeCycle">The shared connection to the server.</param>
        /// <param name="loginManager">Told about the id of the last alert we received.</param>
        internal StreamingAlertsManager(ConnectionLifeCycle connectionLifeCycle, LoginManager loginManager) {
            // The watchdog window starts at construction, so OnTimer measures the first 12 seconds
            // from here until a connection resets it again.
            ResetCutOffTime();
            _loginManager = loginManager;
            _connectionLifeCycle = connectionLifeCycle;
            // Subscribing here means every later connect or loss reaches OnConnect, which is what
            // resends the running windows.
            _connectionLifeCycle.OnConnection += OnConnect;
            _connectionLifeCycle.OnTimer += OnTimer;
        }
        #endregion







        #region Data Members

        private ConnectionLifeCycle _connectionLifeCycle;
        private LoginManager _loginManager;

        /// <summary>
        /// Our access to the TL server.  Allow us to push information to it.
        /// Null if we're currently not connected.
        /// 
        /// Protected by _mutex.
        /// </summary>
        private CyleNia.ServerConnection.TalkWithServer _serverConnection;

        /// <summary>
        /// The number of times we get an StreamingAlert for a non-existant window.
        /// </summary>
        private int _deletedWindowDataCount;
        #endregion






        #region Public Methods Not in Interface
        /// <summary>
        /// Allocates the object that represents the window you see on the screen.
        /// This is primarily initializing data structures in memory.
        /// It is technically legal to call this and then never use the 
        /// returned object.
        /// </summary>
        /// <param name="config">What to monitor, as a text string</param>
        /// <returns></returns>
        public StreamingAlerts GetAlerts(string config) {
            return new StreamingAlertsImpl(config, this);
        }
        #endregion






        #region Connecting to the Server

        #region Data Members for Connecting to Server
        /// <summary>
        /// A shared mutex for multithread access to this singleton.
        /// </summary>
        /// <remarks>
        /// Protects _windows and _serverConnection.
        /// </remarks>
        private object _mutex = new Object();

        /// <summary>
        /// All the StreamingAlertsImpl objects that are currently running.
        /// We key off of the unique id, a string.
        /// When we connect we'll send a list of all our windows to the server.
        /// When we disconnect this information doesn't get lost.
        /// </summary>
        private Dictionary<string, StreamingAlertsImpl> _windows = new Dictionary<string,StreamingAlertsImpl>();

        #endregion

        /// <summary>
        /// Called whenever a new connection to the TL server is established.
        /// This may be called with no connection.  A connection could be lost.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="serverConnection">Use this to send messages to the server</param>
        private void OnConnect(ConnectionLifeCycle sender, TalkWithServer serverConnection) {
            // Any status other than Full drops the connection so Start and CancelById stop
            // sending; _windows is kept so the windows restart on the next connect.
            if (sender.Status != ConnectionLifeCycle.ConnectionStatus.Full) {
                lock (_mutex) {
                    _serverConnection = null;
                }
                return;
            }
            // A fresh connection gets a full 12 seconds before OnTimer may call SoftReset.
            ResetCutOffTime();
            lock (_mutex) {
                _serverConnection = serverConnection;
                // send "set_config_info" to start all our windows that are running.
                foreach (KeyValuePair<string, StreamingAlertsImpl> kvp in _windows) {
                    kvp.Value.SendConfig(serverConnection);
                }
            }
            // Only one get_alerts poll is started per connection; GetAResponse keeps it going by
            // sending the next one.
            SendGetA(serverConnection);
        }
        /// <summary>
        /// Send the get_alerts message.
        /// 
        /// We'll send this out again after every response we get to it from the
        /// server.
        /// </summary>
        private void SendGetA(TalkWithServer serverConnection) {
            // The connection is passed as the state object so GetAResponse answers on the same
            // connection that asked, even if a newer one exists by then.
            serverConnection.SendMessage(TalkWithServer.CreateMessage("command", "get_alerts"),
                GetAResponse, false, serverConnection);
        }
        /// <summary>
        /// Called when we receive a response from the get_alerts message.
        /// This will contain new StreamingAlert messages.
        /// </summary>
        /// <param name="body">The XML packet</param>
        /// <param name="serverConnection">The object we send our request on - for responses as needed.</param>
        private void GetAResponse(byte[] body, object serverConnection) {
            XmlNode root = XML.XmlHelper.Get(body);
            if (root == null) {
                return;
            }
            // Any parsable response counts as hearing from the server and pushes the cutoff 12
            // seconds ahead; an unparsable body returns early without sending another get_alerts,
            // so the watchdog will then force a reset.
            ResetCutOffTime();
            foreach (XmlNode alertsData in XML.XmlHelper.Enum(XML.XmlHelper.Node(XML.XmlHelper.Node(root, 0), "DATA"))) {
                StreamingAlertsImpl alerts = null;
                // Only the lookup is under the lock; the window's callback runs outside it so
                // client code cannot block other threads on _mutex.
                lock (_mutex) {
                    string id = XML.XmlHelper.Property(alertsData, "ID", "");
                    if (_windows.ContainsKey(id)) {
                        alerts = _windows[id];
                    }
                }
                if (alerts == null) {
                    // Data for a window that was stopped after the server sent it is counted and
                    // dropped.
                    _deletedWindowDataCount++;
                } else {
                    alerts.SendAlerts(alertsData);
                }
            }
            { // check for a new last_id
                // A missing RESTART element or LAST_ID attribute yields null, and the stored last
                // id is then left unchanged.
                string newLastId = XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(root, 0), "RESTART"), "LAST_ID", null);
                if (null != newLastId) {
                    _loginManager.SetLastAlertId(newLastId);
                }
            }
            // Repeating the request after each response keeps one get_alerts outstanding at all
            // times.
            SendGetA((TalkWithServer)serverConnection);
        }
        #endregion










        #region Called from StreamingAlertsImpl

        /// <summary>
        /// Stop listening for this window.
        /// </summary>
        private void CancelById(string id) {
            // Removing from _windows stops later reconnects from resending this window; the server
            // is only told when a connection exists.
            lock (_mutex) {
                _windows.Remove(id);
                if (null != _serverConnection) {
                    _serverConnection.SendMessage(TalkWithServer.CreateMessage("command", "remove_config_info", "window_id", id), null, false, null);
                }
            }
        }


        private void ResetCutOffTime() {
            _cutOffTime = DateTime.Now.AddSeconds(12);
        }

        private DateTime _cutOffTime;
        /// <summary>
        /// Runs on the lifecycle's timer; the watchdog only applies while the status is Full.
        /// </summary>
        private void OnTimer(ConnectionLifeCycle sender) {
            if (ConnectionLifeCycle.ConnectionStatus.Full != sender.Status) {
                return;
            }
            DateTime now = System.DateTime.Now;
            if (now >= _cutOffTime) {
                // No get_alerts response for 12 seconds is treated as a dead link; the cutoff is
                // pushed ahead so the reset is not repeated on every tick.
                _connectionLifeCycle.SoftReset();
                ResetCutOffTime();
            }
        }


        #endregion
    }

    /// <summary>
    /// This is the private implementation of StreamingAlerts.
    /// </summary>
    /// <remarks>
    /// This contains no state information about the connection to the server.  It could be created
    /// when the connection is down.
    /// </remarks>
    partial class StreamingAlertsManager { 
        /// <summary>
        /// Implements the StreamingAlerts Interface.
        /// </summary>
        private class StreamingAlertsImpl : StreamingAlerts {
            #region Data Members

            /// <summary>
            /// One unique value for each windows.  Some of our packets
            /// contain an ID element that helps us to distinguish
            /// which window they are talking to.  This is a string
            /// </summary>
            private readonly string _id;

            /// <summary>
            /// A unique number to use when allocating the _id.  Every single StreamingAlert window 
            /// gets a unique ID.
            /// </summary>
            private static long _lastId = 0;

            /// <summary>
            /// The StreamingAlertsManager that created this object.  We pass
            /// all commands to it, and use it as a friend.
            /// </summary>
            /// <remarks>
            /// This remains fixed for the duration of the object.
            /// </remarks>
            private readonly StreamingAlertsManager _manager;

            /// <summary>
            /// The name of this window, as reported by the server.
            /// </summary>
            /// <remarks>
            /// We'll get this from the response to the "set_config_info" command.
            ///
            /// This is empty when we first create it.
            /// </remarks>
            /// <seealso cref="Config"/>
            public string WindowName { get; private set; }

            /// <summary>
            /// The configuration that defines this window.
            /// </summary>
            public string Config { get; private set; }

            private bool _dataPresent;

            #endregion

            #region Constructor
            /// <summary>
            /// Creates a StreamingAlerts, but doesn't actually start it running.
            /// </summary>
            /// <param name="config">The initial configuration</param>
            /// <param name="manager">The StreamingAlertsManager that this window will use.</param>
            public StreamingAlertsImpl(string config, StreamingAlertsManager manager) {
                // The lock keeps the static counter unique across threads, giving ids like SA1,
                // SA2.
                lock (typeof(StreamingAlerts)) {
                    _lastId++;
                    _id = "SA" + _lastId.ToString();
                }
                Config = config;
                _manager = manager;
            }
            #endregion

            #region Initial Message
            /// <summary>
            /// Send the current configuration to the server.
            /// </summary>
            public void SendConfig(TalkWithServer serverConnection) {
                serverConnection.SendMessage(TalkWithServer.CreateMessage("command",
                    "set_config_info", "window_id", _id, "long_form", Config, "skip_history", _dataPresent ? "1" : "0"),
                    Response, false, null);
            }

            private void Response(byte[] body, object unused) {
                XmlNode root = XML.XmlHelper.Get(body);
                if (null == root) {
                    return;
                }
                XmlNode status = XML.XmlHelper.Node(XML.XmlHelper.Node(root, 0), "STATUS");
                string newConfig = XML.XmlHelper.Property(status, "SHORT_FORM", "");
                string newWindowName = XML.XmlHelper.Property(status, "WINDOW_NAME", "");
                // The config callback fires only when the server's short form or window name
                // differs from what is stored.
                if (newConfig == Config && newWindowName == WindowName) {
                    return;
                }
                Config = newConfig;
                WindowName = newWindowName;
                // The event is copied to a local so a handler removed on another thread cannot
                // leave a null between the check and the call.
                StreamingAlertsConfig callbacks = this.StreamingAlertsConfig;
                if (null != callbacks) {
                    try {
                        callbacks(this);
                    }
                    catch {
                        // swallow and ignore any client side error
                    }
                }
            }
            #endregion

            #region Alerts
            /// <summary>
            /// Decodes what's coming off the wire into a format that is aware
            /// of the C# object model.
            /// </summary>
            private static RowData DecodeAlert(XmlNode asXml) {
                RowData rowData = new RowData();
                foreach (XmlAttribute attribute in asXml.Attributes) {
                    rowData.Data[attribute.LocalName] = attribute.Value;
                }
                return rowData;
            }

            /// <summary>
            /// This decodes all the alerts included in a DATA element.
            ///
            /// The one at the top of the input will be at the bottom of the list.
            /// </summary>
            private static List<RowData> DecodeAlerts(XmlNode asXml) {
                List<RowData> alerts = new List<RowData>();
                foreach (XmlNode row in XML.XmlHelper.Enum(asXml)) {
                    alerts.Add(DecodeAlert(row));
                }
                // Reversed so the first row in the packet ends up last in the list.
                alerts.Reverse();
                return alerts;
            }


            /// <summary>
            /// Decode one of the data packets from the server.  Build C# data structures and
            /// call our client back.
            /// </summary>
            /// <param name="asXml">The DATA element for this window.</param>
            public void SendAlerts(XmlNode asXml) {
                // With no subscriber the rows are not decoded and _dataPresent stays unchanged.
                StreamingAlertsData callback = this.StreamingAlertsData;
                if (null != callback) {
                    try {
                        List<RowData> alerts = DecodeAlerts(asXml);
                        // Once set this flag never clears, so every later set_config_info sends
                        // skip_history 1.
                        _dataPresent |= 0 < alerts.Count;
                        callback(alerts, this);
                    } catch {
                        // ignore errors coming out of the client
                    }
                }
            }
            #endregion

            #region Implement the StreamingAlerts Interface
            /// <summary>
            /// Called when data to display in a window has arrived
            /// </summary>
            public event StreamingAlertsData StreamingAlertsData;

            /// <summary>
            /// Called when the Config or WindowName changes.
            /// </summary>
            public event StreamingAlertsConfig StreamingAlertsConfig;

            /// <summary>
            /// Start the flow of information.  (You may call Stop later.)
            /// </summary>
            public void Start() {
                TalkWithServer serverConnection = null;
                lock (_manager._mutex) {
                    _started = true;
                    // Dictionary.Add throws if this window is already started, so Start must not
                    // be called twice without Stop.
                    _manager._windows.Add(_id, this);
                    // The connection is read under the lock but used outside it; if it is null,
                    // OnConnect sends the config on the next connect.
                    serverConnection = _manager._serverConnection;
                }
                if (null != serverConnection) {
                    SendConfig(serverConnection);
                }
            }
            /// <summary>
            /// Stop the flow of information.  (You may call Start later.)
            /// </summary>
            public void Stop() {
                // Safe to call when not started, since removing a missing key does nothing; the
                // server still gets remove_config_info if connected.
                _manager.CancelById(_id);
                _started = false;
            }
            #endregion

            #region Data Members

            private bool _started;
            #endregion
        }
    }
}
