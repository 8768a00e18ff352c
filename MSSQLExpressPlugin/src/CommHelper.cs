/*
 * Wraps the Communicator file store so callers work with plain names and plain data. Names are
 * encoded with StringCryptoHelper before they are sent and decoded in GetFileList when listings
 * come back. File contents are encrypted with SettingsManager.Crypto before upload and decrypted
 * after download. Lookups list a directory and match a child by its name attribute, and
 * GetOrCreateDirectory pairs a lookup with CreateDirectory, listing again until the directory
 * appears. Uploads encrypt into memory, register the file with its length and MD5 hex string, and
 * then send it in fixed-size chunks with retries.
 */
using System;
using Welmelio.Common.Communication;
using System.Xml;
using Welmelio.Common.Security;
using Welmelio.Common.LogSystem;
using System.IO;
using Welmelio.Common.Settings;

namespace MSSQLExpressPlugin
{
    class CommHelper
    {
        /// <summary>
        /// Matches the encoded form of name against the raw, undecoded listing. With no match it
        /// returns false and sets id to 0. Otherwise it parses fileListId from the first matching
        /// directory.
        /// </summary>
        public static bool getDirectoryId(out ulong id, ulong? parent, string name)
        {
            XmlDocument list = Communicator.GetFileList(DateTime.UtcNow, parent);
            XmlNodeList nodel = list["filelist"]?.SelectNodes("child::directory[@name='" + StringCryptoHelper.EncodeString(name) + "']");
            id = nodel != null && nodel.Count > 0 ? ulong.Parse(nodel[0].Attributes?["fileListId"].Value) : 0;
            return (nodel != null && nodel.Count > 0);
        }

        /// <summary>
        /// Works like getDirectoryId but matches file children, and it lists at a time 100 years
        /// ahead of the local clock.
        /// </summary>
        public static bool getFileId(out ulong id, ulong? parent, string name)
        {
            XmlDocument list = Communicator.GetFileList(DateTime.Now.AddYears(100), parent);
            XmlNodeList nodel = list["filelist"]?.SelectNodes("child::file[@name='" + StringCryptoHelper.EncodeString(name) + "']");
            if (nodel != null && nodel.Count > 0)
            {
                id = ulong.Parse(nodel[0].Attributes?["fileListId"].Value);
            }
            else
            {
                id = 0;
            }
            return (nodel != null && nodel.Count > 0);
        }

        public static void GetAndDecryptFile(string localName, ulong fileID, bool overwrite, ProgressCallback progressCallback)
        {
            // An existing target is deleted only when overwrite is set. Otherwise
            // ArgumentException is thrown before anything is downloaded.
            if (File.Exists(localName))
            {
                if (overwrite)
                {
                    File.Delete(localName);
                }
                else
                {
                    throw new ArgumentException("File already exists!");
                }
            }

            // The encrypted download goes to this fixed-name file under the plugin data path, is
            // decrypted into localName, and is then deleted.
            string tempFile = SettingsManager.PluginDataPath + "exchangerestoretemp_raw";

            Communicator.GetFile(tempFile, fileID, true, progressCallback);
            FileCryptoHelper.DecryptFile(SettingsManager.Crypto, tempFile, localName);
            File.Delete(tempFile);
        }

        /// <summary>
        /// Replaces the name attribute of every directory and file child with its decoded form, in
        /// place. Callers such as GetOrCreateDirectory and the remote tree can then match and show
        /// plain names.
        /// </summary>
        public static XmlDocument GetFileList(DateTime date, ulong? rootID)
        {

            XmlDocument xml = Communicator.GetFileList(date, rootID);
            XmlNodeList nodel = xml["filelist"]?.SelectNodes("child::directory");
            if (nodel != null)
            {
                foreach (XmlNode node in nodel)
                {
                    if (node.Attributes != null)
                    {
                        node.Attributes["name"].Value = StringCryptoHelper.DecodeString(node.Attributes["name"].Value);
                    }
                }
            }
            nodel = xml["filelist"]?.SelectNodes("child::file");
            if (nodel != null)
            {
                foreach (XmlNode node in nodel)
                {
                    if (node.Attributes != null)
                    {
                        node.Attributes["name"].Value = StringCryptoHelper.DecodeString(node.Attributes["name"].Value);
                    }
                }
            }
            return xml;
        }
        public static void GetFile(string localName, ulong fileID, bool overwrite, ProgressCallback progressCallback)
        {
            CommHelper.GetAndDecryptFile(localName, fileID, overwrite, progressCallback);
        }
        public static ulong GetOrCreateDirectory(string name, ulong? parent)
        {
            ulong? dirid = null;
            // x-- > 0 runs the body four times. Example: pass one finds nothing and creates the
            // directory, pass two lists again and finds it, and the last two passes are skipped
            // because dirid is set. A CommunicationException only costs that one pass.
            for (int x = 4; x-- > 0;)
            {
                if (!dirid.HasValue)
                {
                    try
                    {
                        XmlDocument list = GetFileList(DateTime.Now, parent);
                        // name is compared unencoded because GetFileList has already decoded the
                        // listing.
                        XmlNode n = list["filelist"]?.SelectSingleNode("child::directory[@name='" + name + "']");
                        if (n != null)
                        {
                            //directory exist!
                            if (n.Attributes != null)
                            {
                                dirid = ulong.Parse(n.Attributes["fileListId"].Value);
                            }
                        }
                        else
                        {
                            //create it!
                            CreateDirectory(name, parent);
                        }
                    }
                    catch (CommunicationException)
                    {
                    }
                }
            }

            // If four passes never see the directory, the method throws instead of returning.
            if (!dirid.HasValue)
                throw new Exception("Kunde inte skapa katalog");

            return dirid.Value;
        }
        public static ulong CreateDirectory(string name, ulong? parent)
        {
            // Returns the new id from Communicator. GetOrCreateDirectory ignores it and reads the
            // id from a fresh listing.
            return Communicator.CreateDirectory(StringCryptoHelper.EncodeString(name), parent);
        }

