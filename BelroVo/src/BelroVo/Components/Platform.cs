namespace BelroVo.Components
{
    /// <summary>
    /// The operating system a file of an update is built for (the type of its parent element).
    /// </summary>
    public enum Platform
    {
        Windows,
        Linux
    }

    /// <summary>
    /// The processor architecture a file of an update is built for; Any runs on both.
    /// </summary>
    public enum Architecture
    {
        Any,
        x86,
        x64
    }
}
