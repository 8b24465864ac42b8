using System;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// The library's start.  Holds the one connection to the server and every manager that
    /// shares it.  Point ConnectionBase at a server, then log in through LoginManager.
    /// </summary>
    public class ConnectionMaster
    {
        private readonly ConnectionLifeCycle _connectionLifeCycle = new ConnectionLifeCycle();

        public ConnectionMaster()
        {
            // The login manager subscribes first, so login is the first message on each connection.
            LoginManager = new LoginManager(_connectionLifeCycle);
            SendManager = new SendManager(_connectionLifeCycle);
            PingManager = new PingManager(_connectionLifeCycle);
            TopListManager = new TopListManager(_connectionLifeCycle);
            StreamingAlertsManager = new StreamingAlertsManager(_connectionLifeCycle, LoginManager);
            OddsMakerManager = new OddsMakerManager(_connectionLifeCycle);
            ImageCacheManager = new ImageCacheManager(SendManager);
            HistoryManager = new HistoryManager(_connectionLifeCycle);
        }

        /// <summary>
        /// Hostname, Port and the connection's events.
        /// </summary>
        public ConnectionBase ConnectionBase { get { return _connectionLifeCycle; } }
        public LoginManager LoginManager { get; private set; }
        public SendManager SendManager { get; private set; }
        public PingManager PingManager { get; private set; }
        public TopListManager TopListManager { get; private set; }
        public StreamingAlertsManager StreamingAlertsManager { get; private set; }
        public OddsMakerManager OddsMakerManager { get; private set; }
        public ImageCacheManager ImageCacheManager { get; private set; }
        public HistoryManager HistoryManager { get; private set; }
    }
}
