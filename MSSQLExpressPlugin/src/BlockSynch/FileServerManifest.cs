using System;
using System.Collections.Generic;
using MSSQLExpressPlugin.BlockSynch.RSyncher;
using System.Collections;

using System.Xml;
using System.IO;

using Welmelio.Common.LogSystem;

namespace MSSQLExpressPlugin.BlockSynch
{
    class BlockManifest
    {
        private class Block : IBlock
        {
            private long smallsum;
            private string largesum;
            private long offset;
            private int length;

            public Block(long smallsum, string largesum, long offset, int length)
            {
                this.smallsum = smallsum;
                this.largesum = largesum;
                this.offset = offset;
                this.length = length;
            }
        }

        private string name;                        // Name of the document for the directory to synch.
        private FileStream data;

        private List<Block> blocks = new List<Block>();

        // The data of the server files.
        private List<long> serverfilesSS = new List<long>();
        private List<string> serverfilesLS = new List<string>();
        private Dictionary<string,Block> serverfilesCS = new Dictionary<string,Block>();

        public BlockManifest(string blockdata)
        {
            name = Guid.NewGuid().ToString("B");
            Log.Instance.WriteLine(LogLevel.Information, "mymanifestid - B -  " + this.name);
            data = new FileStream(blockdata, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        internal void addBlock(byte[] buf, int bufsize, long smallsum, string longsum)
        {
            // The combined key "smallsum.longsum" identifies a block; adding the same pair twice
            // makes Dictionary.Add throw.
            string combo = smallsum + "." + longsum;
            // data is a FileStream
            long offset = data.Position;
            data.Write(buf, 0, bufsize);

            // Add the blocks.
            this.serverfilesSS.Add(smallsum);
            this.serverfilesLS.Add(longsum);
            this.serverfilesCS.Add(combo, new Block(smallsum, longsum, offset, bufsize) );
        }

        public bool haveChecksum(long? shortsum, string longsum)
        {
            if (shortsum != null && !this.serverfilesSS.Contains(shortsum.Value))
            {
                return false;
            }
            if (longsum != null && !this.serverfilesLS.Contains(longsum))
            {
                return false;
            }

            // Both are needed.
            if ((shortsum != null && longsum != null) && !this.serverfilesCS.ContainsKey(shortsum + "." + longsum))
            {
                return false;
            }

            // Both were null?
            if (shortsum == null && longsum == null)
            {
                return false;
            }

            return true;
        }
    }

    class XmlIncrementalDelegator
    {

        InternalDelegator delegator;
        Hashtable serverfilesSS = new Hashtable();
        Hashtable serverfilesCS = new Hashtable();
        List<XmlBlock> blocks = new List<XmlBlock>();
        List<XmlBlock> newblocks = new List<XmlBlock>();
        Dictionary<string, FileStream> owners = new Dictionary<string, FileStream>();

        BufferedStream mydata;
        string mymanifestid;
        bool abort;


        public string getId()
        {
            return mymanifestid;
        }
        public XmlIncrementalDelegator(FileStream datafile)
        {
            mymanifestid = Guid.NewGuid().ToString("D");
            Log.Instance.WriteLine(LogLevel.Information, "mymanifestid - D -  " + this.mymanifestid);
            setDataFileStream(datafile);
            delegator = new InternalDelegator(this);
        }


        public RSyncherCallback getCallback()
        {
            return delegator;
        }


        private class InternalDelegator : RSyncherCallback
        {
            XmlIncrementalDelegator parent;
            public InternalDelegator(XmlIncrementalDelegator parent)
            {
                this.parent = parent;
            }

            public bool checkSmallSum(long shortsum)
            {
                return parent.checkSmallSum(shortsum);
            }

            public IBlock findBlock(long shortsum, string longsum)
            {
                return parent.findBlock(shortsum, longsum);
            }

            public void addBlock(IBlock blocktoadd)
            {
                parent.addBlock(blocktoadd);
            }

            public IBlock createBlock(byte[] buf, int bufsize, long smallsum, string longsum)
            {
                return parent.createBlock(buf, bufsize, smallsum, longsum);
            }

            public void restoreBlock(Stream fs, XmlElement e)
            {
                parent.restoreBlock(fs, e);
            }

            public void restoreBlock(Stream fs, XmlNode e)
            {
                parent.restoreBlock(fs, e);
            }
        }

        /// <summary>
        /// Only a quick prefilter: a hit here means a matching small sum may exist, not that the
        /// block exists.
        /// </summary>
        private bool checkSmallSum(long shortsum)
        {
            return this.serverfilesSS.Contains(shortsum);
        }

        private IBlock findBlock(long shortsum, string longsum)
        {
            if (!this.serverfilesSS.Contains(shortsum))
            {
                return null;
            }
            // Returns null when the pair is unknown, since a Hashtable indexer yields null for a
            // missing key.
            return (XmlBlock)this.serverfilesCS[shortsum + "." + longsum];
        }
        private void addBlock(IBlock blocktoadd)
        {
            this.blocks.Add((XmlBlock)blocktoadd);
        }

        /// <summary>
        /// Create a block to send to the server. The Xmlized block will be added to the 
        /// other blocks recieved from the client if we contact the server.
        /// </summary>
        /// <param name="buf">The buffer to transfer.</param>
        /// <param name="bufsize">The size of valid data in the buffer.</param>
        /// <param name="smallsum">The small checksum or short checksum of the buffer.</param>
        /// <param name="longsum">The longe checksum of the buffer.</param>
        /// <returns>A block representing a block safed in the repository.</returns>
        private IBlock createBlock(byte[] buf, int bufsize, long smallsum, string longsum)
        {
            // Add the smallsum to the hashtable
            if (!this.serverfilesSS.ContainsKey(smallsum))
            {
                this.serverfilesSS.Add(smallsum, smallsum);
            }

            Console.Write(".");
            
            // Save the block in the Client repository local to this transfer.
            // The block are added later to the Client repository on the server.
            long offset = mydata.Position;
            mydata.Write(buf, 0, bufsize);

            XmlBlock xb = new XmlBlock(smallsum, longsum, offset, bufsize, this.mymanifestid);
            // newblocks holds only blocks created in this run and feeds the block manifest; blocks
            // holds every block of the file in order.
            this.serverfilesCS.Add(smallsum + "." + longsum, xb);
            this.newblocks.Add(xb);

            return xb;
        }

        /// <summary>
        /// This will add the callback to its thingie.
        /// </summary>
        /// <param name="doc">the Document containg the blocks to parse into this delegators blockmanifest.</param>
        public void addBlockManifest(XmlDocument doc)
        {
            foreach (XmlNode e in doc["blockmanifest"].SelectNodes("child::block"))
            {
                if (abort)
                {
                    break;
                }
                XmlBlock block = new XmlBlock(e);
                if (!this.serverfilesSS.ContainsKey(block.smallsum))
                {
                    this.serverfilesSS.Add(block.smallsum, block.smallsum);
                }

                // Add throws on a duplicate "smallsum.longsum" key, which ends the load for this
                // manifest.
                this.serverfilesCS.Add(block.smallsum + "." + block.longsum, block);
                Console.Write("p");
            }
            Console.WriteLine("");
        }

        /// <summary>
        /// Dumps the block manifest into a document.
        /// </summary>
        /// <returns></returns>
        public XmlDocument getBlockManifest()
        {
            XmlDocument doc = new XmlDocument();
            doc.InsertBefore( doc.CreateXmlDeclaration("1.0", "utf-8", null), doc.DocumentElement);
            XmlElement manifest = addChild(doc, "blockmanifest", null);
            manifest.SetAttribute("name", this.mymanifestid);

            setBlockManifest(manifest);
            // Complete the manifest.
            return doc;
        }

        /// <summary>
        /// This will add the newly created blocks to the given block manifest.
        /// </summary>
        /// <param name="manifest">The node to add the new blocks to.</param>
        public void setBlockManifest(XmlNode manifest)
        {
            foreach (XmlBlock b in this.newblocks)
            {
                if (abort)
                {
                    return;
                }
                XmlElement el = addChild(manifest, "block", null);
                b.toXml(el);
            }
        }

        public XmlDocument getFileManifest()
        {
            XmlDocument doc = new XmlDocument();
            doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "utf-8", null), doc.DocumentElement);

            this.setFileManifest(addChild(doc, "filemanifest", null));

            return doc;
        }

