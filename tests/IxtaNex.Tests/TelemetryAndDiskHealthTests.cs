/*
 * Runs the telemetry and disk-health managers against a shared service fixture. Each test writes a
 * state document into the service with WriteState or WriteText, or removes it with DeleteState. It
 * then asks a manager for that document and asserts on the fields and lists the manager filled.
 * The Request helpers hook a handler to the manager's static update event, issue the request and
 * wait through Wait.ForEvent, so assertions run only after a reply is handled; where no event is
 * awaited, Wait.Until polls a condition instead. Both managers come from GetInstance, so each test
 * writes the state it reads first.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace IxtaNex.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, which these need because they rewrite
    /// the same service state and read the same manager instances.
    /// </summary>
    [Collection("service")]
    public class TelemetryAndDiskHealthTests
    {
        /// <summary>
        /// Two disks for the disk-health tests: G1 (DiskType 2, HealthStatus 1, one volume) and G2
        /// (DiskType 1, HealthStatus 3, SMART off, two volumes); the tests expect 2 to read as
        /// DISK_SSD, 1 as DISK_HDD and 3 as DISK_HEALTH_WARNING.
        /// </summary>
        private const string DiskHealth =
            "<DiskHealth><LastUpdateTime>0</LastUpdateTime>" +
            "<Disk DiskId='G1' DiskNum='0' DiskType='2' HealthStatus='1' HealthReason='' InterfaceType='SATA' SMARTSupported='1' SMARTEnabled='1'" +
            " ModelNum='Fast SSD' SerialNum='S1' Firmware='1.0' Capacity='512000000000' AdditionalSenseCode='0' AdditionalSenseCodeQualifier='0'>" +
            "<Volume VolGuid='V1'/></Disk>" +
            "<Disk DiskId='G2' DiskNum='1' DiskType='1' HealthStatus='3' HealthReason='Reallocated sectors' InterfaceType='SAS' SMARTSupported='1'" +
            " SMARTEnabled='0' ModelNum='Big HDD' SerialNum='S2' Firmware='2.1' Capacity='4000000000000' AdditionalSenseCode='93' AdditionalSenseCodeQualifier='16'>" +
            "<Volume VolGuid='V2'/><Volume VolGuid='V3'/></Disk></DiskHealth>";

        private readonly ServiceFixture _service;
        private readonly TelemetryManager _telemetry = TelemetryManager.GetInstance();
        private readonly DiskHealthManager _diskHealth = DiskHealthManager.GetInstance();

        public TelemetryAndDiskHealthTests(ServiceFixture service)
        {
            _service = service;
        }

        private void RequestTelemetryConfig()
        {
            // Subscribes to the config event, sends the request and waits for the event, so the
            // caller sees configData only after the reply has been applied.
            Wait.ForEvent(h => TelemetryManager.OnUpdatedConfigData += h, h => TelemetryManager.OnUpdatedConfigData -= h, _telemetry.RequestConfigData);
        }

        [Fact]
        public void TelemetryMonitoringLevelIsSavedAndReadBack()
        {
            // None yet: no failure callback was given, so the status goes to the reader
            _service.DeleteState("telemetryconfig");
            RequestTelemetryConfig();
            // With no stored config the reader gets the not-found status and the config stays
            // disabled.
            Assert.Equal(ConstantAPP_STATUS._STATUS_NOT_FOUND, _telemetry.configDataStatus);
            Assert.False(_telemetry.configDataEnable);

            _service.WriteState("telemetryconfig", "<TelemetryConfig><TelemetryMon MonLevel='1'/></TelemetryConfig>");
            RequestTelemetryConfig();
            Assert.True(_telemetry.configDataEnable);
            // MonLevel='1' in the stored document reads back as 1u.
            Assert.Equal(1u, _telemetry.configData.MonLevel);

            _telemetry.configData.MonLevel = 3;
            _telemetry.SaveConfigData();
            // Overwriting the in-memory value before re-reading proves the 3 seen next came from
            // the service and not from memory.
            _telemetry.configData.MonLevel = 0;
            RequestTelemetryConfig();
            Assert.Equal(3u, _telemetry.configData.MonLevel);
        }

        [Fact]
        public void EverySaveIsAnsweredSoTheLinkOutlivesItsPendingSlots()
        {
            _service.WriteState("telemetryconfig", "<TelemetryConfig><TelemetryMon MonLevel='1'/></TelemetryConfig>");
            RequestTelemetryConfig();

            // The link holds 1,024 requests that wait for their answer
            for (int i = 0; i < 1100; i++)
            {
                // 1,100 saves is 76 more than the link's 1,024 waiting slots, so any save left
                // unanswered would fill them before the loop ends.
                _telemetry.SaveConfigData();
            }
            // This request only completes if the link still has a free slot after all the saves.
            RequestTelemetryConfig();
            Assert.True(_telemetry.configDataEnable);
        }

        private void RequestTelemetryData()
        {
            Wait.ForEvent(h => TelemetryManager.OnUpdatedTelemetryData += h, h => TelemetryManager.OnUpdatedTelemetryData -= h, _telemetry.RequestData);
        }

        [Fact]
        public void TelemetryDataFillsEveryListSorted()
        {
            // The sample has two hourly CPU values, and usage lists whose XML order is the reverse
            // of their size order, so the test shows that the manager sorts them.
            _service.WriteState("telemetry", "<Telemetry><Status>IODataUnavailable</Status>" +
                "<CPU_Usage><Percentage Hour='0'>12.5</Percentage><Percentage Hour='1'>40</Percentage></CPU_Usage>" +
                "<IO_Activity><TotalNumberOfIOs Hour='0'>300</TotalNumberOfIOs></IO_Activity>" +
                "<ProcessesWithHighestResourceUsage>" +
                "<CPU_Usage><Process Name='a.exe' Percentage='5' Description='A'/><Process Name='b.exe' Percentage='30' Description='B'/></CPU_Usage>" +
                "<IO_Usage><Process Name='a.exe' CumulativeIOs='10' Description='A'/><Process Name='c.exe' CumulativeIOs='90' Description='C'/></IO_Usage>" +
                "<SplitIO_Usage><Process Name='a.exe' SplitIOs='1' Description='A'/><Process Name='d.exe' SplitIOs='7' Description='D'/></SplitIO_Usage>" +
                "</ProcessesWithHighestResourceUsage>" +
                "<FileTypesWithHighestResourceUsage><IO_Usage><FileType Name='.db' CumulativeIOs='55'/></IO_Usage>" +
                "<SplitIO_Usage><FileType Name='.log' SplitIOs='4'/></SplitIO_Usage></FileTypesWithHighestResourceUsage>" +
                "<TrendsAndAlerts><Volume Name='C:' Size='500' SizeUnits='GB' UsedSpace='450' UsedSpaceUnits='GB' SizeGrowth_Level='2'" +
                " DaysToCapacity='20' SplitIO_Growth_Level='1' IO_Throughput_Level='0' Spike='1'/>" +
                "<CPU_Usage Excessive='true'><Process Name='e.exe' PeakPercentage='97.5'/></CPU_Usage></TrendsAndAlerts></Telemetry>");

            RequestTelemetryData();

            // The Status text IODataUnavailable turns into the boolean flag.
            Assert.True(_telemetry.IODataUnavailable);
            // Hourly CPU values keep hour order: Hour 0 (12.5) and then Hour 1 (40).
            Assert.Equal(new[] { 12.5f, 40f }, _telemetry.cpu_UsageList.Select(c => c.Percentage));
            Assert.Equal(300u, _telemetry.io_activityList.Single().TotalNumberOfIOs);
            // Sorted by usage, largest first: b.exe at 30 comes before a.exe at 5, although the
            // XML lists a.exe first.
            Assert.Equal(new[] { "b.exe", "a.exe" }, _telemetry.pwhru_cpu_UsageList.Select(p => p.Name));
            Assert.Equal(new[] { "c.exe", "a.exe" }, _telemetry.pwhru_io_UsageList.Select(p => p.Name));
            // Same rule for split IOs: d.exe with 7 comes before a.exe with 1.
            Assert.Equal(new[] { "d.exe", "a.exe" }, _telemetry.pwhru_splitIo_UsageList.Select(p => p.Name));
            Assert.Equal(55UL, _telemetry.ftwhr_io_UsageList.Single().CumulativeIOs);
            Assert.Equal(".log", _telemetry.ftwhr_splitIo_UsageList.Single().Name);
            Assert.Equal(20u, _telemetry.trendsAndAlertsVolumeList.Single().DaysToCapacity);
            // Excessive='true' on the alerts CPU node sets ExcessiveCPUUsage, and its one process
            // carries PeakPercentage 97.5.
            Assert.True(_telemetry.ExcessiveCPUUsage);
            Assert.Equal(97.5f, _telemetry.ExcessiveCpuUsageProcessList.Single().PeakPercentage);
        }

        [Fact]
        public void TelemetryDataThatDoesNotLoadLeavesTheListsEmpty()
        {
            // A valid load first, so that the later empty lists show a clearing and not a list
            // that was never filled.
            _service.WriteState("telemetry", "<Telemetry><CPU_Usage><Percentage Hour='0'>1</Percentage></CPU_Usage></Telemetry>");
            RequestTelemetryData();
            Assert.NotEmpty(_telemetry.cpu_UsageList);

            // An unclosed document that cannot parse; WriteText stores the text as given.
            _service.WriteText("telemetry", "<Telemetry><CPU_Usage>");
            _telemetry.RequestData();
            // Polls for the list to empty instead of waiting on the update event.
            Assert.True(Wait.Until(() => _telemetry.cpu_UsageList.Count == 0));
            // After the failed load the data status is zero.
            Assert.Equal(0u, _telemetry.telemetryDataStatus);
        }

        private void RequestDiskHealthData()
        {
            Wait.ForEvent(h => DiskHealthManager.OnUpdatedDiskHealthData += h, h => DiskHealthManager.OnUpdatedDiskHealthData -= h,
                _diskHealth.RequestDiskHealthData);
        }

        [Fact]
        public void DiskHealthIsRetriedUntilTheServiceHasIt()
        {
            _service.DeleteState("diskhealth");
            _diskHealth.RequestDiskHealthData();
            // With the state deleted the manager reports NotAvailable.
            Assert.True(Wait.Until(() => _diskHealth.NotAvailable));

            _service.WriteState("diskhealth", DiskHealth);
            // No second request is made here: the test expects the manager to keep asking on its
            // own until the written data appears.
            Assert.True(Wait.Until(() => !_diskHealth.NotAvailable && _diskHealth.populatedDiskHealthData));

            // The list is keyed by DiskId, so G2 picks the SAS disk with model Big HDD.
            DiskHealthData hdd = _diskHealth.diskHealthDataList["G2"];
            Assert.Equal("Big HDD", hdd.ModelNumber);
            Assert.Equal(HealthStatus.DISK_HEALTH_WARNING, hdd.HealthStatus);
            Assert.Equal(DiskType.DISK_HDD, hdd.Disktype);
            Assert.False(hdd.SmartEnabled);
            // Each Volume child adds its VolGuid in document order.
            Assert.Equal(new[] { "V2", "V3" }, hdd.volumeGuidList);
            Assert.Equal(DiskType.DISK_SSD, _diskHealth.diskHealthDataList["G1"].Disktype);
        }

        private void RequestDiskHealthConfig()
        {
            Wait.ForEvent(h => DiskHealthManager.OnUpdatedHealthConfigData += h, h => DiskHealthManager.OnUpdatedHealthConfigData -= h,
                _diskHealth.RequestDiskHealthConfigData);
        }

        private static string Encrypted(string password)
        {
            StringBuilder encrypted = new StringBuilder();
            // EncryptPwd fills the given StringBuilder with the password in the form the config
            // document stores.
            Diskeeper.Core.RpcCommMgr.GetInstance().EncryptPwd(encrypted, password);
            return encrypted.ToString();
        }

        [Fact]
        public void DiskHealthConfigurationIsSavedWithANewPassword()
        {
            _service.WriteState("diskhealth", DiskHealth);
            // Loads the two-disk health data before the configuration that refers to G1 and G2.
            RequestDiskHealthData();
            // Twelve ATA flags, each written as ata_Name='1' and joined with spaces, e.g.
            // "ata_SSAssessment='1' ata_RawReadErrorRate='1' …".
            string ata = string.Join(" ", new[] { "SSAssessment", "RawReadErrorRate", "SpinUpTime", "ReallocateSectorCount", "SeekErrorRate",
                "SeekTimePerformance", "SpinRetryCount", "HDDTemperature", "ReallocationEventCount", "CurrentPendingSectorCount",
                "OffLineUncorrectableSectorCount", "ReadErrorRetryRate" }.Select(a => "ata_" + a + "='1'"));
            // G1 carries SSDFlag='2' and G2 carries none; the asserts below expect these to read
            // as NativeSSD and HDD.
            _service.WriteState("diskhealthconfig", "<DiskHealthConfigData><DiskMonitor>" +
                "<Disk DiskId='G1' Monitor='1' SSDFlag='2'/><Disk DiskId='G2' Monitor='1'/></DiskMonitor>" +
                "<DiskHealthAnalysis PollingType='1'/><DiskTypeATA " + ata + "/>" +
                "<DiskTypeSCSI scsi_readErrorCounter='1' scsi_WriteErrorCounter='1' scsi_VerifyErrorCounter='0' scsi_Temperature='1' scsi_SSAssessment='1'/>" +
                "<EmailConfig smtpServer='mail.example' userName='ada' Password='" + Encrypted("old") + "' Sender='disk@example'" +
                " CriticalOnly='1' CriticalAndWarning='0' CriticalAndWarningAndInformational='0'/>" +
                "<VolumeAlerts eventLogAlert='1' fileSystemAlert='0' checkDiskAlert='1'/></DiskHealthConfigData>");

            RequestDiskHealthConfig();
            DiskHealthConfigData config = _diskHealth.healthConfigData;
            Assert.True(_diskHealth.populatedDiskHealthConfigData);
            Assert.Equal(1u, config.PollingType);
            Assert.True(config.ata_ReadErrorRetryRate);
            Assert.False(config.scsi_VerifyErrorCounter);
            // The property name smptServer is used as it stands.
            Assert.Equal("mail.example", config.smptServer);
            Assert.False(config.fileSystemAlert);
            Assert.Equal(SSDFlag.NativeSSD, _diskHealth.diskMonitorDiskList["G1"].SsdFlag);
            Assert.Equal(SSDFlag.HDD, _diskHealth.diskMonitorDiskList["G2"].SsdFlag);

            config.PollingType = 2;
            config.smptServer = "smtp.example";
            // Quotes and angle brackets have to survive the save and the reload, so the equality
            // check below shows that they were escaped and read back intact.
            config.Sender = "Disk \"Health\" <disk@example>";
            config.fileSystemAlert = true;
            // A plain password is set here; after the save the reload shows it only as
            // EncrPassword.
            config.Password = "n3w-pass";
            _diskHealth.diskMonitorDiskList["G2"].MonitorDiskHealth = MonitorStatus.DISABLED;
            _diskHealth.SaveDiskHealthConfigData();

            // Cleared in memory so that the reload must restore it from the service.
            config.smptServer = "";
            RequestDiskHealthConfig();
            Assert.Equal(2u, config.PollingType);
            Assert.Equal("smtp.example", config.smptServer);
            Assert.Equal("Disk \"Health\" <disk@example>", config.Sender);
            Assert.True(config.fileSystemAlert);
            Assert.Equal(MonitorStatus.DISABLED, _diskHealth.diskMonitorDiskList["G2"].MonitorDiskHealth);
            // EncrPassword is Base64 text; it decodes to bytes that Windows DPAPI unprotects with
            // machine scope and no extra entropy, and these bytes are the UTF-8 text of the new
            // password.
            byte[] password = ProtectedData.Unprotect(Convert.FromBase64String(config.EncrPassword), null, DataProtectionScope.LocalMachine);
            Assert.Equal("n3w-pass", Encoding.UTF8.GetString(password));
        }

        [Fact]
        public void RawSmartDataFillsTheAtaAndScsiLists()
        {
            _service.WriteState("diskraw", "<DiskRawData>" +
                "<Disk Id='G1' Type='ATA'><SmartData Id='5' Attribute='Reallocated Sectors Count' Value='100' Worst='99' Threshold='10' TEC='N/A'/>" +
                "<SmartData Id='194' Attribute='Temperature' Value='64' Worst='50' Threshold='0' TEC='N/A'/></Disk>" +
                "<Disk Id='G2' Type='SCSI'><SmartData Temperature='35' ErrorsCorrectedRead='1' ErrorsCorrectedWrite='2' ErrorsCorrectedVerify='3'" +
                " ErrorsUncorrectedRead='4' ErrorsUncorrectedWrite='5' ErrorsUncorrectedVerify='6'/></Disk></DiskRawData>");

            Wait.ForEvent(h => DiskHealthManager.OnUpdatedDiskRawData += h, h => DiskHealthManager.OnUpdatedDiskRawData -= h,
                _diskHealth.RequestDiskRawData);

            // ATA attributes keep document order: Id 5 and then Id 194.
            Assert.Equal(new uint[] { 5, 194 }, _diskHealth.ataDiskRawDataList.Select(a => a.Id));
            Assert.Equal(99u, _diskHealth.ataDiskRawDataList[0].WorstValue);
            ScsiDiskRawData scsi = _diskHealth.scsiDiskRawDataList.Single();
            // SCSI entries take their DiskGuid from the enclosing Disk Id.
            Assert.Equal("G2", scsi.DiskGuid);
            Assert.Equal(35u, scsi.Temperature);
            Assert.Equal(6UL, scsi.ErrorsUncorrectedVerify);
        }

        private void RequestAlerts(uint days, string disk, AlertLevel level)
        {
            Wait.ForEvent(h => DiskHealthManager.OnUpdatedAlertHistoryData += h, h => DiskHealthManager.OnUpdatedAlertHistoryData -= h,
                () => _diskHealth.RequesAlertHistoryData(days, disk, level));
        }

        [Fact]
        public void AlertHistoryGivesTheAlertsOfTheFilter()
        {
            // Current time in Unix seconds, the unit the TimeStamp attribute uses.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // Each alert is dated daysAgo days plus 60 seconds back; for 3 days that is now −
            // 259,260, so its age lands just above 3.0 days.
            Func<string, int, int, string, string> alert = (disk, daysAgo, level, text) => string.Format(
                "<Data DiskGuid='{0}' TimeStamp='{1}' AlertLevel='{2}' Description='{3}'/>", disk, now - daysAgo * 86400L - 60, level, text);
            // Five alerts: G1 at levels 0, 1 and 2 within three days, a G1 critical alert 30 days
            // old, and a recent G2 critical alert.
            _service.WriteState("alerts", "<Alerts>" + alert("G1", 1, 0, "info") + alert("G1", 2, 1, "warm") + alert("G1", 3, 2, "failing") +
                alert("G1", 30, 2, "old") + alert("G2", 1, 2, "other disk") + "</Alerts>");

            // Within 7 days, disk G1, level WARNING or above: this drops "info" (level 0), "old"
            // (30 days) and the G2 alert.
            RequestAlerts(7, "G1", AlertLevel.WARNING);
            Assert.Equal(new[] { "warm", "failing" }, _diskHealth.healthAlertHistoryList.Select(a => a.Description));
            Assert.Equal(AlertLevel.CRITICAL, _diskHealth.healthAlertHistoryList[1].AlertLevel);
            // The upper bound of 3.01 days allows about 14 minutes, which covers the extra 60
            // seconds and the time the test takes to run.
            Assert.InRange((DateTime.Now - _diskHealth.healthAlertHistoryList[1].AlertDate).TotalDays, 3.0, 3.01);

            // The same filter again: the service repeats the last one
            RequestAlerts(7, "G1", AlertLevel.WARNING);
            Assert.Equal(2, _diskHealth.healthAlertHistoryList.Count);

            // Widening to 60 days and raising the level to CRITICAL brings in "old" and drops
            // "warm".
            RequestAlerts(60, "G1", AlertLevel.CRITICAL);
            Assert.Equal(new[] { "failing", "old" }, _diskHealth.healthAlertHistoryList.Select(a => a.Description));
        }

        [Fact]
        public void FailuresAreAnsweredAndTheRepliesAfterThemStillCome()
        {
            // A request whose handler fails (an alert without its level) is answered with a failure: the history comes empty
            _service.WriteState("alerts", "<Alerts><Data DiskGuid='G1' TimeStamp='0' Description='no level'/></Alerts>");
            // Zero days and an empty disk id are passed through as the filter.
            RequestAlerts(0, "", AlertLevel.INFORMATION);
            Assert.Empty(_diskHealth.healthAlertHistoryList);

            // A save that fails (a mail password that does not decrypt here) is answered with a failure no callback waits for
            _diskHealth.healthConfigData.Password = "XxYyWwQq";
            // Base64 of plain text, so it is not protected data and cannot be unprotected.
            _diskHealth.healthConfigData.EncrPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes("not encrypted"));
            _diskHealth.SaveDiskHealthConfigData();
            // This request only completes if the failed save's reply did not stop the replies that
            // come after it.
            RequestAlerts(0, "", AlertLevel.INFORMATION);
        }
    }
}
