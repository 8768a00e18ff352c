/*
 * Callback contract the block syncher uses to test checksums, find, create and record blocks while
 * scanning, and to write blocks back during restore.
 */
namespace MSSQLExpressPlugin.BlockSynch.RSyncher
{
    interface RSyncherCallback
    {
        void restoreBlock( System.IO.Stream fs, System.Xml.XmlNode e );
        bool checkSmallSum(long shortsum);
        IBlock findBlock(long shortsum, string longsum);
        void addBlock(IBlock blocktoadd);
        IBlock createBlock(byte[] buf, int bufsize, long smallsum, string longsum);
    }
}
