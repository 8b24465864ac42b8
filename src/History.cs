using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ServerConnection;
using System.Web;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Requests historical alerts from the server.
    /// </summary>
    public interface History
    {
        #region Data returned
        /// <summary>
        /// We'll fire this one when we have new information to give you.  That could be 0 or more new alerts.
        /// </summary>
        event HistoryData HistoryData;
        /// <summary>
        /// Fired when the value of HistoryDisposition changes.
        /// </summary>
        event HistoryStatus HistoryStatus;
        #endregion
        #region Status
        /// <summary>
        /// What are we doing right now?  If we're working we might already have data to display.
        /// </summary>
        HistoryDisposition HistoryDisposition { get; }
        #endregion
        #region Trigger 
        /// <summary>
        /// Before calling "CanStart()" the config string should be set.
        /// </summary>
        /// <returns>Whether the request can be started.</returns>
        bool CanStart();
        /// <summary>
        /// Call CanStart() first. Config should be set before that.
        /// </summary>
        void Start();
        void Stop();
        #endregion
        /// <summary>
        /// Configuration string used for "Start()".
        /// </summary>
        string Config { get; }
    }
    /// <summary>
    /// What a History request is doing right now.
    /// </summary>
    public enum HistoryDisposition
    {
        /// <summary>
        /// Values are set explicitly. NotSent is 0, so a default HistoryDisposition reads as
        /// NotSent.
        /// </summary>
        NotSent = 0,
        Working = 1,
        MoreAvailable = 2,
        Done = 3
    }
    /// <summary>
    /// Describes one request for history.
    /// </summary>
    public struct HistoryRequest
    {
        /// <summary>
        /// What criteria do we use to find the data.
        /// </summary>
        public string Config;
        /// <summary>
        /// The earliest time period we want right now in GMT.
        /// </summary>
        public DateTime? StartTime;
        /// <summary>
        /// The latest time period we want right now in GMT.
        /// </summary>
        public DateTime? EndTime;

    }
    /// <summary>
    /// This is the delegate that will be fired when we want to deliver more data to the client.
    /// </summary>
    /// <param name="alerts">The new data.  May be a zero length list.</param>
    public delegate void HistoryData(List<RowData> alerts, History sender);
    /// <summary>
    /// This is the delegate that will be fired when we change from searching to not searching.
    /// </summary>
    public delegate void HistoryStatus(History sender);
}
