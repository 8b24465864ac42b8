using System.Collections.Generic;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Keeps outgoing requests in order. Once anything is queued, later messages queue behind it
    /// until the timer sends them.
    /// </summary>
    public class SendManager
    {
        #region Private Classes
        private class Request
        {
            public readonly Dictionary<string, byte[]> Message;
            public readonly TalkWithServer.Response Response;
            public readonly bool Streaming;
            public readonly object ClientId;

            public Request(Dictionary<string, byte[]> message, TalkWithServer.Response response, bool streaming, object clientId)
            {
                Message = message;
                Response = response;
                Streaming = streaming;
                ClientId = clientId;
            }
        }
        #endregion
        #region Private variables
        /// <summary>
        /// Set when a new connection was just created, cleared again on the next timer tick.
        /// </summary>
        private bool _recentlyCreated;
        /// <summary>
        /// Guards _pendingRequests and the sends in SendMessage and on the timer.
        /// </summary>
        private object _mutex = new object();
        private List<Request> _pendingRequests = new List<Request>();
        private ConnectionLifeCycle _connectionLifeCycle;
        #endregion
        internal SendManager(ConnectionLifeCycle connectionLifeCycle)
        {
            _connectionLifeCycle = connectionLifeCycle;
            _connectionLifeCycle.OnConnection += new ConnectionLifeCycle.ConnectionCallback(_connectionLifeCycle_OnConnection);
            _connectionLifeCycle.OnTimer += new ConnectionLifeCycle.Callback(_connectionLifeCycle_OnTimer);
        }
        /// <summary>
        /// Sends all queued requests, in order, on the current connection.
        /// </summary>
        /// <param name="sender"></param>
        private void _connectionLifeCycle_OnTimer(ConnectionLifeCycle sender)
        {
            // Cleared on every tick, so the "don't create a connection" rule in SendMessage lasts
            // at most until the next tick.
            _recentlyCreated = false;
            List<Request> pending = null;
            lock (_mutex)
            {
                if (_pendingRequests.Count > 0)
                {
                    // The list is swapped and sent under the lock, so a SendMessage call from
                    // another thread can't go out ahead of the queued requests.
                    pending = _pendingRequests;
                    _pendingRequests = new List<Request>();
                }
                if (null != pending)
                {
                    // The default argument creates a connection if there is none, so the queued
                    // requests always have one to go to.
                    TalkWithServer temp = _connectionLifeCycle.GetServerConnection();
                    foreach (Request r in pending)
                    {
                        temp.SendMessage(r.Message, r.Response, r.Streaming, r.ClientId);
                    }
                }
            }
        }
        private void _connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            _recentlyCreated = true;
        }
        /// <summary>
        /// Sends the message right away if a usable connection exists.  Otherwise, or if other requests are still waiting, the message is queued and sent on the next timer tick.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="response"></param>
        /// <param name="streaming"></param>
        /// <param name="clientId"></param>
        public void SendMessage(Dictionary<string, byte[]> message, TalkWithServer.Response response = null, bool streaming = false, object clientId = null)
        {
            lock (_mutex)
            {
                // While anything is waiting, new messages join the queue so they stay in order
                // behind it.
                if (_pendingRequests.Count > 0)
                {
                    _pendingRequests.Add(new Request(message, response, streaming, clientId));
                    return;
                }
                // Just after a connection was created, none is created here. A missing or
                // disconnected one queues the message instead.
                TalkWithServer serverConnection = _connectionLifeCycle.GetServerConnection(!_recentlyCreated);
                if ((null == serverConnection) || (TalkWithServer.Status.Disconnected == serverConnection.GetStatus()))
                {
                    _pendingRequests.Add(new Request(message, response, streaming, clientId));
                    return;
                }
                serverConnection.SendMessage(message, response, streaming, clientId);
            }
        }
    }
}
