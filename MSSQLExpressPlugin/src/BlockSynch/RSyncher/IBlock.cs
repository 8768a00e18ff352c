namespace MSSQLExpressPlugin.BlockSynch.RSyncher
{
    /// <summary>
    /// A block known to the block store; BlockSyncher only passes it between the RSyncherCallback
    /// calls, and the store casts it back to its own block class.
    /// </summary>
    interface IBlock
    {
    }
}
