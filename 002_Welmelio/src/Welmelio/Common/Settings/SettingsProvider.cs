namespace Welmelio.Common.Settings
{
    public enum AutoUpdaterMethod
    {
        AutoUpdate = 1,
        AskMeFirst = 2,
        NeverUpdate = 3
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
