namespace WelmelioNotifier
{
    /// <summary>
    /// Custom commands sent to the updater service (BelroVo), which handles the same values.
    /// Windows passes only 128-255 on to a service.
    /// </summary>
    public enum CustomCommands
    {
        CheckForUpdates = 190
    }
}
