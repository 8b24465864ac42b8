using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// Hands out History objects and sends their requests on the shared connection.  A request
    /// still waiting for its answer is sent again on each new connection.
    /// </summary>
    public partial class HistoryManager {
        private TalkWithServer _serverConnection;

        /// <summary>
        /// Protects _windows and _serverConnection.
        /// </summary>
        private object _mutex = new Object();

        /// <summary>
        /// The requests that are waiting for an answer, keyed by their id.
        /// </summary>
        private Dictionary<string, HistoryImpl> _windows = new Dictionary<string, HistoryImpl>();

        internal HistoryManager(ConnectionLifeCycle connectionLifeCycle) {
            connectionLifeCycle.OnConnection += OnConnect;
        }

        private void OnConnect(ConnectionLifeCycle sender, TalkWithServer serverConnection) {
            lock (_mutex) {
                if (sender.Status != ConnectionLifeCycle.ConnectionStatus.Full) {
                    _serverConnection = null;
                    return;
                }
                _serverConnection = serverConnection;
                foreach (KeyValuePair<string, HistoryImpl> kvp in _windows) {
                    kvp.Value.SendRequestNow();
                }
            }
        }

        /// <summary>
        /// Allocates the object for one history request.  Nothing is sent until Start().
        /// </summary>
        public History GetHistory(HistoryRequest request) {
            return new HistoryImpl(request, this);
        }
    }

    partial class HistoryManager {
        private class HistoryImpl : History {
            private readonly string _id;
            private static long _lastId = 0;
            private readonly HistoryManager _manager;
            /// <summary>
            /// StartTime moves on to where the server says the next batch begins.
            /// </summary>
            private HistoryRequest _request;

            public HistoryImpl(HistoryRequest request, HistoryManager manager) {
                lock (typeof(HistoryImpl)) {
                    _lastId++;
                    _id = "H" + _lastId;
                }
                _request = request;
                _manager = manager;
            }

            /// <summary>
            /// The caller must already hold the manager's mutex.
            /// </summary>
            public void SendRequestNow() {
                _manager._serverConnection.SendMessage(TalkWithServer.CreateMessage(
                    "command", "history", "window_id", _id, "config", _request.Config,
                    "start_time", TimeT(_request.StartTime), "end_time", TimeT(_request.EndTime)), Response, false, null);
            }

            private static object TimeT(DateTime? time) {
                return null == time ? null : (object)ConvertTime.ToTimeT(time.Value);
            }

            private void Response(byte[] body, object unused) {
                XmlNode root = XML.XmlHelper.Get(body);
                if (null == root) {
                    // A lost connection: the request stays in _windows and goes out again.
                    return;
                }
                XmlNode history = XML.XmlHelper.Node(XML.XmlHelper.Node(root, 0), "HISTORY");
                lock (_manager._mutex) {
                    // A stopped request takes no more data.
                    if (!_manager._windows.Remove(_id)) {
                        return;
                    }
                    if ("1" == XML.XmlHelper.Property(history, "MORE", "")) {
                        _request.StartTime = ConvertTime.FromTimeT(XML.XmlHelper.Property(history, "NEXT_START", 0));
                        HistoryDisposition = HistoryDisposition.MoreAvailable;
                    } else {
                        HistoryDisposition = HistoryDisposition.Done;
                    }
                }
                List<RowData> rows = new List<RowData>();
                foreach (XmlNode row in XML.XmlHelper.Enum(history)) {
                    RowData rowData = new RowData();
                    foreach (XmlAttribute attribute in row.Attributes) {
                        rowData.Data[attribute.LocalName] = attribute.Value;
                    }
                    rows.Add(rowData);
                }
                HistoryData callback = this.HistoryData;
                if (null != callback) {
                    try {
                        callback(rows, this);
                    } catch {
                        // ignore errors in the client callback
                    }
                }
                SendStatus();
            }

            private void SendStatus() {
                HistoryStatus callback = this.HistoryStatus;
                if (null != callback) {
                    try {
                        callback(this);
                    } catch {
                        // ignore errors in the client callback
                    }
                }
            }

            public bool CanStart() {
                return HistoryDisposition == HistoryDisposition.NotSent || HistoryDisposition == HistoryDisposition.MoreAvailable;
            }

            /// <summary>
            /// Asks for the first batch, or after MoreAvailable for the next one.  Without a
            /// connection the request waits for the next one.
            /// </summary>
            public void Start() {
                lock (_manager._mutex) {
                    HistoryDisposition = HistoryDisposition.Working;
                    _manager._windows[_id] = this;
                    if (null != _manager._serverConnection) {
                        SendRequestNow();
                    }
                }
                SendStatus();
            }

            public void Stop() {
                bool changed;
                lock (_manager._mutex) {
                    _manager._windows.Remove(_id);
                    changed = HistoryDisposition != HistoryDisposition.Done;
                    HistoryDisposition = HistoryDisposition.Done;
                }
                if (changed) {
                    SendStatus();
                }
            }

            public event HistoryData HistoryData;
            public event HistoryStatus HistoryStatus;
            public HistoryDisposition HistoryDisposition { get; private set; }
            public string Config { get { return _request.Config; } }
        }
    }
}
