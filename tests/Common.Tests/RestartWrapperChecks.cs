using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Welmelio.Common.Settings;
using Xunit;

namespace Common.Tests
{
    /// <summary>
    /// Checks one program's own copy of SolleNix.RestartWrapper against the file the programs
    /// signal through (lbupdateripc.dat) and its global lock. The file is put back afterwards.
    /// </summary>
    public static class RestartWrapperChecks
    {
        const string LockName = @"Global\0E2DC123-FEB2-4455-807F-1EC8B15AD0A8";

        /// <summary>A thread that ends while it holds the lock, as a process that dies holding it.</summary>
        static void Abandon()
        {
            Thread thread = new Thread(() => new Mutex(false, LockName).WaitOne(5000));
            thread.Start();
            thread.Join();
        }

        static bool FreeForOthers()
        {
            bool free = false;
            Thread thread = new Thread(() =>
            {
                Mutex other = new Mutex(false, LockName);
                free = other.WaitOne(2000);
                if (free) other.ReleaseMutex();
            });
            thread.Start();
            thread.Join();
            return free;
        }

        /// <summary>Writes the file as the programs do, holding the lock.</summary>
        static void Write(string ipc, string text)
        {
            Mutex mutex = new Mutex(false, LockName);
            mutex.WaitOne();
            try { File.WriteAllText(ipc, text); }
            finally { mutex.ReleaseMutex(); }
        }

        static double BusySeconds(Action action)
        {
            TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
            action();
            return (Process.GetCurrentProcess().TotalProcessorTime - before).TotalSeconds;
        }

        public static void Check(Type restartWrapper)
        {
            string ipc = SettingsManager.DataPath + "lbupdateripc.dat";
            using (new KeptFile("lbupdateripc.dat"))
            {
                // A lock left behind is taken over: the wrapper signals and lets go of it.
                Abandon();
                IDisposable wrapper = (IDisposable)Activator.CreateInstance(restartWrapper);
                try
                {
                    Assert.True(FreeForOthers());
                    Abandon();
                    restartWrapper.GetMethod("SignalStart").Invoke(wrapper, null);
                    Assert.Equal("Go ahead", File.ReadAllText(ipc));
                    Assert.True(FreeForOthers());

                    // A message for a handler this process lacks, and a file emptied by a writer
                    // that failed, leave the watcher idle. (Whether it hears the next message is not
                    // asked here: Mono's file watcher at times stays silent after being switched off
                    // and on from its own event.)
                    restartWrapper.GetEvent("GoAhead").AddEventHandler(wrapper, new EventHandler((s, e) => { }));
                    Assert.InRange(BusySeconds(() => { Write(ipc, "Update available"); Thread.Sleep(2000); }), 0, 0.8);
                    Assert.InRange(BusySeconds(() => { Write(ipc, ""); Thread.Sleep(2000); }), 0, 0.8);
                }
                finally
                {
                    wrapper.Dispose();
                }
            }
        }
    }
}