        public static void putDataAsFile(ulong parent, string filename, byte[] buf, long length)
        {
            // Wraps only the first length bytes, read-only. For example, a 4096-byte buffer with
            // length 1000 uploads 1000 bytes.
            MemoryStream stream = new MemoryStream(buf, 0, (int)length, false);
            putDataAsFile(parent, filename, stream);
        }

        public static void putDataAsFile(ulong parent, string filename, Stream clear)
        {
            MemoryStream stream = new MemoryStream();
            bool encFinished = false;
            try
            {
                byte[] md5sum = CryptoHelperBase.EncryptData(SettingsManager.Crypto, clear, stream, false);
                encFinished = true;
                // GetBuffer can be longer than the data written, so stream.Length bounds the
                // upload.
                putDataAsEncrypted(parent, filename, md5sum, stream.GetBuffer(), stream.Length);
            }
            catch (CommunicationException e)
            {
                // Error 7003 is logged at INFO and the method returns normally, so the upload
                // counts as done. Any other CommunicationException is rethrown here and skips the
                // ENCFAIL/ENCOK logging below.
                if (e.ErrorCode == 7003)
                {
                    Log.Instance.WriteLine(LogLevel.INFO, "Blocket verkar redan finnas: " + filename);
                    return;
                }
                throw;
            }
            catch (Exception e)
            {
                // encFinished shows whether the failure came during encryption or later, during
                // registration or upload.
                if (!encFinished)
                {
                    Log.Instance.WriteLine(LogLevel.INFO, "ENCFAIL: " + filename + ", " + e);
                }
                else
                {
                    Log.Instance.WriteLine(LogLevel.INFO, "ENCOK: " + filename + ", " + e);
                }
                throw;
            }
        }

        private static void putDataAsEncrypted(ulong parent, string filename, byte[] md5sum, byte[] buf, long length)
        {
            MemoryStream stream = new MemoryStream(buf, false);
            String md5 = "";
            foreach (byte bt in md5sum)
            {
                // Each checksum byte becomes two lowercase hex digits, so 0x0a becomes "0a".
                md5 += String.Format("{0:x2}", bt);
            }
            // Registers the file with its encoded name, the encrypted length in both size
            // arguments, and the hex checksum. The returned id addresses every chunk upload.
            ulong fileId = Communicator.CreateFile(StringCryptoHelper.EncodeString(filename), parent, length, length, md5);
            long offset = 0;
            while (offset < length)
            {
                // Chunks are 307200 bytes. Example: length 700000 gives chunks at offsets 0,
                // 307200 and 614400, and the last one is shortened to 85600 bytes.
                long chunkSize = 307200;
                if (offset + chunkSize > length)
                {
                    chunkSize = length - offset;
                }
                byte[] chunk = new byte[chunkSize];
                Array.Copy(buf, offset, chunk, 0, chunkSize);
                // Each chunk is tried up to six times (limit 5 down to 0). After the last failure
                // the rest of the file is abandoned: it is logged and the error is raised.
                for (int limit = 5; limit >= 0; limit--)
                {
                    try
                    {
                        // The end offset is inclusive, so a chunk covers offset through offset +
                        // chunkSize - 1.
                        Communicator.UploadFileChunk(fileId, offset, offset + chunkSize - 1, chunk, (int)chunkSize);
                    }
                    catch (Exception)
                    {
                        if (limit > 0)
                        {
                            continue;
                        }
                        else
                        {
                            Log.Instance.WriteLine(LogLevel.ERROR, "Kunde inte spara block för: " + filename);
                            throw;
                        }
                    }
                    // Reached only after a successful upload, and it leaves the retry loop.
                    break;
                }
                offset += chunkSize;
            }
        }
    }
}
