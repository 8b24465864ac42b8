using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Results come back through events instead of return values. StreamingAlertsData may deliver a
    /// zero-length list, and handlers have to accept that.
    /// </summary>
    public interface StreamingAlerts
    {
        #region Data returned
        /// <summary>
        /// We'll fire this one when we have new information to give you.  That could be 0 or more new alerts.
        /// </summary>
        event StreamingAlertsData StreamingAlertsData;
        /// <summary>
        /// We've just received a new configuration from the server.
        /// </summary>
        event StreamingAlertsConfig StreamingAlertsConfig;
        #endregion
        #region Trigger 
        void Start();
        void Stop();
        #endregion
        #region Properties
        /// <summary>
        /// The configuration string in use.
        /// </summary>
        string Config { get; }
        /// <summary>
        /// The name of the window.
        /// </summary>
        string WindowName { get; }
        #endregion
    }
    /// <summary>
    /// Data arrived asynchronously from the server.
    /// </summary>
    /// <param name="data">The new data.  May be zero length.</param>
    public delegate void StreamingAlertsData(List<RowData> data, StreamingAlerts source);
    /// <summary>
    /// The configuration was received or changed.
    /// </summary>
    /// <param name="source">This object</param>
    public delegate void StreamingAlertsConfig(StreamingAlerts source);
}
