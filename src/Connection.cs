using System;
using System.Linq;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    #region Public Delegates

    /// <summary>
    /// Reports a change in the state of the connection, such as the reason for a disconnect.
    /// </summary>
    /// <param name="message">A human readable string with extra information.</param>
    public delegate void ConnectionStatusUpdate(ConnectionBase source, string message);

    /// <summary>
    /// Informs the client that the connection to the server was lost.
    /// </summary>
    public delegate void Disconnected(ConnectionBase source);

    /// <summary>
    /// Reports the time of the most recent ping.
    /// </summary>
    public delegate void PingUpdate(TimeSpan pingTime);

    /// <summary>
    /// A structure passed when we have a new "preview" callback.
    /// </summary>
    public struct PreviewArgs
    {
        /// <summary>
        /// Set when a message body was received.
        /// </summary>
        public bool goodMessage;
        /// <summary>
        /// The body of a preview message, or null.
        /// </summary>
        public byte[] messageBody;
    }
    /// <summary>
    /// Passes each message preview from the server on to the application.
    /// </summary>
    /// <param name="args">New preview data.</param>
    public delegate void Preview(ConnectionBase source, PreviewArgs args);

    #endregion

    /// <summary>
    /// The base class with interface shared between Connection and ConnectionLifeCycle.
    /// 
    /// Subscribe to the events appropriate for your type, and remove them when you are done.
    /// </summary>
    public interface ConnectionBase
    {
        #region Public Interface
        /// <summary>
        /// Used to change the hostname.  Changing it drops any old connection immediately.
        /// 
        /// Get returns what was set before, or the built-in default host.
        /// </summary>
        string Hostname { get; set; }
        /// <summary>
        /// See above
        /// </summary>
        int Port { get; set; }
        /// <summary>
        /// See the delegate for more info.
        /// </summary>
        event ConnectionStatusUpdate ConnectionStatusUpdate;
        /// <summary>
        /// See the delegate for more info.
        /// </summary>
        event Preview Preview;
        /// <summary>
        /// Fired when the connection to the server is lost.
        /// </summary>
        event Disconnected Disconnected;
        #endregion
    }
}
