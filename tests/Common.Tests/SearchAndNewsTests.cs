using System;
using System.Reflection;
using System.Threading;
using System.Xml;
using Welmelio.Common.GlobalSearch;
using Welmelio.Common.InfoSystem;
using Xunit;

namespace Common.Tests
{
    public class SearchAndNewsTests
    {
        /// <summary>
        /// Runs what is posted to it at once, as a window's thread would, and keeps what it threw.
        /// </summary>
        class RecordingContext : SynchronizationContext
        {
            public Exception Thrown;

            public override void Post(SendOrPostCallback d, object state)
            {
                try { d(state); } catch (Exception e) { Thrown = e; }
            }
        }

        [Fact]
        public void FinderSearchesOnAfterAPatternWithNoOneListening()
        {
            SynchronizationContext context = SynchronizationContext.Current;
            RecordingContext recording = new RecordingContext();
            SynchronizationContext.SetSynchronizationContext(recording);
            GlobalFinder finder = new GlobalFinder(DateTime.Now);
            SynchronizationContext.SetSynchronizationContext(context);

            // No handler of either event yet, as after the search dialog has closed.
            finder.SetPattern("ab");
            Thread.Sleep(500);
            ManualResetEvent results = new ManualResetEvent(false);
            finder.NewResultsAvailable += (sender, e) => results.Set();
            finder.SetPattern("abc");

            Assert.True(results.WaitOne(5000));
            Assert.Null(recording.Thrown);
        }

        [Fact]
        public void ForcedNewsUpdateKeepsPollingAndTheOldestUnreadIsCleared()
        {
            using (new KeptFile("newsfeed.bin"))
            {
                NewsFeed feed = NewsFeed.Instance;
                // The news server is not reached here: the update fails, and is tried again later.
                feed.ForceUpdate();
                System.Timers.Timer timer = (System.Timers.Timer)typeof(NewsFeed).GetField("updateTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(feed);
                Assert.True(timer.Enabled);

                // An unread entry as an update keeps it.
                XmlDocument entry = new XmlDocument();
                entry.LoadXml("<entry><updated>2026-03-04T05:06:07Z</updated><title>Nyhet</title><summary>Text</summary></entry>");
                FeedEntry unread = new FeedEntry(entry.DocumentElement);
                typeof(NewsFeed).GetField("oldestUnread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(feed, unread);
                Assert.Same(unread, feed.ClearOldestUnread());
                Assert.Null(feed.GetOldestUnread());
            }
        }
    }
}
