/*
 * Runs OddsMaker computations on the server, one OddsMakerImpl per request, each named by a
 * process-wide window id such as "OM1". Start registers the window in _windows and sends the
 * request. A single listen channel per connection carries server messages back, and the manager's
 * Response routes them by their WINDOW property to ProcessServerMessage, which raises the
 * progress, debug and status events. When ConnectionLifeCycle reports a new connection, the
 * channel flag is reset and every registered window resends its request. Stop or a "finished"
 * message marks a window Done and unregisters it, and messages for unknown window ids make the
 * manager send a cancel to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    public class OddsMakerManager
    {
        /// <summary>
        /// The returned object starts NotStarted and sends nothing until Start is called.
        /// </summary>
        public OddsMaker GetOddsMaker(OddsMakerRequest request) {
            return new OddsMakerImpl(request, this);
        }
        private class OddsMakerImpl : OddsMaker {
            /// <summary>
            /// Shared by every instance and incremented under a lock on the type, so concurrent
            /// constructions get distinct ids ("OM1", "OM2", and so on) within the process.
            /// </summary>
            private static long _lastId;
            private readonly string _id;
            public OddsMakerImpl(OddsMakerRequest request, OddsMakerManager manager) {
                lock (typeof(OddsMakerImpl)) {
                    _lastId++;
                    _id = "OM" + _lastId;
                }
                _request = request;
                _manager = manager;
            }

            /// <summary>
            /// Builds a flat list of alternating names and values for CreateMessage. It runs from
            /// Start and from the connection handler, both while holding the manager's _mutex. The
            /// listen channel is opened first so that results have a route back, and the current
            /// connection is passed as the session so Response can reject replies that arrive on an
            /// older connection.
            /// </summary>
            public void SendRequestNow() {
                List<object> request = new List<object>();
                request.Add("command");
                request.Add("oddsmaker_new_request");
                request.Add("entry_condition");
                request.Add(_request.EntryCondition);
                request.Add("success_direction");
                request.Add(_request.SuccessDirectionUp ? "+" : "-");
                request.Add("success_type");
                request.Add(_request.SuccessTypePercent ? "%" : "$");
                request.Add("success_min_move");
                request.Add(_request.SuccessMinMove);
                request.Add("at_open_days");
                request.Add(_request.AtOpenDays);
                request.Add("at_close_days");
                request.Add(_request.AtCloseDays);
                request.Add("timeout_type");
                // Any value not listed falls to "close", because default shares that case.
                switch (_request.TimeoutType) {
                    default:
                    case TimeoutType.Close:
                        request.Add("close");
                        break;
                    case TimeoutType.FutureClose:
                        request.Add("future_close");
                        break;
                    case TimeoutType.MinutesAfterEntry:
                        request.Add("minutes");
                        break;
                    case TimeoutType.Open:
                        request.Add("open");
                        break;
                }
                request.Add("timeout_minutes");
                request.Add(_request.TimeoutMinutes);
                request.Add("before_close_minutes");
                request.Add(_request.BeforeCloseMinutes);
                // Profit target and stop loss are sent only when non-null, while the other fields
                // are sent on every request.
                if (_request.ProfitTarget != null) {
                    request.Add("profit_target");
                    request.Add(_request.ProfitTarget);
                }
                if (_request.StopLoss != null) {
                    request.Add("stop_loss");
                    request.Add(_request.StopLoss);
                }
                request.Add("stop_loss_wiggle");
                // Wiggle is sent as "1" when on and as an empty string when off.
                request.Add(_request.StopLossWiggle ? "1" : "");
                request.Add("exit_condition_type");
                string exitCondition = "";
                // Alert sends the user's own alert text and None sends an empty condition. The
                // trailing types build a query string; for example TrailingPercent with an upward
                // success direction and a stop of 2.5 gives "form=1&Sh_TSPD=on&QTSPD=2.5".
                switch (_request.ExitConditionType) {
                    case ExitConditionType.Alert:
                        request.Add("manual");
                        exitCondition = _request.ExitConditionAlert;
                        break;
                    case ExitConditionType.TrailingBars:
                    case ExitConditionType.TrailingPercent:
                        request.Add("auto");
                        exitCondition = "TS";
                        if (_request.ExitConditionType == ExitConditionType.TrailingPercent) {
                            exitCondition += 'P';
                        } else {
                            exitCondition += 'V';
                        }
                        if (_request.SuccessDirectionUp) {
                            exitCondition += "D";
                        } else {
                            exitCondition += "U";
                        }
                        exitCondition = "form=1&Sh_" + exitCondition + "=on&Q" + exitCondition + "=" + System.Web.HttpUtility.UrlPathEncode(_request.ExitConditionTrailingStop.ToString());
                        break;
                    case ExitConditionType.None:
                        request.Add("none");
                        break;
                }
                request.Add("exit_condition");
                request.Add(exitCondition);
                request.Add("entry_time_start");
                request.Add(_request.EntryTimeStart);
                request.Add("entry_time_end");
                request.Add(_request.EntryTimeEnd);
                request.Add("days_of_test");
                request.Add(_request.DaysOfTest);
                request.Add("days_to_skip");
                request.Add(_request.SkipDays);
                request.Add("location");
                switch (_request.Location) {
                    // Any location not listed is sent as "US".
                    default:
                    case SelectedLocation.US:
                        request.Add("US");
                        break;
                    case SelectedLocation.Canada:
                        request.Add("Canada");
                        break;
                }
                request.Add("xml_mode");
                request.Add(_request.XmlMode ? "1" : "0");
                request.Add("show_debug_info");
                request.Add(_request.ShowDebugInfo ? "1" : "0");
                request.Add("window_id");
                // The window id is how the manager's Response finds this instance again in
                // _windows.
                request.Add(_id);
                _manager.OpenChannel();
                _manager._serverConnection.SendMessage(TalkWithServer.CreateMessage(request.ToArray()), Response, false, _manager._serverConnection);
            }

            private OddsMakerManager _manager;
            private OddsMakerRequest _request;
            private XmlNode _unknownMessageTypeDebug;

            /// <summary>
            /// Responses that come in on an older connection, or once this window is no longer
            /// Working, are ignored.
            /// </summary>
            private void Response(byte[] body, object session) {
                // The session is the connection captured when the request was sent, so it can
                // differ from the current connection after a reconnect. A body that does not parse
                // is dropped. Otherwise the status event is raised while _mutex is held and
                // handler exceptions are swallowed, so a handler must not wait on another thread
                // that needs this lock.
                lock (_manager._mutex) {
                    if (session != _manager._serverConnection || OddsMakerDisposition != OddsMakerDisposition.Working) {
                        return;
                    }
                    XmlNode message = XML.XmlHelper.Get(body);
                    if (message == null) {
                        return;
                    }
                    XmlNode data = XML.XmlHelper.Node(message, 0);
                    XmlNode subData = XML.XmlHelper.Node(data, "STATUS");
                    OddsMakerStatus h = OddsMakerStatus;
                    if (h != null) {
                        try {
                            h(this);
                        } catch {
                        }
                    }
                }
            }

            public bool CanStart()
            {
                // Stop also sets Done, so after Stop this stays false even if Start was never
                // called.
                return OddsMakerDisposition == OddsMakerDisposition.NotStarted;
            }

            /// <summary>
            /// If there is no connection yet, the request is only registered, and the connection
            /// handler sends it once a connection arrives. A second Start would add the same id
            /// again and Dictionary.Add throws. The state event is raised after the lock is
            /// released.
            /// </summary>
            public void Start() {
                lock (_manager._mutex) {
                    OddsMakerDisposition = OddsMakerDisposition.Working;
                    _manager._windows.Add(_id, this);
                    if (_manager._serverConnection != null) {
                        SendRequestNow();
                    }
                }
                SendStateChanged();
            }
            /// <summary>
            /// Only a Working window is unregistered, cancelled and reported. Stopping a NotStarted
            /// or Done window just sets Done, with no message and no event. The cancel is sent
            /// outside the lock, using one read of the connection field.
            /// </summary>
            public void Stop() {
                bool needToSendStop;
                TalkWithServer serverConnection;
                lock (_manager._mutex) {
                    needToSendStop = OddsMakerDisposition == OddsMakerDisposition.Working;
                    OddsMakerDisposition = OddsMakerDisposition.Done;
                    if (needToSendStop) {
                        _manager._windows.Remove(_id);
                    }
                }
                if (needToSendStop) {
                    serverConnection = _manager._serverConnection;
                    if (serverConnection != null) {
                        // We read and write the field exactly once, so we really don't need the lock.
                        serverConnection.SendMessage(TalkWithServer.CreateMessage("command", "oddsmaker_cancel_request", "window_id", _id), null, false, null);
                    }
                    // This is just a heads up that the things you see at the time are likely to change soon.
                    // Even if there is a server error related to this window and/or this oddsmaker computation.
                    SendStateChanged();
                }
            }
            /// <summary>
            /// Copies the delegate before calling it and swallows handler exceptions, so a throwing
            /// subscriber does not abort Start, Stop or message handling.
            /// </summary>
            private void SendStateChanged() {
                OddsMakerStatus h = OddsMakerStatus;
                if (h != null) {
                    try {
                        h(this);
                    } catch {
                    }
                }
            }

            /// <summary>
            /// Called from the manager's Response without the lock held, and dispatched on the
            /// message's TYPE property.
            /// </summary>
            public void ProcessServerMessage(XmlNode message) {
                switch (XML.XmlHelper.Property(message, "TYPE", "")) {
                    case "progress": {
                        OddsMakerProgress h = OddsMakerProgress;
                        if (h != null) {
                            try {
                                string data = message.InnerXml;
                                if ( ! _request.XmlMode ) {
                                    // Outside XML mode the progress text is wrapped as an RTF
                                    // document, so "abc" becomes "{\rtf\ansiabc}".
                                    data = "{\\rtf\\ansi"+data+"}";
                                }
                                h(data, this);
                            } catch {
                            }
                        }
                        break;
                    }
                    case "finished": {
                        bool actuallyDone;
                        lock (_manager._mutex) {
                            // The window is marked Done and unregistered in every case, but the
                            // state event fires only if it had been started.
                            actuallyDone = OddsMakerDisposition != OddsMakerDisposition.NotStarted;
                            OddsMakerDisposition = OddsMakerDisposition.Done;
                            _manager._windows.Remove(_id);
                        }
                        if (actuallyDone) {
                            SendStateChanged();
                        }
                        break;
                    }
                    case "debug": {
                        OddsMakerDebug h = OddsMakerDebug;
                        if (h != null) {
                            try {
                                h(message.InnerXml, this);
                            } catch {
                            }
                        }
                        break;
                    }
                    default:
                        // Only the most recent unrecognized message is kept, and nothing else is
                        // done with it.
                        _unknownMessageTypeDebug = message;
                        break;
                }
            }

            public OddsMakerDisposition OddsMakerDisposition {
                get;
                private set;
            }

            public string DebugData {
                get;
                private set;
            }

            public string ProgressData {
                get;
                private set;
            }

            public event OddsMakerProgress OddsMakerProgress;

            public event OddsMakerDebug OddsMakerDebug;

            public event OddsMakerStatus OddsMakerStatus;
        }

        /// <summary>
        /// Ensures one listen request per connection; the connection handler resets it to false so
        /// the next SendRequestNow opens a channel on the new connection.
        /// </summary>
        private bool _channelIsOpen;
        private void OpenChannel() {
            if (_channelIsOpen) {
                return;
            }
            _channelIsOpen = true;
            _serverConnection.SendMessage(TalkWithServer.CreateMessage("command", "oddsmaker_listen"), Response, true, null);
        }

        private TalkWithServer _serverConnection;

        private object _mutex = new object();
        private Dictionary<string, OddsMakerImpl> _windows = new Dictionary<string,OddsMakerImpl>();

        /// <summary>
        /// Until the first connection event, _serverConnection is null, so Start only registers
        /// windows.
        /// </summary>
        internal OddsMakerManager(ConnectionLifeCycle connectionLifeCycle) {
            connectionLifeCycle.OnConnection += _connectionLifeCycle_OnConnection;
        }

        /// <summary>
        /// Counts routed messages whose window id was not registered.
        /// </summary>
        private int _deletedOddsMakerDataCount;
        /// <summary>
        /// Runs under the lock and resends every registered window's request on the new connection;
        /// the first resend reopens the listen channel. Replies still arriving on the old
        /// connection fail the session check in each window's Response.
        /// </summary>
        private void _connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, TalkWithServer serverConnection) {
            lock (_mutex) {
                _channelIsOpen = false;
                _serverConnection = serverConnection;
                foreach (var a in _windows) {
                    a.Value.SendRequestNow();
                }
            }
        }

        /// <summary>
        /// The body is parsed as a list whose first child holds the messages. Each window lookup
        /// happens under the lock, but the message is handled outside it. A message for an
        /// unregistered id triggers a cancel for that id, and each such message sends another
        /// cancel.
        /// </summary>
        private void Response(byte[] body, object unused) {
            XmlNode list = XML.XmlHelper.Get(body);
            if (list == null) {
                return;
            }
            foreach (XmlNode message in XML.XmlHelper.Enum(XML.XmlHelper.Node(list, 0))) {
                OddsMakerImpl omi = null;
                string windowId;
                lock (_mutex) {
                    windowId = XML.XmlHelper.Property(message, "WINDOW", "");
                    if (_windows.ContainsKey(windowId)) {
                        omi = _windows[windowId];
                    }
                }
                if (omi == null) {
                    _deletedOddsMakerDataCount++;
                    // Tell the server to stop spamming information we don't care about.
                    TalkWithServer serverConnection = _serverConnection;
                    if (serverConnection != null) {
                        serverConnection.SendMessage(TalkWithServer.CreateMessage("command", "oddsmaker_cancel_request", "window_id", windowId), null, false, null);
                    }
                } else {
                    omi.ProcessServerMessage(message);
                }
            }
        }
    }
}
