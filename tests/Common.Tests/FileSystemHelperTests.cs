/*
 * Exercises FileSystemHelper's file operations on a nested temporary folder, and its extension
 * parsing. One test takes a single file through create, list, copy, move, delete and read,
 * checking which exception each refused step throws. The other shows that the extension comes only
 * from the last part of a path.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Welmelio.Common.IO;
using Xunit;

namespace Common.Tests
{
    public class FileSystemHelperTests
    {
        [Fact]
        public void FileIsWrittenListedReadCopiedMovedAndDeleted()
        {
            // Two levels, a and b, below a fresh folder, so CreateDirectory has to make the
            // parents too.
            string dir = Path.Combine(Path.GetTempPath(), "fsh" + Guid.NewGuid().ToString("N"), "a", "b");
            Assert.True(FileSystemHelper.CreateDirectory(dir));
            byte[] data = Encoding.UTF8.GetBytes("hej världen");
            using (FileStream fs = FileSystemHelper.Open(dir + "/f.txt", FileMode.CreateNew, FileAccess.Write))
                fs.Write(data, 0, data.Length);

            FileSystemEntry entry = FileSystemHelper.GetFiles(dir, false, false).Single();
            Assert.Equal(dir + "/f.txt", entry.FullName);
            Assert.Equal(data.Length, entry.Size);
            Assert.Equal("b", FileSystemHelper.GetDirectories(Path.GetDirectoryName(dir), false, false).Single().Name);

            FileSystemHelper.Copy(dir + "/f.txt", dir + "/g.txt", false);
            // Copying onto an existing file without overwrite throws ArgumentException.
            Assert.Throws<ArgumentException>(() => FileSystemHelper.Copy(dir + "/f.txt", dir + "/g.txt", false));
            FileSystemHelper.Move(dir + "/g.txt", dir + "/h.txt", false);
            // Moving onto an existing file without overwrite throws COMException.
            Assert.Throws<COMException>(() => FileSystemHelper.Move(dir + "/f.txt", dir + "/h.txt", false));
            FileSystemHelper.Delete(dir + "/f.txt");
            Assert.Throws<FileNotFoundException>(() => FileSystemHelper.Open(dir + "/f.txt", FileMode.Open, FileAccess.Read));

            using (FileStream fs = FileSystemHelper.Open(dir + "/h.txt", FileMode.Open, FileAccess.Read))
            {
                byte[] back = new byte[100];
                // Reads up to 100 bytes and compares only as many as were read.
                Assert.Equal(data, back.Take(fs.Read(back, 0, back.Length)).ToArray());
            }
            Assert.Equal(new[] { "h.txt" }, FileSystemHelper.GetEntries(dir, false, false).Select(e => e.Name));
            // Two levels up is the fsh folder itself, so everything the test made is removed.
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(dir)), true);
        }

        [Fact]
        public void ExtensionIsTakenFromTheFileNameOnly()
        {
            Assert.Equal(".txt", FileSystemHelper.GetExtension(@"C:\data.v2\a.txt"));
            Assert.Equal("", FileSystemHelper.GetExtension(@"C:\data.v2\README"));
            Assert.Equal("", FileSystemHelper.GetExtension("/tmp/data.v2/README"));
        }
    }
}
