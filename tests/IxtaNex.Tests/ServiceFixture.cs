using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using DKService;
using Xunit;

namespace IxtaNex.Tests
{
    /// <summary>
    /// The stand-in DKService, in this process, on the library's port, with a state folder of its own.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own folder, so no two runs share state files. The "N" format gives
        /// 32 hex digits with no hyphens.
        /// </summary>
        public readonly string StateDir = Path.Combine(Path.GetTempPath(), "dkservice-tests-" + Guid.NewGuid().ToString("N"));
        public readonly DKServiceHost Host;

        public ServiceFixture()
        {
            // As the UI does, ConfigManager listens before the link starts, to follow its state
            ConfigManager.GetInstance();

            // The host uses the port from the library's own settings, so the code under test
            // reaches it without any other configuration.
            Host = new DKServiceHost(IxtaNex.Properties.Settings.Default.ServicePort, StateDir);
            Host.Start();

            // As the UI does, it joins the DK_Net link
            DK_NetAPI.DK_NetStartup();
            DK_NetAPI.CreateNode(new StringBuilder("UI"));
            DK_NetAPI.JoinNet(new StringBuilder(""), new StringBuilder(""), new StringBuilder("localhost"), new StringBuilder("DKService"),
                new StringBuilder(256), 256, new StringBuilder(256), 256);
        }

        /// <summary>
        /// This goes through Host.State, so the file is written in the form the service itself
        /// saves.
        /// </summary>
        public void WriteState(string name, string xml)
        {
            Host.State.Save(name, XElement.Parse(xml));
        }

        /// <summary>
        /// This writes raw text and skips parsing, so a test can leave malformed XML for the
        /// service to load. WriteText and DeleteState assume each state lives at
        /// StateDir/&lt;name&gt;.xml.
        /// </summary>
        public void WriteText(string name, string text)
        {
            File.WriteAllText(Path.Combine(StateDir, name + ".xml"), text);
        }

        public void DeleteState(string name)
        {
            // File.Delete does not throw when the file is absent, so a test may delete a state
            // that was never written.
            File.Delete(Path.Combine(StateDir, name + ".xml"));
        }

        public XElement ReadState(string name)
        {
            return Host.State.Load(name);
        }

        public void Dispose()
        {
            // The host is stopped before the folder is deleted, so the service no longer writes
            // into it.
            Host.Stop();
            Directory.Delete(StateDir, true);
        }
    }

    /// <summary>
    /// This ties the "service" name to one ServiceFixture, created before the first test of the
    /// collection and disposed after the last.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Counts the raisings of the events it handles.
    /// </summary>
    public class EventCounter
    {
        private int _count;

        public int Count
        {
            get { return _count; }
        }

        public void Handler(object sender, EventArgs e)
        {
            // Events may be raised on another thread than the one reading Count, hence the
            // interlocked increment.
            Interlocked.Increment(ref _count);
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Waits up to MILLISECONDS, ten seconds unless told, for CONDITION.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            // The condition is checked before the deadline, so a condition that is already true
            // returns true at once.
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                // With the default ten seconds, this polls roughly 500 times.
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Subscribes to an event, makes the request and waits until the event has come TIMES times.
        /// </summary>
        public static void ForEvent(Action<UpdateEventHandler> subscribe, Action<UpdateEventHandler> unsubscribe, Action request, int times = 1)
        {
            EventCounter counter = new EventCounter();
            // Two overloads are needed because the two delegate types differ. Each conversion of
            // counter.Handler makes an equal delegate, so the unsubscribe removes what the
            // subscribe added.
            Around(() => subscribe(counter.Handler), () => unsubscribe(counter.Handler), request, () => counter.Count >= times);
        }

        public static void ForEvent(Action<UIVolumeUpdateEventHandler> subscribe, Action<UIVolumeUpdateEventHandler> unsubscribe, Action request, int times = 1)
        {
            EventCounter counter = new EventCounter();
            Around(() => subscribe(counter.Handler), () => unsubscribe(counter.Handler), request, () => counter.Count >= times);
        }

        private static void Around(Action subscribe, Action unsubscribe, Action request, Func<bool> done)
        {
            // The handler is attached before the request, so a quick reply is not missed. It is
            // detached in finally even when the assert fails.
            subscribe();
            try
            {
                request();
                Assert.True(Until(done));
            }
            finally
            {
                unsubscribe();
            }
        }
    }
}
