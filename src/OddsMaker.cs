using System;
using System.Linq;
using System.Web;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    #region Request
    /// <summary>
    /// The settings the user chooses for an oddsMaker test.
    /// </summary>
    public struct OddsMakerRequest
    {
        /// <summary>
        /// Marked Obsolete, so any code that reads or sets this field gets a compiler warning.
        /// </summary>
        [Obsolete]
        public bool ShowDebugInfo;
        public bool XmlMode;
        public bool SuccessDirectionUp;
        public bool SuccessTypePercent;
        public double SuccessMinMove;
        public int EntryTimeStart;       //!< Minutes from the open.
        public int EntryTimeEnd;
        public TimeoutType TimeoutType;
        public int BeforeCloseMinutes;
        public int TimeoutMinutes;       //!< The number of minutes since we entered the stock.
        public int AtOpenDays;
        public int AtCloseDays;
        public int DaysOfTest;
        public int SkipDays;
        public double? ProfitTarget;     //!< Null if this is not being requested.
        public double? StopLoss;         //!< Null if this is not being requested.
        public bool StopLossWiggle;
        public string EntryCondition;
        /// <summary>
        /// Selects which field below is used. Alert uses ExitConditionAlert. TrailingBars and
        /// TrailingPercent use ExitConditionTrailingStop. None uses neither.
        /// </summary>
        public ExitConditionType ExitConditionType;
        public double ExitConditionTrailingStop;
        public string ExitConditionAlert;
        public SelectedLocation Location;
    }
    /// <summary>
    /// How the user wants to exit a position in the test.
    /// </summary>
    public enum ExitConditionType
    {
        /// <summary>
        /// None is 0, so a default OddsMakerRequest asks for no exit condition.
        /// </summary>
        None = 0,
        /// <summary>
        /// Use ExitConditionAlert.
        /// </summary>
        Alert = 1,
        /// <summary>
        /// Use ExitConditionTrailingStop as a trailing stop.
        /// </summary>
        TrailingBars = 2,
        /// <summary>
        /// Use ExitConditionTrailingStop as a trailing stop.
        /// </summary>
        TrailingPercent = 3
    }
    /// <summary>
    /// Which market the oddsMaker request is for.
    /// </summary>
    public enum SelectedLocation
    {
        /// <summary>
        /// US is 0, so a default OddsMakerRequest is for the US market.
        /// </summary>
        US = 0,
        Canada = 1
    }
    #endregion
    #region Status
    /// <summary>
    /// Close is 0, so it is the default TimeoutType in a new OddsMakerRequest.
    /// </summary>
    public enum TimeoutType
    {
        Close = 0,
        Open = 1,
        MinutesAfterEntry = 2,
        FutureClose = 3
    }
    /// <summary>
    /// These may not all sound like status, but they all can be reflected when we're done working.
    /// </summary>
    public enum OddsMakerDisposition
    {
        /// <summary>
        /// There are no results available.  Call Start() to start a session.
        /// </summary>
        NotStarted = 0,
        /// <summary>
        /// A request is in progress.
        /// </summary>
        Working = 1,
        /// <summary>
        /// The request has finished.
        /// </summary>
        Done = 2,
    }
    #endregion
    #region Interface
    /// <summary>
    /// The basic inteface to an OddsMaker session.
    /// </summary>
    public interface OddsMaker
    {
        #region Status
        /// <summary>
        /// Each update carries a progress message from the server, and the sender is passed back so
        /// one handler can serve several sessions.
        /// </summary>
        event OddsMakerProgress OddsMakerProgress;
        /// <summary>
        /// There's a status update.  Recheck the properties.
        /// </summary>
        event OddsMakerStatus OddsMakerStatus;
        event OddsMakerDebug OddsMakerDebug;
        OddsMakerDisposition OddsMakerDisposition { get; }
        #endregion
        #region Trigger 
        bool CanStart();
        void Start();
        /// <summary>
        /// End the current session.
        /// </summary>
        void Stop();
        #endregion
    }
    /// <param name="progress">A progress message from the server.</param>
    /// <param name="sender">What object is calling us.</param>
    public delegate void OddsMakerProgress(string progress, OddsMaker sender);
    /// <summary>
    /// The sender is passed back the same way as for OddsMakerProgress.
    /// </summary>
    public delegate void OddsMakerDebug(string debug, OddsMaker sender);
    /// <summary>
    /// There is a new update about what the back-end service is doing right now.
    /// </summary>
    /// <param name="sender"></param>
    public delegate void OddsMakerStatus(OddsMaker sender);
    #endregion
}