        public void setFileManifest(XmlNode manifest)
        {
            foreach (XmlBlock b in this.blocks)
            {
                if (abort)
                {
                    return;
                }
                XmlElement el = addChild(manifest, "block", null);
                b.toFileXml(el);
            }
        }
        public void clearFileManifest()
        {
            this.blocks.Clear();
        }

        private static XmlElement addChild(XmlNode xinfo, string tag, string innertext)
        {
            XmlElement e;
            XmlDocument doc = null;
            if (xinfo is XmlDocument)
            {
                doc = (XmlDocument)xinfo;
            }
            else
            {
                doc = xinfo.OwnerDocument;
            }
            e = doc.CreateElement(tag);
            xinfo.AppendChild(e);
            if (innertext != null)
            {
                e.InnerText = innertext;
            }
            return e;
        }

        /// <summary>
        /// This will load blocks from the files into memory.
        /// </summary>
        /// <param name="manifestfile">The name of the manifest file.</param>
        /// <param name="binaryfile">The name of the binary data file.</param>
        public void loadBlockManifest(string id, string manifestfile, string binaryfile)
        {
            // If we already have the id, skip this.
            if (id != null && this.owners.ContainsKey(id))
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(manifestfile);

            // With no id and no data file the manifest file is read as a root holding several
            // block manifests.
            if (id == null && binaryfile == null)
            {
                XmlNodeList nlist = doc.SelectNodes("root/blockmanifest");
                // Load all the different block manifests we can.
                foreach (XmlNode manifestNode in nlist)
                {
                    id = manifestNode.Attributes["name"].Value;
                    if (this.owners.ContainsKey(id))
                    {
                        // A known id is skipped; later manifests in the same file still load.
                        continue;
                    }

                    // For some reason, the delegator is just used for parsing during a
                    // journal. When we find it is, we set the filestream to null.
                    if (binaryfile == null)
                    {
                        // A null stream means blocks are only indexed; restoreBlock would fail on
                        // a block owned by this id.
                        this.owners.Add(id, null);
                    }
                    else
                    {
                        this.owners.Add(id, new FileStream(binaryfile, FileMode.Open, FileAccess.Read));
                    }

                    foreach (XmlNode e in manifestNode.SelectNodes("child::block"))
                    {
                        if (abort)
                        {
                            break;
                        }
                        XmlBlock block = new XmlBlock(e);
                        // A block whose key is already present is logged and skipped, and the rest
                        // keep loading.
                        try
                        {
                            if (!this.serverfilesSS.ContainsKey(block.smallsum))
                            {
                                this.serverfilesSS.Add(block.smallsum, block.smallsum);
                            }
                            this.serverfilesCS.Add(block.smallsum + "." + block.longsum, block);
                            Console.Write("o");
                        }
                        catch (Exception exc)
                        {
                            System.Diagnostics.Debug.WriteLine("Fel " + exc);
                        }
                    }
                }
            }
            else
            {
                if (id == null)
                {
                    id = doc["blockmanifest"].Attributes["name"].Value;
                }

                if (this.owners.ContainsKey(id))
                {
                    return;
                }

                // For some reason, the delegator is just used for parsing during a
                // journal. When we find it is, we set the filestream to null.
                if (binaryfile == null)
                {
                    this.owners.Add(id, null);
                }
                else
                {
                    this.owners.Add(id, new FileStream(binaryfile, FileMode.Open, FileAccess.Read));
                }

                foreach (XmlNode e in doc["blockmanifest"].SelectNodes("child::block"))
                {
                    if (abort)
                    {
                        break;
                    }

                    XmlBlock block = new XmlBlock(e);
                    try
                    {
                        if (!this.serverfilesSS.ContainsKey(block.smallsum))
                        {
                            this.serverfilesSS.Add(block.smallsum, block.smallsum);
                        }
                        this.serverfilesCS.Add(block.smallsum + "." + block.longsum, block);
                        Console.Write("o");
                    }
                    catch (Exception exc)
                    {
                        System.Diagnostics.Debug.WriteLine("Fel " + exc);
                    }
                }
            }
            Console.WriteLine();
        }

