/*
 * Keeps one VSSHandler per volume name in a dictionary and serializes every access to it with a
 * named global Mutex. OpenVolume reuses an open handler or creates and opens a new one, replacing
 * any closed one under the same key. GetFileSystemEntry maps a live path onto an open handler's
 * ShadowVolume and returns the entry found in that snapshot. A process-wide singleton is created
 * lazily with double-checked locking, and the finalizer closes every handler.
 */
using System;
using System.Collections.Generic;
using Welmelio.Native.IO;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Welmelio.Common.IO
{
    public class VSSManager
    {
        private Dictionary<string, VSSHandler> vssHandlers;
        private Mutex vssHandlersMutex;

        private VSSManager()
        {
            vssHandlers = new Dictionary<string, VSSHandler>();
            bool vssHandlersMutexCreated;

            MutexAccessRule mutexRule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl,
                AccessControlType.Allow);

            MutexSecurity mutexSec = new MutexSecurity();
            mutexSec.AddAccessRule(mutexRule);

            // The Global prefix makes the mutex visible across sessions, and the access rule
            // grants every account full control, so any process using the same name can open and
            // wait on it.
            vssHandlersMutex = new Mutex(false, @"Global\0DC42363-D58B-4446-8405-89AB4B7AD326", out vssHandlersMutexCreated, mutexSec);
        }

        ~VSSManager()
        {
            this.CloseAll();
        }

        /// <summary>
        /// Volatile so the unlocked null check in Instance sees a fully constructed object.
        /// </summary>
        private static volatile VSSManager instance = null;
        private static object syncObj = new object();

        public static VSSManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncObj)
                    {
                        if (instance == null)
                        {
                            instance = new VSSManager();
                        }
                    }
                }
                return instance;
            }
        }

        public bool IsVolumeOpen(string volume)
        {
            bool result = false;
            vssHandlersMutex.WaitOne();
            try
            {
                if (vssHandlers.ContainsKey(volume))
                {
                    // A handler left in the dictionary after closing reports false here rather
                    // than being removed.
                    result = vssHandlers[volume].IsOpen;
                }
            }
            finally
            {
                vssHandlersMutex.ReleaseMutex();
            }

            return result;
        }

        public bool OpenVolume(string volume)
        {
            bool result = false;

            vssHandlersMutex.WaitOne();
            try
            {
                if (vssHandlers.ContainsKey(volume))
                {
                    if (vssHandlers[volume].IsOpen)
                    {
                        result = true;
                    }
                }
                if (!result)
                {
                    VSSHandler hVss = new VSSHandler(volume);
                    hVss.Open();
                    // Overwrites any closed handler kept for this volume; the map holds the new
                    // one even if Open left it closed, and the result reports that state.
                    vssHandlers[volume] = hVss;
                    result = hVss.IsOpen;
                }
            }
            finally
            {
                vssHandlersMutex.ReleaseMutex();
            }
            return result;
        }

        public void CloseAll()
        {
            vssHandlersMutex.WaitOne();
            try
            {
                // The finalizer reaches this method too, so the null check guards the dictionary
                // before clearing it.
                if (vssHandlers != null)
                {
                    foreach (var handler in vssHandlers.Values)
                    {
                        handler.Close();
                    }
                    vssHandlers.Clear();
                }
            }
            finally
            {
                vssHandlersMutex.ReleaseMutex();
            }
        }

        public void CloseVolume(string volume)
        {
            vssHandlersMutex.WaitOne();
            try
            {
                if (vssHandlers.ContainsKey(volume))
                {
                    vssHandlers[volume].Close();
                    vssHandlers.Remove(volume);
                }
            }
            finally
            {
                vssHandlersMutex.ReleaseMutex();
            }
        }

        public FileSystemEntry GetFileSystemEntry(FileSystemEntry entry)
        {
            return GetFileSystemEntry(entry, false);
        }

        public FileSystemEntry GetFileSystemEntry(FileSystemEntry entry, bool openVSS)
        {
            FileSystemEntry vssEntry = null;
            string volume = FileSystemHelper.GetVolume(entry.FullName);
            string relativeVSSPath = FileSystemHelper.GetFilePath(entry.FullName);
            string shadowVolume = string.Empty;
            bool success = false;
            vssHandlersMutex.WaitOne();
            // On OS versions below 5.2, or 5.2 with Revision under 3790, the entry passed in is
            // returned as is and no snapshot is consulted. The mutex is released by hand on this
            // path because it comes before the try.
            if (Environment.OSVersion.Version.Major < 5 ||
                (Environment.OSVersion.Version.Major == 5 && (Environment.OSVersion.Version.Minor < 2 ||
                (Environment.OSVersion.Version.Minor == 2 && Environment.OSVersion.Version.Revision < 3790))))
            {
                vssHandlersMutex.ReleaseMutex();
                return entry;
            }
            try
            {
                // Without openVSS only an already open handler is used. With openVSS, OpenVolume
                // runs even when a handler is open and returns true without reopening it.
                if (vssHandlers.ContainsKey(volume) && vssHandlers[volume].IsOpen && !openVSS)
                {
                    shadowVolume = vssHandlers[volume].ShadowVolume;
                    success = true;
                }
                else if (openVSS && OpenVolume(FileSystemHelper.GetVolume(entry.FullName)))
                {
                    shadowVolume = vssHandlers[volume].ShadowVolume;
                    success = true;
                }
                if (success)
                {
                    // Joins the shadow volume and the volume-relative path. The result is null
                    // when no handler was usable, or when the item is missing or encrypted in the
                    // snapshot.
                    vssEntry = FileSystemHelper.GetEntry(shadowVolume + "\\" + relativeVSSPath);
                }
            }
            finally
            {
                vssHandlersMutex.ReleaseMutex();
            }
            return vssEntry;
        }
    }
}
