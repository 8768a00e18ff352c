namespace WelmelioNotifier
{
    /// <summary>
    /// What a click on the most recent balloon opens.
    /// </summary>
    public enum BalloonTipState
    {
        None,
        ShowGUI,
        ShowWelmelioGUI,
        ShowMyPages,
        ShowReport,
        ShowUpdate
    }
}