        internal void restoreBlock(Stream fs, XmlNode e)
        {
            XmlAttributeCollection atts = e.Attributes;
            long smallsum = long.Parse(atts["smallsum"].Value);
            string longsum = atts["longsum"].Value;
            string ownerID = atts["owner"].Value;

            if (!this.owners.ContainsKey(ownerID))
            {
                // This should never happen.
                throw new Exception("Block från manifest " + ownerID + " hittades inte.");
            }
            
            // Find the block.
            XmlBlock block = (XmlBlock)this.serverfilesCS[smallsum + "." + longsum];
            // The index keeps the first loaded block with these sums, so its offset is read from
            // the data file of that block's own manifest, which holds the same bytes.
            FileStream binaryfile = this.owners[block.owner];
           
            // Read it from the disk.
            byte[] buffer = new byte[block.size];
            binaryfile.Seek(block.offset, SeekOrigin.Begin);
            binaryfile.Read(buffer, 0, block.size);
            fs.Write(buffer, 0, block.size);
        }

        internal void setDataFileStream(FileStream fileStream)
        {
            if ( this.mydata != null )
            {
                this.mydata.Flush();
                this.mydata.Close();
            }

            // Passing null only closes the current data stream; createBlock then cannot run until
            // a new one is set.
            if (fileStream != null)
            {
                this.mydata = new BufferedStream(fileStream);
            }
            else
            {
                this.mydata = null;
            }
        }

