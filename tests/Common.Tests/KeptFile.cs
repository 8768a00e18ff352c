using System;
using System.IO;
using Welmelio.Common.Settings;

namespace Common.Tests
{
    /// <summary>
    /// Keeps a file under DataPath as it was found: saved before a test, put back after it.
    /// </summary>
    public class KeptFile : IDisposable
    {
        private readonly string path;
        private readonly byte[] content;

        public KeptFile(string name)
        {
            path = SettingsManager.DataPath + name;
            content = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public void Dispose()
        {
            if (content != null) File.WriteAllBytes(path, content);
            else if (File.Exists(path)) File.Delete(path);
        }
    }
}
