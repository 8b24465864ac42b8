using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    #region Interface
    /// <summary>
    /// The data "source".
    /// </summary>
    public interface TopList
    {
        #region Events
        /// <summary>
        /// Fired when a new set of rows is available.
        /// </summary>
        event TopListData TopListData;
        /// <summary>
        /// Fired when the status of this top list changes.
        /// </summary>
        event TopListStatus TopListStatus;
        #endregion
        #region Trigger
        /// <summary>
        /// Rows arrive later through TopListData, and status changes through TopListStatus.
        /// Subscribe before calling Start so that nothing is missed.
        /// </summary>
        void Start();
        void Stop();
        #endregion
        #region Properties
        TopListInfo TopListInfo { get; }
        #endregion
    }
    #endregion
    #region Delegates
    /// <summary>
    /// Data arrived asynchronously from the server.
    /// </summary>
    /// <param name="rows">The new data.  May be zero length.</param>
    public delegate void TopListData(List<RowData> rows, TopList sender);
    /// <summary>
    /// The status of the top list changed.
    /// </summary>
    /// <param name="sender"></param>
    public delegate void TopListStatus(TopList sender);
    #endregion
}
