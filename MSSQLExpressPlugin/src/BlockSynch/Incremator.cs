using System;
using System.IO;
using System.Xml;

namespace MSSQLExpressPlugin.BlockSynch
{
    /// <summary>
    /// Every member that uses the delegator needs newBackup or newRestore to have run first,
    /// because the delegator is only created there.
    /// </summary>
    class Incremator 
    {
        
        private BlockSynch.RSyncher.BlockSyncher bs;
        private XmlIncrementalDelegator del;
        private string _filebase;

        // SERVER ONLY - use this method for regular file restore
        public void restoreBlocks(XmlNode node, string filename, Welmelio.Common.Communication.ProgressCallback pcb)
        {
            // CreateNew makes the restore throw, not overwrite, if the target file exists.
            Stream fs = new BufferedStream(new FileStream(filename, FileMode.CreateNew, FileAccess.Write));

            restoreBlocks(node, fs, pcb);

            fs.Close();
        }

        // SERVER ONLY - use this method for backup comparison restore
        public void restoreBlocks(XmlNode node, Stream fs, Welmelio.Common.Communication.ProgressCallback pcb)
        {

            bs.restoreBlocks(del.getCallback(), node.ChildNodes, fs, pcb);
        }


        // CLIENT ONLY - use only when incrementally saving changed blocks
        public void addFile(string filename)
        {
            Stream fs = new BufferedStream(new FileStream(filename, FileMode.Open, FileAccess.Read));

            addFile(fs);

            fs.Close();
        }

        // CLIENT ONLY - use only when incrementally saving changed blocks
        public void addFile(Stream fs)
        {
            BlockSynch.RSyncher.Statistics s;
            bs.go(del.getCallback(), fs, out s);
        }

        public string binfile
        {
            get
            {
                return _filebase + ".bin";
            }
        }

        public string manifestfile
        {
            get
            {
                return _filebase + ".xml";
            }
        }

        public Incremator()
        {
            reset();
        }

        private void reset() 
        {
            bs = new BlockSynch.RSyncher.BlockSyncher();
        }

        public String getId()
        {
            return del.getId();
        }

        // Create a new empty backup for directory.  Return the data file
        // we will dump our blocks to.

        public String newBackup(String tmpdir)
        {

            // this sets a new id for the delegator
            del = new XmlIncrementalDelegator(null);

            // Without the trailing backslash the id would be joined onto the folder name, so
            // "C:\tmp" would give "C:\tmp<id>" and not a file inside "C:\tmp".
            if (!tmpdir.EndsWith("\\"))
            {
                tmpdir += "\\";
            }
            // The data file and the manifest both take their paths from this base, for example
            // "C:\tmp\<id>.bin" and "C:\tmp\<id>.xml".
            _filebase = tmpdir + del.getId();
            // CreateNew throws if a file with this id already exists in the folder.
            FileStream fs = new FileStream(binfile, FileMode.CreateNew, FileAccess.Write);
            del.setDataFileStream(fs);
            

            // return the filename so the directory backup can send it back to the server
            return (binfile);
        }

        public void newRestore(string tmpdir)
        {

            // this sets a new id for the delegator
            del = new XmlIncrementalDelegator(null);

            if (!tmpdir.EndsWith("\\"))
            {
                tmpdir += "\\";
            }
            _filebase = tmpdir + del.getId();

        }


        public void loadBlockManifest(String id, string manifestfile, string binaryfile) {
            del.loadBlockManifest(id, manifestfile, binaryfile);
        }



        public XmlElement extractAndClearFileManifest(XmlElement n)
        {


            // client only
            del.setFileManifest(n);

            // client
            del.clearFileManifest();
            return (n);
        }


        public void saveManifest() 
        {
            // The manifest is saved before the data stream is detached from the delegator.
            del.getBlockManifest().Save(manifestfile);
            del.setDataFileStream(null);
        }


        private static XmlElement addChild(XmlNode xinfo, String tag, String innertext)
        {

            XmlDocument xmlDoc = null;
            // An XmlDocument has no OwnerDocument, so it builds its own child elements.
            if (xinfo is XmlDocument)
            {
                xmlDoc = (XmlDocument)xinfo;
            }
            else
            {
                xmlDoc = xinfo.OwnerDocument;
            }

            XmlElement xel = xmlDoc.CreateElement(tag);
            xinfo.AppendChild(xel);
            if (innertext != null)
            {
                xel.InnerText = innertext;
            }
            return xel;
        }

        internal void Abort()
        {
            del.Abort();
        }

        internal void Close()
        {
            del.Close();
        }
    }
}
