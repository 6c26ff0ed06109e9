/*
 * Round-trips settings and lists through the shared service. Proxy settings, the schedule
 * document, file exclusions, directory listings and the Ifaast file list each go out through their
 * manager. The local copy is then emptied, a fresh request is made, and the assertions check what
 * came back. Emptying first is what shows the data came from the service. The last test also reads
 * the service state file directly to follow a measurement.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace IxtaNex.Tests
{
    [Collection("service")]
    public class SettingsAndListTests
    {
        /// <summary>
        /// Describes one volume C: with an enabled automatic job whose RtWrtState is 1 and a
        /// disabled boot-time job, plus two disks whose types the test reads back by number.
        /// </summary>
        private const string Schedule =
            "<Scheduler><ConfigSetting>" +
            "<IntelliMemoryEnabled>1</IntelliMemoryEnabled><FragMitigationEnabled>0</FragMitigationEnabled>" +
            "<FragMitigation>2</FragMitigation><SpaceReclamationEnabled>1</SpaceReclamationEnabled>" +
            "<SpaceReclamation>3</SpaceReclamation><IntelliWriteEnabled>1</IntelliWriteEnabled>" +
            "<Disks><Disk><Num>0</Num><DetectedType>2</DetectedType><UserDesignatedType>2</UserDesignatedType></Disk>" +
            "<Disk><Num>1</Num><DetectedType>0</DetectedType><UserDesignatedType>0</UserDesignatedType></Disk></Disks>" +
            "</ConfigSetting><Jobs>" +
            "<Job><Name>C::AutoDefrag</Name><Enable>1</Enable><RtWrtState>1</RtWrtState></Job>" +
            "<Job><Name>C::BootTimeDefrag</Name><Enable>0</Enable><RtWrtState>0</RtWrtState></Job>" +
            "</Jobs></Scheduler>";

        private readonly ServiceFixture _service;

        public SettingsAndListTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void SavedProxyComesBackWithItsPortCut()
        {
            ProxyDataManager proxy = ProxyDataManager.GetInstance();
            proxy.proxySettings = new ProxySettings();
            // The ampersand checks that the address survives the trip as written.
            proxy.proxySettings.strAddress = "proxy.example & co";
            // Seven digits go out and five come back: the port is cut to its first five
            // characters, so 8080800 becomes 80808.
            proxy.proxySettings.strPort = "8080800";
            proxy.proxySettings.strUserName = "ada";
            proxy.proxySettings.strPassword = "s3cret";
            proxy.proxySettings.bUseProxy = true;
            proxy.proxySettings.bRequireAuthentication = true;
            proxy.SendData();

            // A new settings object, so bByPassLocal, never set on either side, is expected false
            // after the read.
            proxy.proxySettings = new ProxySettings();
            Wait.ForEvent(h => ProxyDataManager.OnUpdatedProxyData += h, h => ProxyDataManager.OnUpdatedProxyData -= h, proxy.RequestData);

            Assert.Equal("proxy.example & co", proxy.proxySettings.strAddress);
            Assert.Equal("80808", proxy.proxySettings.strPort);
            Assert.Equal("ada", proxy.proxySettings.strUserName);
            Assert.Equal("s3cret", proxy.proxySettings.strPassword);
            Assert.True(proxy.proxySettings.bUseProxy);
            Assert.True(proxy.proxySettings.bRequireAuthentication);
            Assert.False(proxy.proxySettings.bByPassLocal);
        }

        [Fact]
        public void ChangedScheduleIsSavedAndReadBack()
        {
            ScheduleManager schedule = ScheduleManager.GetInstance();
            // The schedule is written straight into service state, so the first read checks
            // parsing alone, before any save.
            _service.WriteState("schedule", Schedule);
            Wait.ForEvent(h => ScheduleManager.OnUpdatedScheduleData += h, h => ScheduleManager.OnUpdatedScheduleData -= h, schedule.RequestScheduleData);

            Assert.True(schedule.IsIntelliMemoryEnabled());
            Assert.False(schedule.IsFragMitigationEnabled());
            Assert.Equal(2, schedule.GetFragMitigation());
            Assert.Equal(3, schedule.GetSpaceReclamation());
            Assert.Equal(RT_WRT_STATE.RW_ENABLE, schedule.GetRightWrite("C:", DkJobType.AutomaticJob));
            Assert.True(schedule.IsEnabled("C:", DkJobType.AutomaticJob));
            Assert.False(schedule.IsEnabled("C:", DkJobType.BootTimeJob));
            // Disk 0 holds detected type 2 and disk 1 designated type 0, read back here as
            // DISK_SSD and DISK_DASD.
            Assert.Equal(DISK_TYPE.DISK_SSD, schedule.GetDiskDetectedType(0));
            Assert.Equal(DISK_TYPE.DISK_DASD, schedule.GetDiskUserDesignatedType(1));

            schedule.SetIntelliMemoryEnabled(false);
            schedule.SetFragMitigationEnabled(true);
            schedule.SetFragMitigation(9);          // out of range: the highest level
            schedule.SetSpaceReclamation(1);
            schedule.SetRightWrite(RT_WRT_STATE.RW_DISABLE, "C:", DkJobType.AutomaticJob);
            schedule.SetEnabled(true, "C:", DkJobType.BootTimeJob);
            // Setting a disk type reports success only for a disk in the document: disk 1 exists,
            // disk 7 does not.
            Assert.True(schedule.SetDiskUserDesignatedType(1, (int)DISK_TYPE.DISK_SSD));
            Assert.False(schedule.SetDiskUserDesignatedType(7, (int)DISK_TYPE.DISK_SSD));
            schedule.SaveSchedule();

            // Emptying the local document makes the second read depend on what SaveSchedule
            // stored; the level 9 sent earlier returns as 4.
            schedule.scheduleXML.LoadXml("<Scheduler/>");
            Wait.ForEvent(h => ScheduleManager.OnUpdatedScheduleData += h, h => ScheduleManager.OnUpdatedScheduleData -= h, schedule.RequestScheduleData);

            Assert.False(schedule.IsIntelliMemoryEnabled());
            Assert.True(schedule.IsFragMitigationEnabled());
            Assert.Equal(4, schedule.GetFragMitigation());
            Assert.Equal(1, schedule.GetSpaceReclamation());
            Assert.Equal(RT_WRT_STATE.RW_DISABLE, schedule.GetRightWrite("C:", DkJobType.AutomaticJob));
            Assert.True(schedule.IsEnabled("C:", DkJobType.BootTimeJob));
            Assert.Equal(DISK_TYPE.DISK_SSD, schedule.GetDiskUserDesignatedType(1));
        }

        [Fact]
        public void ExclusionsAreSavedAndDirectoryContentIsListed()
        {
            FileExclusionManager exclusions = FileExclusionManager.GetInstance();
            exclusions.excList.Clear();
            exclusions.excList.Add(new ExcData { Name = "C:\\Temp", IsDirectory = true });
            exclusions.excList.Add(new ExcData { Name = "C:\\pagefile.sys", IsDirectory = false });
            exclusions.SendExclusionData();

            exclusions.excList.Clear();
            Wait.ForEvent(h => FileExclusionManager.OnUpdatedExclData += h, h => FileExclusionManager.OnUpdatedExclData -= h, exclusions.RequestExclusionData);
            // Entries come back in the order they were sent, each flattened to its name and
            // directory flag.
            Assert.Equal(new[] { "C:\\Temp:True", "C:\\pagefile.sys:False" }, exclusions.excList.Select(x => x.Name + ":" + x.IsDirectory));

            // No exclusions left: the list empties, and its listeners hear of it
            exclusions.excList.Clear();
            exclusions.SendExclusionData();
            // A stale entry is added after the empty save, so the empty list asserted below shows
            // that the reply cleared it.
            exclusions.excList.Add(new ExcData { Name = "C:\\Temp", IsDirectory = true });
            Wait.ForEvent(h => FileExclusionManager.OnUpdatedExclData += h, h => FileExclusionManager.OnUpdatedExclData -= h, exclusions.RequestExclusionData);
            Assert.Empty(exclusions.excList);

            // The folder lies under StateDir, so the fixture's Dispose deletes it with the rest of
            // the state.
            string folder = Path.Combine(_service.StateDir, "listed");
            Directory.CreateDirectory(Path.Combine(folder, "empty"));
            Directory.CreateDirectory(Path.Combine(folder, "full"));
            File.WriteAllText(Path.Combine(folder, "full", "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "b");

            Wait.ForEvent(h => FileExclusionManager.OnUpdatedDirContentData += h, h => FileExclusionManager.OnUpdatedDirContentData -= h,
                () => exclusions.RequestDirContent(folder));
            // Each entry flattens to name, directory flag and whether anything lies beneath it.
            // b.txt is a file, empty holds nothing and full holds a.txt. The entries are expected
            // in name order.
            Assert.Equal(new[] { "b.txt:False:False", "empty:True:False", "full:True:True" },
                exclusions.dirList.Select(d => d.Name + ":" + d.bDir + ":" + d.bHasSubEntries));

            Wait.ForEvent(h => FileExclusionManager.OnUpdatedDirContentData += h, h => FileExclusionManager.OnUpdatedDirContentData -= h,
                () => exclusions.RequestDirContent(Path.Combine(folder, "empty")));
            Assert.Empty(exclusions.dirList);
        }

        [Fact]
        public void IfaastFilesAreSavedAndMeasurementIsRecorded()
        {
            IFaastManager ifaast = IFaastManager.GetInstance();
            ifaast.fileRecList.Clear();
            ifaast.fileRecList.Add(new FILE_REC_UI { FilePath = "C:\\app\\start.exe" });
            ifaast.fileRecList.Add(new FILE_REC_UI { FilePath = "C:\\app\\data.db" });
            ifaast.SendIfaastDataToService();

            ifaast.fileRecList.Clear();
            // The list is requested per volume and comes back in the order sent.
            Wait.ForEvent(h => IFaastManager.OnUpdatedIFaastData += h, h => IFaastManager.OnUpdatedIFaastData -= h, () => ifaast.RequestIfaastData("C:"));
            Assert.Equal(new[] { "C:\\app\\start.exe", "C:\\app\\data.db" }, ifaast.fileRecList.Select(f => f.FilePath));

            // No files left: the list empties, and its listeners hear of it
            ifaast.fileRecList.Clear();
            ifaast.SendIfaastDataToService();
            Wait.ForEvent(h => IFaastManager.OnUpdatedIFaastData += h, h => IFaastManager.OnUpdatedIFaastData -= h, () => ifaast.RequestIfaastData("C:"));
            Assert.Empty(ifaast.fileRecList);

            // Reads the service's ifaast state, picks the Measurement element whose Volume is C:
            // and returns its State attribute, or null when there is no such element yet.
            Func<string> measurement = () =>
            {
                XElement state = _service.ReadState("ifaast").Elements("Measurement").FirstOrDefault(m => (string)m.Attribute("Volume") == "C:");
                return state == null ? null : (string)state.Attribute("State");
            };
            // Start and stop are each followed by polling the state file, because the new state
            // appears there only once the service has handled the request.
            ifaast.StartIfaastMeasurement("C:");
            Assert.True(Wait.Until(() => measurement() == "Measuring"));
            ifaast.StopIfaastMeasurement("C:");
            Assert.True(Wait.Until(() => measurement() == "Stopped"));
        }
    }
}
