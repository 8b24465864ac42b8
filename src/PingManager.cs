using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Send periodic ping messages to the server.  Use the answer to detect 
    /// if the user has a good connection to the server or not, and to estimate 
    /// the latency.  
    /// 
    /// If no answer arrives in time, the connection is reset.  
    /// </summary>
    public class PingManager
    {
        // Monitors the status of this one connection.  
        private ConnectionLifeCycle _connectionLifeCycle;
        private PingUpdate _onNewPing;
        public event PingUpdate PingUpdate
        {
            add
            {
                // Both branches combine the delegate. The null check has no effect on the result.
                if (null == this._onNewPing)
                    this._onNewPing += value;
                else
                    this._onNewPing = (PingUpdate)Delegate.Combine(this._onNewPing, value);
            }
            remove
            {
                this._onNewPing = (PingUpdate)Delegate.Remove(this._onNewPing, value);
            }
        }
        private DateTime _lastSendTime;
        private DateTime _nextSendTime;
        private DateTime _cutOffTime;
        private TalkWithServer _serverConnection;
        private void ResetCutOffTime()
        {
            _cutOffTime = DateTime.Now.AddSeconds(12);
        }
        private void SendNow()
        {
            _lastSendTime = DateTime.Now;
            _nextSendTime = _lastSendTime.AddSeconds(5);
            _serverConnection.SendMessage(
                TalkWithServer.CreateMessage(
                    "command", "ping",
                    "response", "1"),
                PingResponse, false, _lastSendTime);
        }
        /// <summary>
        /// Callback after we send a ping and the server replies.  
        /// </summary>
        private void PingResponse(byte[] body, object sendTime)
        {
            // A null body ends here and leaves the cut-off time unchanged, so the timer will
            // soft-reset the connection.
            if (null == body)
                return;
            // Measured from this ping's own send time, which a later ping can't overwrite.
            var duration = DateTime.Now - (DateTime)sendTime;
            // Half the round trip is reported as the one-way latency. For example, a 300 ms round
            // trip reports 150 ms.
            var oneWay = TimeSpan.FromTicks(duration.Ticks / 2);
            ResetCutOffTime();
            _connectionLifeCycle.SetStatus("Working:  " + DateTime.Now);
            PingUpdate onNewPing = _onNewPing;
            if (null != onNewPing)
            {
                // A subscriber's exception cannot stop the remaining ping handling, which has
                // already run.
                try
                {
                    onNewPing(oneWay);
                }
                catch
                { // Ignore all exceptions from our users.  
                }
            }
        }
        #region Management from ConnectionLifeCycle 
        private void OnConnect(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            if (ConnectionLifeCycle.ConnectionStatus.Full != sender.Status)
                return;
            _serverConnection = serverConnection;
            ResetCutOffTime();
            SendNow();
        }
        private void OnTimer(ConnectionLifeCycle sender)
        {
            // Until OnConnect hands over a connection there is nothing to ping and nothing to watch.
            if (ConnectionLifeCycle.ConnectionStatus.Full != sender.Status || null == _serverConnection)
                return;
            DateTime currentTime = DateTime.Now;
            // No reply within 12 seconds of the last good reply or reset triggers a soft reset.
            // Pings go out every 5 seconds, so about two can be missed first.
            if (currentTime >= _cutOffTime)
            {
                _connectionLifeCycle.SoftReset();
                // This gives the new connection a full 12 seconds before another reset.
                ResetCutOffTime();
            }
            else if (currentTime >= _nextSendTime)
            {
                SendNow();
            }
        }
        internal PingManager(ConnectionLifeCycle connectionLifeCycle)
        {
            _connectionLifeCycle = connectionLifeCycle;
            _connectionLifeCycle.OnConnection += OnConnect;
            _connectionLifeCycle.OnTimer += OnTimer;
            // This keeps the cut-off from being the default DateTime value, which would make the
            // first timer tick reset the connection at once.
            ResetCutOffTime();
        }
        #endregion
    }

}
