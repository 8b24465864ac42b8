using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// Decode the information that is part of a TopList config.
    /// </summary>
    public class ColumnInfo {
        /// <summary>
        /// The name of this column used as XML attributes.
        /// </summary>
        /// <remarks>Used when decoding the data we receive later.  Each element has a
        /// name.  That's how we get a value that relates to the correct column.</remarks>
        public string WireName;

        /// <summary>
        /// Short machine defined name to identify the data.
        /// </summary>
        public string InternalCode;

        /// <summary>
        /// Human written description of this column.
        /// </summary>
        public string Description;

        /// <summary>
        /// The units this value is measured in.
        /// </summary>
        public string Units;

        /// <summary>
        /// A string used for formatting numbers.
        /// </summary>
        public string Format;
        /// <summary>
        /// Just for diagnostic output.
        /// </summary>
        /// <param name="result"></param>
        public void DebugString(StringBuilder result) {
            result.Append("Column(WireName=\"");
            result.Append(WireName);
            result.Append("\", InternalCode=\"");
            result.Append(InternalCode);
            result.Append("\", Description=\"");
            result.Append(Description);
            result.Append("\", Units=\"");
            result.Append(Units);
            result.Append("\", Format=\"");
            result.Append(Format);
            result.Append("\")");
        }

        /// <summary>
        /// Build a nice looking string.  This should not be localized.  This should not be parsed.
        /// That is this is for debugging help only.  This is not part of the interface. 
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            StringBuilder result = new StringBuilder();
            DebugString(result);
            return result.ToString();
        }
    }

    /// <summary>
    /// The values we received in an info packet.
    /// </summary>
    public class TopListInfo {
        /// <summary>
        /// The request we asked for as a normalized, i.e. standard, string.
        /// </summary>
        public string Config;
        /// <summary>
        /// The name of this window or list, as reported by the server.
        /// </summary>
        public string WindowName;
        /// <summary>
        /// Information about available columns.
        /// </summary>
        public IList<ColumnInfo> Columns;

        /// <summary>
        /// Just a nice looking string.  This is not for parsing.  This should not be localized.
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            StringBuilder result = new StringBuilder();
            result.Append("TopListInfo(Config=\"");
            result.Append(Config);
            result.Append("\", WindowName=\"");
            result.Append(WindowName);
            result.Append('"');
            // Columns must be set before calling this, or the loop throws.
            foreach (ColumnInfo columnInfo in Columns) {
                result.Append(", ");
                columnInfo.DebugString(result);
            }
            result.Append(')');
            return result.ToString();
        }
    }

    /// <summary>
    /// Manages the connection for all TopList objects.  The point of this is to keep some of
    /// the details of managing the connection in one place.
    /// </summary>
    public partial class TopListManager {
        private TalkWithServer _serverConnection;
        private ConnectionLifeCycle _connectionLifeCycle;

        /// <summary>
        /// True once we've sent top_list_listen on the current connection.
        /// Protected by _mutex.
        /// </summary>
        private bool _channelIsOpen;

        /// <summary>
        /// Protects _windows, _serverConnection and _channelIsOpen.
        /// </summary>
        private object _mutex = new Object();

        /// <summary>
        /// All the TopListImpl objects that are currently running, keyed by their id.
        /// </summary>
        private Dictionary<string, TopListImpl> _windows = new Dictionary<string, TopListImpl>();

        #region constructor
        /// <summary>
        /// Create one of the singleton TopListManager.  (There should not be more than one
        /// of this at a time.  That would cause the server to send us multiple update messages
        /// for any given "item" that changed.)
        /// </summary>
        /// <param name="connectionLifeCycle">The singleton of type ConnectionLifeCycle.  This is 
        /// shared by all the objects that need it.</param>
        internal TopListManager(ConnectionLifeCycle connectionLifeCycle) {
            _connectionLifeCycle = connectionLifeCycle;
            // One handler serves both connect and loss; the status decides which.
            connectionLifeCycle.OnConnection += connectionLifeCycle_OnConnection;
        }
        #endregion constructor

        #region connecting to the server
        /// <summary>
        /// Called whenever the connection to the server is established or lost.
        /// <para>
        /// When we are connected we resend the requests for all the running windows.
        /// </para>
        /// <para>
        /// We also clear the flag that limits OpenChannel to sending its message once
        /// per connection.
        /// </para>
        /// </summary>
        /// <param name="serverConnection"></param>
        void connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, TalkWithServer serverConnection) {
            lock(_mutex) {
                // Cleared on every connect or loss so OpenChannel sends top_list_listen again on
                // the new connection.
                _channelIsOpen = false;
                if(_connectionLifeCycle.Status != ConnectionLifeCycle.ConnectionStatus.Full) {
                    _serverConnection = null;
                } else {
                    _serverConnection = serverConnection;
                    // Each running window is resent; the first one also opens the channel, since
                    // SendRequestNow calls OpenChannel.
                    foreach(KeyValuePair<String,TopListImpl> kvp in _windows) {
                        kvp.Value.SendRequestNow();
                    }
                }
            }
        }

        private int _deletedWindowDataCount;
        /// <summary>
        /// Funnel function for actually planning to listen.
        /// This is protected under <see cref="_mutex"/>.
        /// This is called by SendRequestNow.
        /// </summary>
        void OpenChannel() {
            // Only one top_list_listen is sent per connection; its response stays open and carries
            // data for all windows.
            if(_channelIsOpen) {
                return;
            }
            _channelIsOpen = true;
            _serverConnection.SendMessage(TalkWithServer.CreateMessage(
                "command","top_list_listen"),Response,true,null);
        }

        /// <summary>
        /// Respond to the top_list_listen response.  This contains most of the information
        /// that interests us.
        /// </summary>
        /// <param name="body"></param>
        void Response(byte[] body, object unused) {
            XmlNode root=XML.XmlHelper.Get(body);
            if(null==root) {
                return;
            }
            foreach(XmlNode topListData in XML.XmlHelper.Enum(XML.XmlHelper.Node(root,0))) {
                TopListImpl topListImpl=null;
                lock(_mutex) {
                    // Rows for ids no longer in _windows, such as stopped or finished lists, are
                    // counted and dropped.
                    string id=XML.XmlHelper.Property(topListData,"WINDOW","");
                    if(_windows.ContainsKey(id)) {
                        topListImpl=_windows[id];
                    }
                }
                if(null==topListImpl) {
                    _deletedWindowDataCount++;
                } else {
                    // Handled outside the lock so client callbacks cannot block the manager.
                    topListImpl.ProcessServerMessage(topListData);
                }
            }
        }

        #endregion connecting to the server






        #region implemented methods
        /// <summary>
        /// Allocates the object that represents one top list window.
        /// </summary>
        /// <param name="request">What to monitor, as a text string</param>
        /// <returns></returns>
        public TopList GetTopList(string request) {
            return new TopListImpl(request, this);
        }
        #endregion implemented methods
    }

    partial class TopListManager {
        /// <summary>
        /// Implement the TopList interface.
        /// 
        /// </summary>
        private class TopListImpl : TopList {
            /// <summary>
            /// One unique string for each windows.  Some of our packets
            /// contain an ID element that helps us to distinguish
            /// which window they are talking to.
            /// </summary>
            private readonly string _id;




            /// <summary>
            /// A unique number to use when allocating the _id.
            /// </summary>
            private static long _lastId = 0;

            private TopListManager _manager;
            private String _request;
            /// <summary>
            /// Kind of the state for this object, but not really.  Set to true when the
            /// user calls Start() and false when he calls Stop().
            /// </summary>
            private bool _started;
            #region constructor
            /// <summary>
            /// Pass in the code that indicates what "top list" we want
            /// </summary>
            /// <remarks>It is impossible to detect a duplicate list at this stage.
            /// We don't know the exact string that the client will send us yet.</remarks>
            /// <param name="request"></param>
            /// <param name="manager"></param>
            public TopListImpl(String request, TopListManager manager) {
                // Ids are TL1, TL2 and so on, unique across threads through this lock.
                lock(typeof(TopListManager.TopListImpl)) {
                    _lastId++;
                    _id = "TL" + _lastId;
                }
                _request = request;
                _manager = manager;
            }
            /// <summary>
            /// Send a message requesting data.  The caller must already hold the
            /// manager's mutex.
            /// </summary>
            public void SendRequestNow() {
                List<Object> args = new List<Object>();
                args.Add("command");
                args.Add("top_list_start");
                args.Add("window_id");
                args.Add(_id);
                args.Add("long_form");
                args.Add(_request);
                // The channel must be open before top_list_start so the rows have a response to
                // arrive on.
                _manager.OpenChannel();
                _manager._serverConnection.SendMessage(TalkWithServer.CreateMessage(args.ToArray()), null, false, null);
            }
            /// <summary>
            /// Start receiving data.
            ///
            /// Just send the start message to the server.  Just tell it what kind of data we want.
            /// The "info" packet we get back will have the information about
            /// how to format the data we receive later.
            /// </summary>
            public void Start() {
                lock(_manager._mutex) {
                    _started=true;
                    // Add throws if this window is already registered, so Start twice without Stop
                    // fails.
                    _manager._windows.Add(_id,this);
                    if(null!=_manager._serverConnection) {
                        SendRequestNow();
                    }
                }
            }

            /// <summary>
            /// Stop receiving data.
            /// </summary>
            public void Stop() {
                lock(_manager._mutex) {
                    _started=false;
                    // Stop sends top_list_stop only if the window was still registered; a list
                    // already finished with DONE is not stopped again.
                    if(_manager._windows.ContainsKey(_id)) {
                        _manager._windows.Remove(_id);
                        TalkWithServer serverConnection=_manager._serverConnection;
                        if(null!=serverConnection) {
                            serverConnection.SendMessage(TalkWithServer.CreateMessage(
                                "command","top_list_stop","window_id",_id), null, false, null);
                        }
                    }
                }
            }
            #endregion
            #region Response Handling

            public void ProcessServerMessage(XmlNode message) {
                switch(XML.XmlHelper.Property(message, "TYPE", "")) {
                    case "data":
                        ProcessData(message);
                        break;
                    case "info":
                        ProcessInfo(message);
                        break;
                    default:
                        // ignore unknown command
                        break;
                }
            }

            /// <summary>
            /// Decodes what's coming off the wire into a format that is aware
            /// of the C# object model.
            /// </summary>
            private static RowData DecodeRow(XmlNode asXml) {
                RowData rowData=new RowData();
                foreach(XmlAttribute attribute in asXml.Attributes) {
                    rowData.Data[attribute.LocalName]=attribute.Value;
                }
                return rowData;
            }
            /// <summary>
            /// This decodes all the rows included in a data packet.
            /// </summary>
            private static List<RowData> DecodeRows(XmlNode asXml) {
                List<RowData> rows=new List<RowData>();
                foreach(XmlNode row in XML.XmlHelper.Enum(asXml)) {
                    rows.Add(DecodeRow(row));
                }
                return rows;
            }
            private void ProcessData(XmlNode message) {
                // If data arrives before any info packet, a default info is built from the current
                // request with no columns.
                if(null==TopListInfo) {
                    ProcessInfo(null);
                }
                // DONE means the list is finished, so it is removed and will not be resent on
                // reconnect; this last packet is still delivered.
                if("1"==XML.XmlHelper.Property(message,"DONE","")) {
                    lock(_manager._mutex) {
                        _manager._windows.Remove(_id);
                    }
                }
                {
                    TopListData callback=this.TopListData;
                    if(null!=callback) {
                        try {
                            callback(DecodeRows(message),this);
                        } catch {
                            // ignore errors in the client callback
                        }
                    }
                }
            }
            private void ProcessInfo(XmlNode message) {
                // A null message keeps _request and gives an empty window name and column list.
                _request=XML.XmlHelper.Property(message,"SHORT_FORM",_request);
                TopListInfo topListInfo=new TopListInfo();
                topListInfo.Config=_request;
                topListInfo.WindowName=XML.XmlHelper.Property(message,"WINDOW_NAME","");
                List<ColumnInfo> columns=new List<ColumnInfo>();
                foreach(XmlNode columnElement in XML.XmlHelper.Enum(XML.XmlHelper.Node(message,"COLUMNS"))) {
                    ColumnInfo column=new ColumnInfo();
                    // The element name is the attribute name used for this column in later data
                    // rows.
                    column.WireName=columnElement.LocalName;
                    column.InternalCode=XML.XmlHelper.Property(columnElement,"CODE","");
                    column.Description=XML.XmlHelper.Property(columnElement,"DESCRIPTION","");
                    column.Format=XML.XmlHelper.Property(columnElement,"FORMAT","");
                    column.Units=XML.XmlHelper.Property(columnElement,"UNITS","");
                    columns.Add(column);
                }
                // Read-only so clients cannot change the column list shared through TopListInfo.
                topListInfo.Columns=columns.AsReadOnly();
                TopListInfo=topListInfo;
                {
                    TopListStatus callback=this.TopListStatus;
                    if(null!=callback) {
                        callback(this);
                    }
                }
            }
            #endregion

            #region TopList members
            /// <summary>
            /// Called when we get data.
            /// </summary>
            public event TopListData TopListData;
            /// <summary>
            /// Called when the TopListInfo changes.
            /// </summary>
            public event TopListStatus TopListStatus;
            /// <summary>
            /// The latest description of how to decode incoming messages.
            /// </summary>
            public TopListInfo TopListInfo { get; private set; }
            #endregion
        }
    }
}
