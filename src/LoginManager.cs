using System;
using System.Linq;
using System.Xml;

using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// Manages the connection for the majority of the code.  Collects one set of
    /// commands, i.e. login and sequence numbers, so each process doesn't need
    /// to try to do that itself.
    /// </summary>
    public partial class LoginManager {
        #region callback

        /// <summary>
        /// Called when the AccountStatus changes.
        /// </summary>
        public event AccountStatusUpdate AccountStatusUpdate;

        #endregion callback






        #region properties

        public string Username {
            get {
                return _username;
            }
            set {
                if (_username != value)
                {
                    _username = value;
                    // A new username throws away the restart state and reconnects; setting the
                    // same value does nothing.
                    HardReset();
                }
            }
        }
        public string Password {
            get {
                return _password;
            }
            set {
                if (_password != value)
                {
                    _password = value;
                    HardReset();
                }
            }
        }
        public string VendorId {
            get {
                return _vendorId;
            }
            set {
                if (_vendorId != value)
                {
                    _vendorId = value;
                    // Changing the vendor id only reconnects, keeping the restart state so the
                    // session can resume.
                    _connectionLifeCycle.SoftReset();
                }
            }
        }
        #endregion properties






        #region general

        /// <summary>
        /// Forget the username and password.
        /// </summary>
        public void LogOut() {
            // Each setter calls HardReset, and the second leaves status None, so no new login is
            // attempted.
            Username = null;
            Password = null;
        }

        internal void SetLastAlertId(string lastAlertId) {
            _lastAlertId = lastAlertId;
        }

        /// <summary>
        /// Called when we need to establish a new connection.
        /// Start over from scratch.
        /// </summary>
        private void HardReset() {
            // Clearing these makes the next login a fresh start rather than a resume.
            _lastAlertId = null;
            _restartKey = null;
            _sequence = null;
            // Without both a username and a password the lifecycle is told to stay disconnected.
            if (_username == null || _password == null) {
                _connectionLifeCycle.Status = ConnectionLifeCycle.ConnectionStatus.None;
            } else {
                _connectionLifeCycle.Status = ConnectionLifeCycle.ConnectionStatus.Full;
            }
            _connectionLifeCycle.SoftReset();
        }


        /// <summary>
        /// Send a login message.  It goes out every time we connect to the server.
        /// 
        /// This message asks the server for a response.
        /// 
        /// (See AccountStatusResponse.)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="serverConnection"></param>
        private void OnConnect(ConnectionLifeCycle sender, CyleNia.ServerConnection.TalkWithServer serverConnection) {
            if (sender.Status != ConnectionLifeCycle.ConnectionStatus.Full) {
                return;
            }
            _serverConnection = serverConnection;
            // The restart values sent here are whatever was last saved by CheckStartupInformation
            // or SetLastAlertId, or null after HardReset.
            serverConnection.SendMessage(TalkWithServer.CreateMessage(
                    "command", "login", "username", _username, "password", _password, "vendor_id", _vendorId,
                    "unique_id", "C#", "restart_after", _lastAlertId, "restart_key", _restartKey, "sequence", _sequence), AccountStatusResponse, true, null);
        }

        /// <summary>
        /// Put us into an AccountStatus and tell our client about it.  Don't
        /// do anything if nothing actually changed.
        /// </summary>
        /// <param name="newDisposition">The new state.</param>
        /// <param name="newNextPayment">This will be null if we never received
        /// ACCOUNT_STATUS.NEXT_PAYMENT.</param>
        /// <param name="newOddsMaker">This is an integer - 0 or non zero
        /// (usually 1).</param>
        private void SetAccountStatus(AccountStatus newDisposition, DateTime? newNextPayment = null, int newOddsMaker = 0) {
            AccountStatusUpdate accountStatusUpdate;
            AccountStatusArgs accountStatusArgs;
            // Listeners are told only when one of the three values actually changes.
            if (newDisposition == _accountStatus && newNextPayment == _nextPayment && newOddsMaker == _oddsMakerAvailable) {
                return;
            }
            _accountStatus = newDisposition;
            _nextPayment = newNextPayment;
            _oddsMakerAvailable = newOddsMaker;
            accountStatusUpdate = AccountStatusUpdate;
            if (null != accountStatusUpdate) {
                try {
                    accountStatusArgs.accountStatus = _accountStatus;
                    accountStatusArgs.nextPayment = _nextPayment;
                    accountStatusArgs.oddsmakerAvailable = _oddsMakerAvailable;
                    accountStatusUpdate(this, accountStatusArgs);
                } catch {
                    // ignore errors inside our caller
                }
            }
        }

        private void CheckAccountStatus(XmlNode root) {
            XmlNode accountStatus = XML.XmlHelper.Node(XML.XmlHelper.Node(root, 0), "ACCOUNT_STATUS");
            if (null == accountStatus) {
                return;
            }
            // A missing NEXT_PAYMENT reads as 0 and is passed to FromTimeT as is.
            DateTime? nextPayment = ConvertTime.FromTimeT(XML.XmlHelper.Property(accountStatus, "NEXT_PAYMENT", 0));
            int oddsmaker = XML.XmlHelper.Property(accountStatus, "ODDSMAKER", 0);
            string state = XML.XmlHelper.Property(accountStatus, "STATE", "");
            // Only "good" carries the payment date and oddsmaker value; the other states reset
            // them to null and 0. Unknown states leave the status unchanged.
            switch (state) {
                case "bad username":
                    SetAccountStatus(AccountStatus.BadUserName);
                    break;
                case "bad password":
                    SetAccountStatus(AccountStatus.BadPassword);
                    break;
                case "require payment":
                    SetAccountStatus(AccountStatus.RequirePayment);
                    break;
                case "another user":
                    SetAccountStatus(AccountStatus.AnotherUser);
                    break;
                case "good":
                    SetAccountStatus(AccountStatus.Good, nextPayment, oddsmaker);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Save the information about this session.
        /// </summary>
        /// <param name="root"></param>
        private void CheckStartupInformation(XmlNode root) {
            XmlNode restart = XML.XmlHelper.Node(XML.XmlHelper.Node(root, 0), "RESTART");
            if (null == restart) {
                return;
            }
            // Each value keeps its previous setting when its attribute is absent.
            _lastAlertId = XML.XmlHelper.Property(restart, "LAST_ID", _lastAlertId);
            _restartKey = XML.XmlHelper.Property(restart, "KEY", _restartKey);
            _sequence = XML.XmlHelper.Property(restart, "SEQUENCE", _sequence);
            // confirm_login goes out only when neither value is the empty string.
            if ("" != _lastAlertId && "" != _restartKey) {
                _serverConnection.SendMessage(TalkWithServer.CreateMessage("command", "confirm_login", "key", _restartKey), null, false, null);
            }
        }

        /// <summary>
        /// Respond to the account status response from the server.
        /// Anything that triggers the client to do something is handled here.
        /// </summary>
        /// <param name="body"></param>
        private void AccountStatusResponse(byte[] body, object unused) {
            XmlDocument asXml = XML.XmlHelper.Get(body);
            if (null == asXml) {
                return;
            }
            // Account status is handled before the disconnect check, so clients see the final
            // status even when the server ends the session.
            CheckAccountStatus(asXml);
            CheckStartupInformation(asXml);
            {
                // Should we disconnect?
                XmlNode status = XML.XmlHelper.Node(XML.XmlHelper.Node(asXml, 0), "STATUS");
                if ("1" == XML.XmlHelper.Property(status, "DISCONNECT_FOR_GOOD", "")) {
                    // Setting None stops further reconnects until a new username or password calls
                    // HardReset.
                    _connectionLifeCycle.Status = ConnectionLifeCycle.ConnectionStatus.None;
                    string message = XML.XmlHelper.Property(status, "TI-ErrorMsg", "");
                    if (message != "") {
                        _connectionLifeCycle.SetStatus("Message from server:  " + message);
                    } else {
                        _connectionLifeCycle.SetStatus("Disconnected by server");
                    }
                } else if ("1" == XML.XmlHelper.Property(status, "GRACEFUL_RESTART", "")) {
                    // A graceful restart reconnects while keeping the saved restart key and
                    // sequence.
                    _connectionLifeCycle.SoftReset();
                }
            }
        }
        #endregion general

        #region Constructor
        /// <summary>
        /// The default vendor id is sent in the vendor_id field of login until changed.
        /// </summary>
        private volatile string _vendorId = "C#" ;


        /// <summary>
        /// Create the singleton LoginManager.
        /// </summary>
        /// <param name="connectionLifeCycle">The singleton of type ConnectionLifeCycle.  This is 
        /// shared by all the objects that need it.</param>
        internal LoginManager(ConnectionLifeCycle connectionLifeCycle) {
            _connectionLifeCycle = connectionLifeCycle;
            _connectionLifeCycle.OnConnection += OnConnect;
        }
        #endregion Constructor

        #region Data Members - Privileged

        private volatile string _username;
        private volatile string _password;
        private string _lastAlertId;
        private string _restartKey;
        private string _sequence;

        /// <summary>
        /// Our access to the TL server.  Allow us to push information to it.
        /// </summary>
        private TalkWithServer _serverConnection;
        private ConnectionLifeCycle _connectionLifeCycle;
        private AccountStatus _accountStatus;
        /// <summary>
        /// Null if we have never received ACCOUNT_STATUS.NEXT_PAYMENT.
        /// </summary>
        private DateTime? _nextPayment = null;
        private int _oddsMakerAvailable = 0;
        #endregion
    }
}
