/*
 * Checks three round trips through the shared service. Registry string and DWORD values are saved
 * and requested back, and a full configuration is saved and then re-read into a fresh object. The
 * link's connection state is followed across a host stop and start. Results reach the tests only
 * through static events raised by singleton managers, so each test subscribes before requesting
 * and unsubscribes in finally.
 */
using Diskeeper.Core;
using Diskeeper.Core.Interop;
using Xunit;

namespace IxtaNex.Tests
{
    [Collection("service")]
    public class RegistryAndConfigTests
    {
        private readonly ServiceFixture _service;

        public RegistryAndConfigTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void SavedStringAndDwordValuesReadBack()
        {
            RegistryManager rm = RegistryManager.GetInstance();
            string stringKey = null, stringValue = null, dwordKey = null;
            ulong dwordValue = 0;
            // The handlers copy the manager's shared fields when the event fires, since the next
            // reply overwrites registryKey. Keeping each key separately lets the wait succeed
            // whatever order the replies arrive in.
            UpdateEventHandler onString = (s, e) => { stringValue = rm.registryValueString; stringKey = rm.registryKey; };
            UpdateEventHandler onDword = (s, e) => { dwordValue = rm.registryValueWord; dwordKey = rm.registryKey; };
            RegistryManager.OnUpdatedRegistryStringData += onString;
            RegistryManager.OnUpdatedRegistryDWordData += onDword;
            try
            {
                // The first argument picks the kind, 0 for string and 1 for DWORD. The string
                // holds XML special characters, and the round trip expects them back as written.
                rm.SaveRegistryData(0, "\\UserSettings", "TestString", 0, "a <b> & c");
                rm.SaveRegistryData(1, "\\UserSettings", "TestDword", 4242, "");
                rm.RequestRegistryData(0, "\\UserSettings", "TestString");
                rm.RequestRegistryData(1, "\\UserSettings", "TestDword");

                Assert.True(Wait.Until(() => stringKey == "TestString" && dwordKey == "TestDword"));
                Assert.Equal("a <b> & c", stringValue);
                Assert.Equal(4242UL, dwordValue);
            }
            finally
            {
                RegistryManager.OnUpdatedRegistryStringData -= onString;
                RegistryManager.OnUpdatedRegistryDWordData -= onDword;
            }
        }

        [Fact]
        public void SavedConfigurationReadsBackOnceGroupPolicyIsIn()
        {
            ConfigManager cm = ConfigManager.GetInstance();
            // Fields not set here, such as LogVolInfo and IntelliMemoryIsGP, keep their defaults
            // and are asserted false after the read.
            DKConfig saved = new DKConfig();
            saved.AutoCheckWeekly = true;
            saved.EnablePromotion = true;
            saved.LogMFTInfo = true;
            saved.EnablePowerManagement = true;
            saved.VssOptionAuto = 3;
            saved.CollectPerfDataNow = false;
            saved.EnableDailyDataCollection = true;
            saved.DataFileSizeMB = 512;
            saved.TveDefragOption = 5;
            saved.TVEBeforeAndAfterAnalysis = 2;
            saved.NewVolEnableIntelliwrite = true;
            saved.EnableDirConsolidation = true;
            saved.AdminPermissionEnable = true;
            saved.SystemMonitorIsGP = true;
            cm.DKConfigData = saved;
            cm.SaveData();

            int updates = 0;
            UpdateEventHandler onUpdated = (s, e) => updates++;
            ConfigManager.OnUpdatedData += onUpdated;
            try
            {
                // A fresh object with CollectPerfDataNow set true, so reading back false shows the
                // values were replaced by the service's copy rather than left over locally.
                cm.DKConfigData = new DKConfig();
                cm.DKConfigData.CollectPerfDataNow = true;
                cm.RequestData();

                Assert.True(Wait.Until(() => updates == 1));
                DKConfig read = cm.DKConfigData;
                Assert.True(read.AutoCheckWeekly);
                Assert.True(read.EnablePromotion);
                Assert.True(read.LogMFTInfo);
                Assert.False(read.LogVolInfo);
                Assert.True(read.EnablePowerManagement);
                Assert.Equal(3, read.VssOptionAuto);
                Assert.False(read.CollectPerfDataNow);
                Assert.True(read.EnableDailyDataCollection);
                Assert.Equal(512, read.DataFileSizeMB);
                Assert.Equal(5, read.TveDefragOption);
                Assert.Equal(2, read.TVEBeforeAndAfterAnalysis);
                Assert.True(read.NewVolEnableIntelliwrite);
                Assert.True(read.EnableDirConsolidation);
                Assert.True(read.AdminPermissionEnable);
                Assert.True(read.SystemMonitorIsGP);
                Assert.False(read.IntelliMemoryIsGP);
                Assert.Equal(ServiceConnectionState.Connected, RpcCommMgr.GetInstance().ConnectionState);
            }
            finally
            {
                ConfigManager.OnUpdatedData -= onUpdated;
            }
        }

        [Fact]
        public void LinkReconnectsAfterTheServiceRestarts()
        {
            RpcCommMgr link = RpcCommMgr.GetInstance();
            Assert.True(Wait.Until(() => link.ConnectionState == ServiceConnectionState.Connected));

            // Stopping the shared host moves the link to Reconnecting. Starting it again is needed
            // both for the final assertion and for every test that runs after this one.
            _service.Host.Stop();
            Assert.True(Wait.Until(() => link.ConnectionState == ServiceConnectionState.Reconnecting));

            _service.Host.Start();
            Assert.True(Wait.Until(() => link.ConnectionState == ServiceConnectionState.Connected));
        }
    }
}
