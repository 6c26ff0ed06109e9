using System;
using System.IO;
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
        public readonly string StateDir = Path.Combine(Path.GetTempPath(), "dkservice-tests-" + Guid.NewGuid().ToString("N"));
        public readonly DKServiceHost Host;

        public ServiceFixture()
        {
            // As the UI does, ConfigManager listens before the link starts, to follow its state
            ConfigManager.GetInstance();

            Host = new DKServiceHost(IxtaNex.Properties.Settings.Default.ServicePort, StateDir);
            Host.Start();
        }

        public void WriteState(string name, string xml)
        {
            File.WriteAllText(Path.Combine(StateDir, name + ".xml"), xml);
        }

        public XElement ReadState(string name)
        {
            return XElement.Load(Path.Combine(StateDir, name + ".xml"));
        }

        public void Dispose()
        {
            Host.Stop();
            Directory.Delete(StateDir, true);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    public static class Wait
    {
        /// <summary>
        /// Waits up to ten seconds for CONDITION.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
