using System;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// Some helper methods to deal with AccountStatus.
    /// </summary>
    public static class AccountStatusHelper {
        /// <summary>
        /// Convert an AccountStatus to human readable English text.  There isn't
        /// any fancy formatting.  This won't refer to any settings - it will
        /// always return the same phrase.
        /// </summary>
        /// <param name="accountStatus"></param>
        /// <returns></returns>
        public static String English(this AccountStatus accountStatus) {
            // Statuses not listed here, such as RequirePayment, fall back to the enum name.
            switch (accountStatus) {
                case AccountStatus.AnotherUser:
                    return "Another user had logged in to this account.";
                case AccountStatus.Waiting:
                    return "Please wait.";
                case AccountStatus.BadUserName:
                    return "Bad username.  Please try again.";
                case AccountStatus.Good:
                    return "Good.";
                case AccountStatus.BadPassword:
                    return "Bad password.  Please try again.";
            }
            // ToString gives the member name, or the number for a value outside the enum.
            return accountStatus.ToString();
        }
    }
}