        public void Close()
        {
            // Close the datafile for the upload.
            this.setDataFileStream(null);

            // Close all the binary data files.
            foreach (Stream s in this.owners.Values)
            {
                try
                {
                    s.Close();
                }
                catch ( Exception e )
                {
                    System.Diagnostics.Debug.WriteLine("Unable to close, probably not open: " + e);
                }
            }
            this.owners.Clear();
        }

        private class XmlBlock : IBlock
        {
            public long smallsum;
            public string longsum;
            public long offset;
            public int size;
            public string owner;

            public XmlBlock(long smallsum, string longsum, long offset, int size, string owner)
            {
                try
                {
                    this.smallsum = smallsum;
                    this.longsum = longsum;
                    this.offset = offset;
                    this.size = size;
                    this.owner = owner;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            public XmlBlock(XmlNode n)
            {
                try
                {
                    XmlAttributeCollection atts = n.Attributes;
                    this.smallsum = long.Parse(atts["smallsum"].Value);
                    this.longsum = atts["longsum"].Value;
                    this.offset = long.Parse(atts["offset"].Value);
                    this.size = int.Parse(atts["size"].Value);

                    // SELECT nodes gives a "un-owned" element list - the owner of the revert document.
                    if (n.OwnerDocument.Attributes == null)
                    {
                        this.owner = n.ParentNode.Attributes["name"].Value;
                    }
                    else
                    {
                        this.owner = n.OwnerDocument["blockmanifest"].GetAttribute("name");
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }

            }
           
            internal void toXml(XmlElement e)
            {
                e.SetAttribute("smallsum", this.smallsum.ToString());
                e.SetAttribute("longsum", this.longsum);
                e.SetAttribute("offset", this.offset.ToString());
                e.SetAttribute("size", this.size.ToString());
            }

            /// <summary>
            /// File manifest entries keep only the owner and the checksums; offset and size are
            /// found again from the loaded block manifests.
            /// </summary>
            internal void toFileXml(XmlElement e)
            {
                e.SetAttribute("owner", this.owner);
                e.SetAttribute("smallsum", this.smallsum.ToString());
                e.SetAttribute("longsum", this.longsum);
            }
        }

        // This method is used to order the client to abort.
        internal void Abort()
        {
            abort = true;
        }
    }

    /// <summary>
    /// Contains all the blocks in a file. This is what a client uses to synch a 
    /// file with a server.
    /// This file just handles the file list the server submits aswell as calling
    /// a BlockSyncher(client) to recreate the block-synched file.
    /// </summary>
    class FileManifest
    {
        XmlNodeList fileList
        {
            get;
            set;
        }

        public FileManifest(string filePath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);

            fileList = doc["files"].SelectNodes("child::file");
        }

        public XmlNodeList getFileBlock()
        {
            // Only the first file element is used.
            return fileList.Item(0).SelectNodes("child::block");
        }
    }

    class BlockList
    {
        Dictionary<String, XmlNodeList> BlockDictionary { get; }

        public BlockList()
        {
            BlockDictionary = new Dictionary<string, XmlNodeList>();
        }

        public void AddBlock(string name, string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(path, name + ".xml"));
            BlockDictionary.Add(name, doc["blockmanifest"].SelectNodes("child::block"));
        }

        public bool Exist(string name)
        {
            return BlockDictionary.ContainsKey(name);
        }

        public XmlNode GetBlockFromList(string blockName, string smallsum, string longsum)
        {
            XmlNodeList nodeList = null;
            BlockDictionary.TryGetValue(blockName, out nodeList);
            // Throws when blockName was never added, since nodeList stays null.
            foreach (XmlNode node in nodeList)
            {
                if (node.Attributes["smallsum"].Value == smallsum && node.Attributes["longsum"].Value == longsum)
                {
                    return node;
                }
            }
            return null;
        }
    }

}
