/*
 * Declares the enums for update mode, bandwidth limiting, update scheduling and user rights.
 */
namespace Welmelio.Common.Settings
{
    public enum AutoUpdaterMethod
    {
        AutoUpdate = 1, Automatic = AutoUpdate,
        /// <summary>
        /// None and Ask are aliases, so None == Ask == AskMeFirst == 2.
        /// </summary>
        AskMeFirst = 2, Ask = AskMeFirst, None = AskMeFirst,
        NeverUpdate = 3, Never = NeverUpdate
    }

    public enum BandwidthLimitMethod
    {
        None,
        PercentEstimate
    }

    public enum UpdateIntervalMethod {
        Default,
        Time,
        Daily,
        Weekly,
        Manual
    }


    public enum UserRights
    {
        NONE,
        PARTIAL,
        FULL
    }

}
