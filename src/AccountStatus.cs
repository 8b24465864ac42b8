using System;
using System.Linq;
using CyleNia.ServerConnection;
using System.Security.Cryptography;

namespace CyleNia.ZenbeLio
{
    #region Delegates
    public delegate void AccountStatusUpdate(LoginManager source, AccountStatusArgs args);
    public delegate void CachedImageAvailable();
    #endregion
    #region Structures
    /// <summary>
    /// Waiting is first, so it is the value 0 and the default for an AccountStatus field, such as
    /// one in a fresh AccountStatusArgs.
    /// </summary>
    public enum AccountStatus
    {
        /// <summary>
        /// After we make a connection we might not actually get an answer for a couple of milliseconds.  This
        /// is waiting for that first response from the server.
        /// </summary>
        Waiting,
        Good,
        AnotherUser,    //!< Password is good, but another user is already logged in.
        BadUserName,
        BadPassword,
        RequirePayment
    }
    public struct AccountStatusArgs
    {
        public AccountStatus accountStatus;
        public DateTime? nextPayment;
        public int oddsmakerAvailable;
    }
    #endregion
}
