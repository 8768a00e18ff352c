/*
 * Static path utilities plus wrappers over NtFileSystem for lookup, enumeration, open, copy, move,
 * delete and directory creation. The lookup and enumeration methods wrap native entries in
 * FileSystemEntry and drop anything with the Encrypted attribute; most also drop reparse points
 * unless includeVirtual is set. The recursive enumerators walk depth-first by calling themselves
 * on each qualifying child directory's FullName. The string helpers work on backslash and slash
 * separators, UNC prefixes and drive letters without touching the disk, except GetTruePath, which
 * resolves links one component at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Welmelio.Native.IO;

namespace Welmelio.Common.IO
{
    public class FileSystemHelper
    {
        private static char[] InvalidPathChars = Path.GetInvalidPathChars();
        /// <summary>
        /// Also includes the volume separator, so GetFileName and GetExtension treat the colon in
        /// "C:file" like a separator.
        /// </summary>
        private static char[] PathSeparatorChars = new char[]
		{
			System.IO.Path.DirectorySeparatorChar,
			Path.AltDirectorySeparatorChar,
			Path.VolumeSeparatorChar
		};

        private static bool IsDirectorySeparator(char c)
        {
            return c == '\\' || c == '/';
        }

        /// <summary>
        /// Returns how many leading characters form the root. Traces: "\dir" gives 1; "C:dir" gives
        /// 2; "C:\dir" gives 3; "\\server\share\dir" gives 14, the index of the separator after the
        /// share name, because the loop stops on the second separator after the leading pair.
        /// </summary>
        private static int GetRootLength(string path)
        {
            int i = 0;
            int length = path.Length;
            if (length >= 1 && FileSystemHelper.IsDirectorySeparator(path[0]))
            {
                i = 1;
                if (length >= 2 && FileSystemHelper.IsDirectorySeparator(path[1]))
                {
                    i = 2;
                    // Counts the separator that ends the server name and the one that ends the
                    // share name; the loop stops on the second, leaving i at its index.
                    int remainingSeparators = 2;
                    while (i < length)
                    {
                        if ((path[i] == '\\' || path[i] == '/') && --remainingSeparators <= 0)
                        {
                            break;
                        }
                        i++;
                    }
                }
            }
            else if (length >= 2 && path[1] == ':')
            {
                i = 2;
                if (length >= 3 && FileSystemHelper.IsDirectorySeparator(path[2]))
                {
                    i++;
                }
            }
            return i;
        }

        public static bool Exists(string path)
        {
            return NtFileSystem.Exists(path);
        }

        public static FileAttributes GetAttributes(string path)
        {
            return NtFileSystem.GetFileSystemEntry(path).Attributes;
        }

        public static string GetTruePath(string path)
        {
            // The volume prefix is kept as the starting path, and only the part after it is split
            // into components.
            string volume = FileSystemHelper.GetVolume(path);
            string[] pathParts = path.Substring(volume.Length).Split(PathSeparatorChars);
            // Builds the path one component at a time and checks each prefix, so a link found
            // partway redirects all later components. Example: if "D:\a" is a reparse point whose
            // Target is "E:\x", then "D:\a\b" is resolved as "E:\x\b".
            for (int i = 0; i < pathParts.Length; i++)
            {
                if (i != 0)
                {
                    volume += Path.DirectorySeparatorChar;
                }
                volume += pathParts[i];
                FileSystemEntry entry = FileSystemHelper.GetEntry(volume);
                if (entry == null)
                {
                    // GetEntry returns null both for a missing item and for an encrypted one, so
                    // either case ends the resolution with this exception.
                    throw new IOException("Encrypted path");
                }
                if ((entry.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    // The accumulated path is replaced, not appended to, so the next component is
                    // joined onto the link target.
                    volume = entry.Target;
                }
            }
            return volume;
        }

        public static string GetVolume(string path)
        {
            return NtFileSystem.GetVolume(path);
        }

        public static string GetFilePath(string path)
        {
            return NtFileSystem.GetFilePath(path);
        }

        /// <summary>
        /// Example: "C:\x" gives "C"; "C:" alone is too short and gives null, as does any UNC path.
        /// </summary>
        public static string GetDriveName(string path)
        {
            if (!path.StartsWith(@"\\") && path.Length > 2 && path[1] == ':')
            {
                return path.Substring(0, 1);
            }
            return null;
        }

        /// <summary>
        /// Example: "\\server\share\dir" gives "server"; "\\server" with no further separator gives
        /// "server" as well.
        /// </summary>
        public static string GetDomainName(string path)
        {
            if (path.StartsWith(@"\\"))
            {
                path = path.Substring(2);
                if (path.IndexOf('\\') >= 0)
                {
                    path = path.Substring(0, path.IndexOf('\\'));
                }
                return path;
            }
            return null;
        }

        /// <summary>
        /// Null and empty input come back unchanged; otherwise everything after the last backslash,
        /// slash or colon is returned, e.g. "C:\dir\a.txt" gives "a.txt".
        /// </summary>
        public static string GetFileName(string path)
        {
            if (path == null || path == string.Empty)
            {
                return path;
            }
            if (path.IndexOfAny(InvalidPathChars) != -1)
            {
                throw new ArgumentException("Illegal characters in path", "path");
            }
            int separatorIndex = path.LastIndexOfAny(PathSeparatorChars);
            if (separatorIndex >= 0)
            {
                return path.Substring(separatorIndex + 1);
            }
            return path;
        }

        public static string GetExtension(string path)
        {
            if (path == null)
            {
                return null;
            }
            if (path.IndexOfAny(InvalidPathChars) != -1)
            {
                throw new ArgumentException("Illegal characters in path", "path");
            }
            // For a UNC path the server name is cut off, so a dot in it ("\\srv.x\share\a" becomes
            // "\share\a") is never taken as an extension.
            if (path.StartsWith(@"\\"))
            {
                path = path.Remove(0, 2);
                path = path.Remove(0, path.IndexOf(@"\"));
            }
            // A dot before the last separator belongs to a folder name, not to an extension
            if (path.LastIndexOf(".") > path.LastIndexOfAny(PathSeparatorChars))
            {
                // Example: "file.tar.gz" gives ".gz"; a path with no dot has both indices at -1
                // and gets String.Empty.
                return path.Substring(path.LastIndexOf("."));
            }
            return String.Empty;
        }

        public static string GetDirectoryName(string path)
        {
            if (path != null)
            {
                // The root is never split, so a separator inside "C:\" or "\\server\share" cannot
                // yield a shorter parent.
                int rootLength = FileSystemHelper.GetRootLength(path);
                if (path.Length > rootLength)
                {
                    int separatorIndex = path.LastIndexOfAny(new char[]
					{
						Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar
					});
                    if (separatorIndex != -1)
                    {
                        // Examples: "C:\a\b" gives "C:\a"; "C:\a" finds its only separator inside
                        // the root and gives "C:\"; "C:\" and "a" give null.
                        if (separatorIndex > rootLength)
                        {
                            return path.Substring(0, separatorIndex);
                        }
                        return path.Substring(0, rootLength);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Null means either no such item or an encrypted one; reparse points and directories are
        /// both accepted here.
        /// </summary>
        public static FileSystemEntry GetEntry(string path)
        {
            NtFileSystemEntry native = NtFileSystem.GetFileSystemEntry(path);
            if (native != null && (native.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted)
            {
                return new FileSystemEntry(native);
            }
            return null;
        }

        public static FileSystemEntry GetFile(string path)
        {
            NtFileSystemEntry native = NtFileSystem.GetFileSystemEntry(path);
            // Only plain files qualify: directories, encrypted items and reparse points all give
            // null.
            if (native != null && (native.Attributes & FileAttributes.Directory) != FileAttributes.Directory && (native.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted && (native.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
            {
                return new FileSystemEntry(native);
            }
            return null;
        }

        public static FileSystemEntry GetDirectory(string path)
        {
            NtFileSystemEntry native = NtFileSystem.GetFileSystemEntry(path);
            // The directory counterpart of GetFile, with the same exclusions for encryption and
            // reparse points.
            if (native != null && (native.Attributes & FileAttributes.Directory) == FileAttributes.Directory && (native.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted && (native.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
            {
                return new FileSystemEntry(native);
            }
            return null;
        }

        /// <summary>
        /// The parent entry is added before its children, giving pre-order. With includeVirtual
        /// set, reparse-point directories are both listed and descended into.
        /// </summary>
        public static List<FileSystemEntry> GetEntries(string path, bool recurse, bool includeVirtual)
        {
            List<FileSystemEntry> result = new List<FileSystemEntry>();
            List<NtFileSystemEntry> list = NtFileSystem.GetFileSystemEntries(path);
            foreach (NtFileSystemEntry current in list)
            {
                if ((current.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted && (includeVirtual || (current.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
                {
                    result.Add(new FileSystemEntry(current));
                    if (recurse && (current.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        result.AddRange(FileSystemHelper.GetEntries(current.FullName, recurse, includeVirtual));
                    }
                }
            }
            return result;
        }

        public static List<FileSystemEntry> GetFiles(string path, bool recurse, bool includeVirtual)
        {
            List<FileSystemEntry> result = new List<FileSystemEntry>();
            List<NtFileSystemEntry> list;
            try
            {
                list = NtFileSystem.GetFileSystemEntries(path);
            }
            catch (UnauthorizedAccessException)
            {
                list = new List<NtFileSystemEntry>();
            }
            foreach (NtFileSystemEntry current in list)
            {
                if ((current.Attributes & FileAttributes.Directory) != FileAttributes.Directory && (current.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted && (includeVirtual || (current.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
                {
                    result.Add(new FileSystemEntry(current));
                }
                else if (recurse && (current.Attributes & FileAttributes.Directory) == FileAttributes.Directory && (current.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted && (includeVirtual || (current.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
                {
                    result.AddRange(FileSystemHelper.GetFiles(current.FullName, recurse, includeVirtual));
                }
            }
            return result;
        }

        public static List<FileSystemEntry> GetDirectories(string path, bool recurse, bool includeVirtual)
        {
            List<FileSystemEntry> result = new List<FileSystemEntry>();
            // The extra arguments to GetFileSystemEntries are passed as given here and in
            // GetVirtualDirectories.
            List<NtFileSystemEntry> list = NtFileSystem.GetFileSystemEntries(path, false, true);
            foreach (NtFileSystemEntry current in list)
            {
                if ((current.Attributes & FileAttributes.Directory) == FileAttributes.Directory && (current.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted && (includeVirtual || (current.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
                {
                    result.Add(new FileSystemEntry(current));
                    if (recurse)
                    {
                        result.AddRange(FileSystemHelper.GetDirectories(current.FullName, recurse, includeVirtual));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lists only directories that are reparse points, regardless of any includeVirtual
        /// setting.
        /// </summary>
        public static List<FileSystemEntry> GetVirtualDirectories(string path, bool recurse)
        {
            List<FileSystemEntry> list = new List<FileSystemEntry>();
            List<NtFileSystemEntry> fileSystemEntries = NtFileSystem.GetFileSystemEntries(path, false, true);
            foreach (NtFileSystemEntry current in fileSystemEntries)
            {
                if ((current.Attributes & FileAttributes.Directory) == FileAttributes.Directory && (current.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint && (current.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted)
                {
                    list.Add(new FileSystemEntry(current));
                }
                // Recursion enters only ordinary directories, so the walk never descends through a
                // link; a reparse directory is listed but not expanded.
                if (recurse && (current.Attributes & FileAttributes.Directory) == FileAttributes.Directory && (current.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint && (current.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted)
                {
                    list.AddRange(FileSystemHelper.GetVirtualDirectories(current.FullName, recurse));
                }
            }
            return list;
        }

        /// <summary>
        /// The shorter overloads default to FileShare.None, so the stream has the file exclusively
        /// until it is closed; this one also defaults to read-write access.
        /// </summary>
        public static FileStream Open(string path, FileMode mode)
        {
            return NtFileSystem.Open(path, mode, FileAccess.ReadWrite, FileShare.None);
        }

        public static FileStream Open(string path, FileMode mode, FileAccess access)
        {
            return NtFileSystem.Open(path, mode, access, FileShare.None);
        }

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return NtFileSystem.Open(path, mode, access, share);
        }

        public static void Delete(string path)
        {
            NtFileSystem.Delete(path);
        }

        public static void Copy(string source, string destination, bool overwrite)
        {
            NtFileSystem.Copy(source, destination, overwrite);
        }

        public static void Move(string source, string destination, bool overwrite)
        {
            NtFileSystem.Move(source, destination, overwrite);
        }

        public static bool CreateDirectory(string path)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string root;
            // Works out the root that is never created: "\\srv\sh\a" gives root "\\srv\sh\" with
            // "a" left to create, "/x" gives "/", and "C:\a\b" gives "C:\".
            if (path.StartsWith(@"\\"))
            {
                int serverNameLength = path.Substring(2).IndexOf(Path.DirectorySeparatorChar);
                string share = path.Substring(serverNameLength + 2);
                if (serverNameLength < 0 || share.Length < 0 || share[0] != Path.DirectorySeparatorChar && share.Length <= 1)
                {
                    throw new IOException("Bad path name");
                }
                // The share name must be followed by another separator, since its end is found by
                // that separator.
                share = share.Substring(1, share.Substring(1).IndexOf(Path.DirectorySeparatorChar));
                root = path.Substring(0, serverNameLength + 2) + @"\" + share + @"\";
            }
            else if (path.StartsWith("/"))
            {
                root = "/";
            }
            else
            {
                // Any non-UNC, non-slash path needs a drive letter and colon plus at least one
                // more character.
                if (path.Length <= 2 || path[1] != ':')
                {
                    throw new IOException("Bad path name");
                }
                root = path.Substring(0, 2) + @"\";
            }
            path = path.Substring(root.Length);
            string[] directories = path.Split(new char[]
			{
				Path.DirectorySeparatorChar
			});
            // Each cumulative prefix is created only if it does not exist: "C:\a\b" checks "C:\a",
            // then "C:\a\b". A failed creation returns false at once, leaving already created
            // parents in place.
            for (int i = 0; i < directories.Length; i++)
            {
                string directory = directories[i];
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(Path.DirectorySeparatorChar);
                }
                stringBuilder.Append(directory);
                if (!Exists(root + stringBuilder.ToString()) && !NtFileSystem.CreateDirectory(root + stringBuilder.ToString()))
                {
                    return false;
                }
            }
            // The result comes from a final existence check of the full path, not from the last
            // creation call.
            return Exists(root + path);
        }
    }
}
