/*
 * Keeps a client-side cache of disk health state that a service returns as UTF-16 XML, and writes
 * the health configuration back to it. Each Request method sends a named request to one shared key
 * through DK_NetAPI.SendRequest. When the returned code is 0, it registers a callback with
 * CommManager under the returned task id. Each callback decodes the byte payload, parses the XML
 * and rebuilds one cached collection under that collection's lock. It then sets a populated flag
 * and raises a static event so listeners know to re-read. Configuration parsing keeps monitor
 * entries only for disks already in the health list, so health data should be loaded before
 * configuration data. A timer is started when the service answers "not found" for health data, and
 * stopped when a later health response lists disks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Diskeeper.Core;
using System.Windows;
using System.Xml;

namespace IxtaNex
{
    /// <summary>
    /// Single shared instance reached through GetInstance. Its public collections, locks and flags
    /// are read directly by listeners after each event fires.
    /// </summary>
    public class DiskHealthManager
    {
        #region Public Classes 
        /// <summary>
        /// Keyed by the "DiskId" attribute of each Disk element. getDiskHealthData clears and
        /// refills it under DiskHealthDataLock on every response it parses. A repeated DiskId makes
        /// Dictionary.Add throw, which ends parsing and leaves only the disks read before it.
        /// </summary>
        public Dictionary<string, DiskHealthData> diskHealthDataList = new Dictionary<string, DiskHealthData>();
        /// <summary>
        /// Rebuilt under RawDiskDataLock on each raw-data response. Holds one entry per SmartData
        /// child of each ATA disk, so one disk usually contributes several rows sharing a DiskGuid.
        /// </summary>
        public List<AtaDiskRawData> ataDiskRawDataList = new List<AtaDiskRawData>();
        /// <summary>
        /// Rebuilt under RawDiskDataLock alongside the ATA list. Holds at most one entry per SCSI
        /// disk, taken from that disk's first SmartData child.
        /// </summary>
        public List<ScsiDiskRawData> scsiDiskRawDataList = new List<ScsiDiskRawData>();
        /// <summary>
        /// Never cleared by a config response; entries are replaced or added per disk. Only disks
        /// present in diskHealthDataList are stored. SaveDiskHealthConfigData writes exactly these
        /// entries back to the service.
        /// </summary>
        public Dictionary<string, MonitorDisk> diskMonitorDiskList = new Dictionary<string, MonitorDisk>();
        /// <summary>
        /// Cleared and refilled under HealthAlertHistoryLock each time a history response arrives,
        /// including error responses, which leave it empty.
        /// </summary>
        public List<HealthAlertHistory> healthAlertHistoryList = new List<HealthAlertHistory>();
        /// <summary>
        /// Overwritten field by field by getDiskHealthConfigData and serialized by
        /// SaveDiskHealthConfigData. Its Password field holds a placeholder after a read, and the
        /// encrypted value sits in EncrPassword.
        /// </summary>
        public DiskHealthConfigData healthConfigData = new DiskHealthConfigData();
        #endregion

        #region Public Locks
        /// <summary>
        /// Taken by both getDiskHealthData and getDiskHealthConfigData, so it guards
        /// diskHealthDataList and diskMonitorDiskList together. This keeps the config parser's
        /// membership check consistent with the health list.
        /// </summary>
        public object DiskHealthDataLock = new object();
        /// <summary>
        /// Guards both raw-data lists while getDiskRawData clears and refills them.
        /// </summary>
        public object RawDiskDataLock = new object();
        /// <summary>
        /// Guards healthAlertHistoryList while getHistoryData clears and refills it.
        /// </summary>
        public object HealthAlertHistoryLock = new object();
        #endregion

        #region Public Events
        // Update Notification of configuration only updates
        public static event UpdateEventHandler OnUpdatedHealthConfigData;
        // Update Notification of disk health data and disk health alert only updates
        public static event UpdateEventHandler OnUpdatedDiskHealthData;
        // Update Notification of disk raw data only updates
        public static event UpdateEventHandler OnUpdatedDiskRawData;
        // Update Notification of health history data only updates
        public static event UpdateEventHandler OnUpdatedAlertHistoryData;
        #endregion

        #region Public Fields
        // Validation Flags to track data is populated
        public DateTime lastUpdateTime;
        /// <summary>
        /// Cleared when a health request is accepted. Set again only when a response contains at
        /// least one Disk element.
        /// </summary>
        public bool populatedDiskHealthData = false;
        /// <summary>
        /// Cleared when a config request is accepted. Set only after every config section parses
        /// without an exception.
        /// </summary>
        public bool populatedDiskHealthConfigData = false;
        /// <summary>
        /// Cleared after every raw-data send, whatever its return code. Set by every raw-data
        /// callback, even one carrying an error status, so it marks a finished round trip rather
        /// than non-empty data.
        /// </summary>
        public bool populatedDiskRawData = false;
        /// <summary>
        /// Cleared when a history request is accepted. Set after the callback finishes, unless the
        /// XML failed to load.
        /// </summary>
        public bool populatedHistoryData = false;
        /// <summary>
        /// Reset at the start of each config parse. Set when any Disk in the config response has a
        /// DiskId that is missing from diskHealthDataList.
        /// </summary>
        public bool diskMonitor_InconsistentData = false;
        #endregion

        #region Private Fields
        /// <summary>
        /// Created lazily by GetInstance on its first call.
        /// </summary>
        private static DiskHealthManager _diskHealthManager = null;
        /// <summary>
        /// Given this manager at construction. Started by getDiskHealthDataFailure on a not-found
        /// status, and stopped by getDiskHealthData once a response lists disks.
        /// </summary>
        private DiskHealthDataTimer _timerDiskHealthUnavailable;
        /// <summary>
        /// This and the next two fields remember the parameters of the last alert-history request.
        /// RequesAlertHistoryData compares against them to choose between a fresh query and a
        /// follow-up.
        /// </summary>
        private uint _timeFrameDays;
        private string _diskGuid = "";
        private AlertLevel _alertLevel;
        /// <summary>
        /// Backing value for NotAvailable. Set on a not-found failure for health data; cleared when
        /// a health response with disks parses.
        /// </summary>
        private bool _diskHealthNotAvailable;
        #endregion

        #region Private Constructors
        /// <summary>
        /// Private, so GetInstance is the only way to obtain a manager; the unavailable-data timer
        /// is bound to that one instance.
        /// </summary>
        private DiskHealthManager()
        {
            _timerDiskHealthUnavailable = new DiskHealthDataTimer(this);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Builds the manager on the first call and returns that same object afterwards. The shared
        /// locks, flags and collections all live on this instance.
        /// </summary>
        public static DiskHealthManager GetInstance()
        {
            if (_diskHealthManager == null)
            {
                _diskHealthManager = new DiskHealthManager();               
            }

            return _diskHealthManager;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// True after the service reported health data as not found, until a later health response
        /// lists at least one disk.
        /// </summary>
        public bool NotAvailable
        {
            get
            {
                return _diskHealthNotAvailable;
            }            
        }
        #endregion

        #region Private Methods 

        #region Helper Methods
        // These 4 methods are to raise event. Call this method when a expected data is received.
        private static bool DiskHealthDataChanged()
        {

            // Raises the event with a null sender and empty arguments, so handlers must read the
            // manager's fields for the new state. The return value is always true.
            if (OnUpdatedDiskHealthData != null)
                OnUpdatedDiskHealthData(null, new EventArgs());
            return true;
        }

        /// <summary>
        /// Same pattern as DiskHealthDataChanged, for configuration listeners.
        /// </summary>
        private static bool DiskHealthConfigDataChanged()
        {

            if (OnUpdatedHealthConfigData != null)
                OnUpdatedHealthConfigData(null, new EventArgs());
            return true;
        }

        /// <summary>
        /// Same pattern, for raw SMART data listeners.
        /// </summary>
        private static bool DiskRawDataChanged()
        {

            if (OnUpdatedDiskRawData != null)
                OnUpdatedDiskRawData(null, new EventArgs());
            
            return true;
        }

        /// <summary>
        /// Same pattern, for alert history listeners.
        /// </summary>
        private static bool HealthAlertHistoryDataChanged()
        {

            if (OnUpdatedAlertHistoryData != null)
                OnUpdatedAlertHistoryData(null, new EventArgs());
            return true;
        }

        #endregion

        #region Disk Health Query/Response

        /// <summary>
        /// Success callback registered by RequestDiskHealthData. It replaces diskHealthDataList and
        /// lastUpdateTime from the response, then notifies listeners. A non-zero status, a null
        /// payload or an empty string skips parsing but still raises the event at the end.
        /// </summary>
        protected void getDiskHealthData(int status, object xmldata)
        {
            //Disk Health XML
            if (0 == status)
            {  //no error
                if (null != xmldata)
                {
                    Encoding encoding = Encoding.Unicode;
                    // The payload is cast to a byte array and decoded as UTF-16 little-endian,
                    // matching the encoding used for every request body here.
                    string recvString = encoding.GetString((byte[])xmldata);
                    if (recvString.Length != 0)
                    {
                        // Filter out line returns in the XML file
                        string xmlData = recvString.Replace("\r\n", "");

                        XmlDocument xmlDoc = new XmlDocument();
                        // Load Xml
                        try
                        {
                            // A load failure returns before any lock is taken. The previous list
                            // stays intact, and no event is raised.
                            xmlDoc.LoadXml(xmlData);
                        }
                        catch (Exception e)
                        {
                            LogHelper.Log(e, "getDiskHealthData-Xml Loading");
                            return;
                        }                                                

                        // The leading // selects Disk elements at any depth in the document, not
                        // only direct children of the root.
                        XmlNodeList diskList = xmlDoc.SelectNodes("//Disk");
                        XmlNode node = xmlDoc.SelectSingleNode("//DiskHealth");
                        LogHelper.Log("Before: DiskHealthManager.getDiskHealthData(): DiskHealthDataLock");
                        // Clearing, timestamp update and refill all happen under one lock, so a
                        // reader holding DiskHealthDataLock never sees a half-cleared dictionary.
                        lock (DiskHealthDataLock)
                        {
                            LogHelper.Log("In:     DiskHealthManager.getDiskHealthData(): DiskHealthDataLock");

                            //Clear list before reading it in.
                            diskHealthDataList.Clear();

                            // Missing DiskHealth element or missing attribute value both lead to
                            // 0, which triggers the fallback on the next line.
                            Int64 recTime = (node == null ? 0 : XmlHelper.GetXmlInt64Value(node, "LastUpdateTime"));

                            // A non-zero value is treated as a Windows file time (100-nanosecond
                            // ticks since 1601 UTC) and converted to local time. A value of 0
                            // becomes midnight at the start of yesterday.
                            lastUpdateTime = recTime == 0 ? DateTime.Today.AddDays(-1) : DateTime.FromFileTime(recTime);

                            // With no Disk elements the dictionary stays empty, and the populated
                            // flag below is left false.
                            if (diskList.Count > 0)
                            {
                                // Parse the Disk Health XML

                                try
                                {
                                    // An absent attribute yields a null from the Attributes
                                    // indexer, so .Value throws. The catch then logs the error and
                                    // returns without raising the event, keeping whatever disks
                                    // were added before the failure.
                                    for (int diskIndex = 0; diskIndex < diskList.Count; diskIndex++)
                                    {
                                        DiskHealthData tempDiskHealthData = new DiskHealthData();

                                        // Read Disk Node
                                        XmlNode diskNode = diskList[diskIndex];
                                        tempDiskHealthData.DiskGuid = diskNode.Attributes["DiskId"].Value;
                                        tempDiskHealthData.DiskId = UInt32.Parse(diskNode.Attributes["DiskNum"].Value);
                                        // Numeric attributes are cast straight to their enums.
                                        // Numbers with no matching member are kept as unnamed enum
                                        // values rather than rejected.
                                        tempDiskHealthData.Disktype = (DiskType)UInt32.Parse(diskNode.Attributes["DiskType"].Value);
                                        tempDiskHealthData.HealthStatus = (HealthStatus)UInt32.Parse(diskNode.Attributes["HealthStatus"].Value);
                                        tempDiskHealthData.HealthReason = diskNode.Attributes["HealthReason"].Value;
                                        tempDiskHealthData.InterfaceType = diskNode.Attributes["InterfaceType"].Value;
                                        tempDiskHealthData.SmartSupported = (SmartStatus)UInt32.Parse(diskNode.Attributes["SMARTSupported"].Value);
                                        // Only the number 1 means enabled; any other number means
                                        // disabled, and non-numeric text throws into the catch
                                        // below.
                                        tempDiskHealthData.SmartEnabled = UInt32.Parse(diskNode.Attributes["SMARTEnabled"].Value) == 1 ? true : false;
                                        tempDiskHealthData.ModelNumber = diskNode.Attributes["ModelNum"].Value;
                                        tempDiskHealthData.SerialNumber = diskNode.Attributes["SerialNum"].Value;
                                        tempDiskHealthData.Firmware = diskNode.Attributes["Firmware"].Value;
                                        tempDiskHealthData.Size = UInt64.Parse(diskNode.Attributes["Capacity"].Value);
                                        tempDiskHealthData.AdditionalSenseCode = UInt32.Parse(diskNode.Attributes["AdditionalSenseCode"].Value);
                                        tempDiskHealthData.AdditionalSenseCodeQualifier = UInt32.Parse(diskNode.Attributes["AdditionalSenseCodeQualifier"].Value);
                                        // Read Volume Nodes
                                        XmlNodeList volumeNodeList = diskList[diskIndex].SelectNodes("Volume");

                                        for (int volumeIndex = 0; volumeIndex < volumeNodeList.Count; volumeIndex++)
                                        {
                                            XmlNode volumeNode = volumeNodeList[volumeIndex];
                                            tempDiskHealthData.volumeGuidList.Add(volumeNode.Attributes["VolGuid"].Value);
                                        }
                                        // Keyed by the GUID string rather than DiskNum, so two
                                        // entries with the same DiskId throw here.
                                        diskHealthDataList.Add(tempDiskHealthData.DiskGuid, tempDiskHealthData);
                                    }
                                }
                                catch (Exception e)
                                {
                                    LogHelper.Log(e, "getDiskHealthData-Xml Parsing");
                                    return;
                                }
                            }                            
                        }

                        // Checked outside the lock: a response with no disks leaves the flags and
                        // the timer unchanged.
                        if (diskList.Count > 0)
                        {
                            LogHelper.Log("After:  DiskHealthManager.getDiskHealthData(): DiskHealthDataLock");

                            populatedDiskHealthData = true;
                            _diskHealthNotAvailable = false;
                            // When the unavailable timer was running, it is stopped and listeners
                            // are notified here. The event at the end of the method then fires
                            // again, so this path notifies twice.
                            if (_timerDiskHealthUnavailable.IsRunning())
                            {
                                _timerDiskHealthUnavailable.Stop();
                                DiskHealthDataChanged();
                            }
                        }
                    }
                }
            }
            // Reached on every path except an XML load or parse exception. Listeners hear about
            // error statuses and empty responses too.
            DiskHealthDataChanged();
        }

        /// <summary>
        /// Sends the "DiskHealthData" request with an empty body. On a zero return code, it
        /// registers getDiskHealthData for success and getDiskHealthDataFailure for failure under
        /// the returned task id. Any other code is only logged, and the populated flag keeps its
        /// old value.
        /// </summary>
        public void RequestDiskHealthData()
        {

            int rv;
            StringBuilder name = new StringBuilder("DiskHealthData");
            StringBuilder key = new StringBuilder("/localnet/DKService/DiskHealthMon");
            Encoding encoding = Encoding.Unicode;
            // An empty string encodes to a zero-length array, so length is 0 and the request
            // carries no body.
            byte[] arrByte = encoding.GetBytes("");
            uint length = (uint)arrByte.Length;
            ulong taskId;

            rv = DK_NetAPI.SendRequest(key, name, new StringBuilder("text/xml"), length, arrByte, out taskId);
            if (rv == 0)
            {
                CommManager command = CommManager.GetInstance();
                command.AddCallBackFunc(taskId, getDiskHealthData, getDiskHealthDataFailure);
                // Cleared only after the callbacks are registered, so the flag drops only when a
                // response is actually expected.
                populatedDiskHealthData = false;
            }
            else
            {
                LogHelper.Log("RequestDiskHealthData Status: " + rv);
            }
        }

        /// <summary>
        /// Failure callback for health requests; only the not-found status is acted on, and every
        /// other status is ignored without logging. On not-found it sets NotAvailable, notifies
        /// listeners, and starts the timer unless it is already running.
        /// </summary>
        protected void getDiskHealthDataFailure(int status, object content)
        {
            if (status == ConstantAPP_STATUS._STATUS_NOT_FOUND)
            {
                _diskHealthNotAvailable = true;
                DiskHealthDataChanged();
                if (!_timerDiskHealthUnavailable.IsRunning())
                {
                    _timerDiskHealthUnavailable.Start();
                }
            }
        }

        #endregion

        #region Disk Health Config

        /// <summary>
        /// Success callback for RequestDiskHealthConfigData. It first merges DiskMonitor entries
        /// under DiskHealthDataLock, then fills healthConfigData outside the lock. The method
        /// returns early on any exception, which skips the event. A response with no DiskMonitor
        /// element raises the event without touching anything.
        /// </summary>
        protected void getDiskHealthConfigData(int status, object xmldata)
        {
            //Disk Health XML
            if (0 == status)
            {  //no error
                if (null != xmldata)
                {
                    Encoding encoding = Encoding.Unicode;
                    string recvString = encoding.GetString((byte[])xmldata);
                    if (recvString.Length != 0)
                    {
                        // Filter out line returns in the XML file
                        string xmlData = recvString.Replace("\r\n", "");

                        XmlDocument xmlDoc = new XmlDocument();
                        // Load Xml
                        try
                        {
                            xmlDoc.LoadXml(xmlData);
                        }
                        catch (Exception e)
                        {
                            LogHelper.Log(e, "getDiskHealthConfigData-Xml Loading");
                            return;
                        }                      
                        
                        // Only the first DiskMonitor element is used if several are present.
                        XmlNodeList monitorList = xmlDoc.SelectNodes("//DiskMonitor");

                        if (monitorList.Count != 0)
                        {
                            diskMonitor_InconsistentData = false;

                            XmlNode monitorDiskNode = monitorList[0];
                            // An XPath starting with // searches from the document root, so this
                            // picks up every Disk element in the response, not only those under
                            // monitorDiskNode.
                            XmlNodeList diskList = monitorDiskNode.SelectNodes("//Disk");
                            LogHelper.Log("Before: DiskHealthManager.getDiskHealthConfigData(): DiskHealthDataLock");
                            lock (DiskHealthDataLock)
                            {
                                LogHelper.Log("In:     DiskHealthManager.getDiskHealthConfigData(): DiskHealthDataLock");

                                try
                                {
                                    //Get MonitorDiskList
                                    for (int diskIndex = 0; diskIndex < diskList.Count; diskIndex++)
                                    {
                                        XmlNode diskNode = diskList[diskIndex];
                                        String diskId = diskNode.Attributes["DiskId"].Value;
                                        MonitorDisk monitorDisk;
                                        // An existing entry for this DiskId is the starting point;
                                        // otherwise a new MonitorDisk is created carrying only the
                                        // GUID.
                                        if (!diskMonitorDiskList.TryGetValue(diskId, out monitorDisk))
                                        {
                                            monitorDisk = new MonitorDisk();
                                            monitorDisk.DiskGuid = diskId;
                                        }

                                        monitorDisk.MonitorDiskHealth = (MonitorStatus)UInt32.Parse(diskNode.Attributes["Monitor"].Value);

                                        // SSDFlag is optional in the response; when it is absent,
                                        // the disk is recorded as HDD.
                                        if (diskNode.Attributes["SSDFlag"] != null)
                                        {
                                            monitorDisk.SsdFlag = (SSDFlag)UInt32.Parse(diskNode.Attributes["SSDFlag"].Value);
                                        }
                                        else
                                        {
                                            monitorDisk.SsdFlag = SSDFlag.HDD;
                                        }

                                        // Membership in the health list decides whether the entry
                                        // is kept. For example, if the config lists disks A and B
                                        // but the last health response listed only A, then A is
                                        // stored, B is dropped, and diskMonitor_InconsistentData
                                        // becomes true.
                                        if (diskHealthDataList.ContainsKey(monitorDisk.DiskGuid))
                                        {
                                            if (diskMonitorDiskList.ContainsKey(monitorDisk.DiskGuid))
                                            {
                                                diskMonitorDiskList[monitorDisk.DiskGuid] = monitorDisk;
                                            }
                                            else
                                            {
                                                diskMonitorDiskList.Add(monitorDisk.DiskGuid, monitorDisk);
                                            }
                                        }
                                        else
                                        {
                                            diskMonitor_InconsistentData = true;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    LogHelper.Log(e, "diskMonitorDiskList-Xml Parsing");
                                    return;
                                }
                            }
                            LogHelper.Log("After:  DiskHealthManager.getDiskHealthConfigData(): DiskHealthDataLock");

                            // This block runs without holding a lock. Any missing section or
                            // attribute throws, the catch logs and returns, and fields assigned
                            // before the failure keep their new values while the populated flag
                            // stays false.
                            try
                            {
                                XmlNode analysisNode = xmlDoc.SelectSingleNode("//DiskHealthAnalysis");
                                // PollingType is kept as a raw unsigned number and written back
                                // unchanged by SaveDiskHealthConfigData.
                                healthConfigData.PollingType = UInt32.Parse(analysisNode.Attributes["PollingType"].Value);

                                XmlNode typeAtaNode = xmlDoc.SelectSingleNode("//DiskTypeATA");
                                // Each ATA and SCSI switch is read as the number 1 for on and any
                                // other number for off. SaveDiskHealthConfigData writes them back
                                // as "1" or "0".
                                healthConfigData.ata_SSAssessment = UInt32.Parse(typeAtaNode.Attributes["ata_SSAssessment"].Value) == 1 ? true : false;
                                healthConfigData.ata_RawReadErrorRate = UInt32.Parse(typeAtaNode.Attributes["ata_RawReadErrorRate"].Value) == 1 ? true : false;
                                healthConfigData.ata_SpinUpTime = UInt32.Parse(typeAtaNode.Attributes["ata_SpinUpTime"].Value) == 1 ? true : false;
                                healthConfigData.ata_ReallocateSectorCount = UInt32.Parse(typeAtaNode.Attributes["ata_ReallocateSectorCount"].Value) == 1 ? true : false;
                                healthConfigData.ata_SeekErrorRate = UInt32.Parse(typeAtaNode.Attributes["ata_SeekErrorRate"].Value) == 1 ? true : false;
                                healthConfigData.ata_SeekTimePerformance = UInt32.Parse(typeAtaNode.Attributes["ata_SeekTimePerformance"].Value) == 1 ? true : false;
                                healthConfigData.ata_SpinRetryCount = UInt32.Parse(typeAtaNode.Attributes["ata_SpinRetryCount"].Value) == 1 ? true : false;
                                healthConfigData.ata_HDDTemperature = UInt32.Parse(typeAtaNode.Attributes["ata_HDDTemperature"].Value) == 1 ? true : false;
                                healthConfigData.ata_ReallocationEventCount = UInt32.Parse(typeAtaNode.Attributes["ata_ReallocationEventCount"].Value) == 1 ? true : false;
                                healthConfigData.ata_CurrentPendingSectorCount = UInt32.Parse(typeAtaNode.Attributes["ata_CurrentPendingSectorCount"].Value) == 1 ? true : false;
                                healthConfigData.ata_OffLineUncorrectableSectorCount = UInt32.Parse(typeAtaNode.Attributes["ata_OffLineUncorrectableSectorCount"].Value) == 1 ? true : false;
                                healthConfigData.ata_ReadErrorRetryRate = UInt32.Parse(typeAtaNode.Attributes["ata_ReadErrorRetryRate"].Value) == 1 ? true : false;

                                XmlNode typeScsiNode = xmlDoc.SelectSingleNode("//DiskTypeSCSI");
                                healthConfigData.scsi_readErrorCounter = UInt32.Parse(typeScsiNode.Attributes["scsi_readErrorCounter"].Value) == 1 ? true : false;
                                healthConfigData.scsi_WriteErrorCounter = UInt32.Parse(typeScsiNode.Attributes["scsi_WriteErrorCounter"].Value) == 1 ? true : false;
                                healthConfigData.scsi_VerifyErrorCounter = UInt32.Parse(typeScsiNode.Attributes["scsi_VerifyErrorCounter"].Value) == 1 ? true : false;
                                healthConfigData.scsi_Temperature = UInt32.Parse(typeScsiNode.Attributes["scsi_Temperature"].Value) == 1 ? true : false;
                                healthConfigData.scsi_SSAssessment = UInt32.Parse(typeScsiNode.Attributes["scsi_SSAssessment"].Value) == 1 ? true : false;

                                XmlNode emailAlertNode = xmlDoc.SelectSingleNode("//EmailConfig");
                                // Email settings are copied as plain strings. The Password
                                // attribute holds the already encrypted value, so it lands in
                                // EncrPassword rather than Password.
                                healthConfigData.smptServer = emailAlertNode.Attributes["smtpServer"].Value.ToString();
                                healthConfigData.userName = emailAlertNode.Attributes["userName"].Value.ToString();
                                healthConfigData.EncrPassword = emailAlertNode.Attributes["Password"].Value.ToString();
                                healthConfigData.Sender = emailAlertNode.Attributes["Sender"].Value.ToString();
                                healthConfigData.CriticalOnly = emailAlertNode.Attributes["CriticalOnly"].Value.ToString();
                                healthConfigData.CriticalAndWarning = emailAlertNode.Attributes["CriticalAndWarning"].Value.ToString();
                                healthConfigData.CriticalAndWarningAndInformational = emailAlertNode.Attributes["CriticalAndWarningAndInformational"].Value.ToString();

                                XmlNode volumeAlertsNode = xmlDoc.SelectSingleNode("//VolumeAlerts");
                                healthConfigData.eventLogAlert = UInt32.Parse(volumeAlertsNode.Attributes["eventLogAlert"].Value) == 1 ? true : false;
                                healthConfigData.fileSystemAlert = UInt32.Parse(volumeAlertsNode.Attributes["fileSystemAlert"].Value) == 1 ? true : false;
                                healthConfigData.checkDiskAlert = UInt32.Parse(volumeAlertsNode.Attributes["checkDiskAlert"].Value) == 1 ? true : false;
                                // SaveDiskHealthConfigData compares Password against this exact
                                // literal to decide whether to re-encrypt, so both places must use
                                // the same text.
                                healthConfigData.Password = "XxYyWwQq";//This magic password string is placeholder for password shown on the managed UI.
                                // Flag to ensure that data is received and populated before rendering.
                                populatedDiskHealthConfigData = true;

                            }
                            catch (Exception e)
                            {
                                LogHelper.Log(e, "DiskHealthConfigData-Xml Parsing");
                                return;
                            }
                        }
                    }
                }
            }
            // Raised after a full parse, and also when the status, payload or DiskMonitor check
            // skipped parsing.
            DiskHealthConfigDataChanged();
        }

        /// <summary>
        /// Sends "DiskHealthConfig-Read" with the body "&lt;config&gt;" encoded as UTF-16. Only a
        /// success callback is registered, so a failed response never reaches
        /// getDiskHealthConfigData.
        /// </summary>
        public void RequestDiskHealthConfigData()
        {

            int rv;
            StringBuilder name = new StringBuilder("DiskHealthConfig-Read");
            StringBuilder key = new StringBuilder("/localnet/DKService/DiskHealthMon");
            Encoding encoding = Encoding.Unicode;
            byte[] arrByte = encoding.GetBytes("<config>");
            uint length = (uint)arrByte.Length;
            ulong taskId;

            rv = DK_NetAPI.SendRequest(key, name, new StringBuilder("text/xml"), length, arrByte, out taskId);
            if (rv == 0)
            {
                CommManager command = CommManager.GetInstance();
                command.AddCallBackFunc(taskId, getDiskHealthConfigData);
                populatedDiskHealthConfigData = false;
            }
            else
            {
                LogHelper.Log("RequestDiskHealthConfigData Status: " + rv);
            }
        }

        /// <summary>
        /// Serializes diskMonitorDiskList and healthConfigData into the same element and attribute
        /// layout that getDiskHealthConfigData reads. This lets a read followed by a save return
        /// the settings unchanged. The request is sent as "DiskHealthConfig-Write" with no
        /// callback, so only a non-zero send code is noticed.
        /// </summary>
        public void SaveDiskHealthConfigData()
        {

            int rv;
            StringBuilder name = new StringBuilder("DiskHealthConfig-Write");
            StringBuilder key = new StringBuilder("/localnet/DKService/DiskHealthMon");
            Encoding encoding = Encoding.Unicode;
            StringBuilder xmlDataSB = new StringBuilder();
            xmlDataSB.Append("<DiskHealthConfigData>");

            // Disk Monitor Info
            xmlDataSB.Append("<DiskMonitor>");

            // Each monitored disk becomes one self-closing Disk element. The Monitor and SSDFlag
            // enum values are written as unsigned numbers, the same form the reader parses.
            foreach (KeyValuePair<string, MonitorDisk> monitorData in diskMonitorDiskList)
            {
                xmlDataSB.Append("<Disk DiskId=\"");
                xmlDataSB.Append(monitorData.Value.DiskGuid);
                xmlDataSB.Append("\" Monitor=\"");
                xmlDataSB.Append((UInt32)monitorData.Value.MonitorDiskHealth);
                xmlDataSB.Append("\" SSDFlag=\"");
                xmlDataSB.Append((UInt32)monitorData.Value.SsdFlag);
                xmlDataSB.Append("\"/>");
            }

            xmlDataSB.Append("</DiskMonitor>");
            
            // PollingType goes out as the number that was read in.
            xmlDataSB.Append("<DiskHealthAnalysis PollingType=\"").Append(healthConfigData.PollingType).Append("\"/>");

            // ATA Drive Type Info
            xmlDataSB.Append("<DiskTypeATA ata_SSAssessment=\"").Append(healthConfigData.ata_SSAssessment ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_RawReadErrorRate=\"").Append(healthConfigData.ata_RawReadErrorRate ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_SpinUpTime=\"").Append(healthConfigData.ata_SpinUpTime ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_ReallocateSectorCount=\"").Append(healthConfigData.ata_ReallocateSectorCount ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_SeekErrorRate=\"").Append(healthConfigData.ata_SeekErrorRate ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_SeekTimePerformance=\"").Append(healthConfigData.ata_SeekTimePerformance ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_SpinRetryCount=\"").Append(healthConfigData.ata_SpinRetryCount ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_HDDTemperature=\"").Append(healthConfigData.ata_HDDTemperature ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_ReallocationEventCount=\"").Append(healthConfigData.ata_ReallocationEventCount ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_CurrentPendingSectorCount=\"").Append(healthConfigData.ata_CurrentPendingSectorCount ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_OffLineUncorrectableSectorCount=\"").Append(healthConfigData.ata_OffLineUncorrectableSectorCount ? "1" : "0").Append("\" ");
            xmlDataSB.Append("ata_ReadErrorRetryRate=\"").Append(healthConfigData.ata_ReadErrorRetryRate ? "1" : "0").Append("\"/>");

            // SCSI Drive Type Info
            xmlDataSB.Append("<DiskTypeSCSI scsi_readErrorCounter=\"").Append(healthConfigData.scsi_readErrorCounter ? "1" : "0").Append("\" ");
            xmlDataSB.Append("scsi_WriteErrorCounter=\"").Append(healthConfigData.scsi_WriteErrorCounter ? "1" : "0").Append("\" ");
            xmlDataSB.Append("scsi_VerifyErrorCounter=\"").Append(healthConfigData.scsi_VerifyErrorCounter ? "1" : "0").Append("\" ");
            xmlDataSB.Append("scsi_Temperature=\"").Append(healthConfigData.scsi_Temperature ? "1" : "0").Append("\" ");
            xmlDataSB.Append("scsi_SSAssessment=\"").Append(healthConfigData.scsi_SSAssessment ? "1" : "0").Append("\"/>");
            
            // Email Config Info
            xmlDataSB.Append("<EmailConfig smtpServer=\"").Append(System.Security.SecurityElement.Escape(healthConfigData.smptServer)).Append("\" ");
            // SecurityElement.Escape replaces &, <, >, " and ' with entities so the user-entered
            // text cannot break the attribute quoting.
            xmlDataSB.Append("userName=\"").Append(System.Security.SecurityElement.Escape(healthConfigData.userName)).Append("\" ");

            // When Password still equals the placeholder, no new password was entered, and the
            // encrypted value read from the service is sent back as is. Otherwise the new text is
            // encrypted through RpcCommMgr into a builder with capacity 1000, and the result
            // replaces EncrPassword.
            if (healthConfigData.Password != "XxYyWwQq")
            {
                StringBuilder encPwd = new StringBuilder(1000);
                RpcCommMgr.GetInstance().EncryptPwd(encPwd, healthConfigData.Password);
                healthConfigData.EncrPassword = encPwd.ToString();
            }

            xmlDataSB.Append("Password=\"").Append(healthConfigData.EncrPassword).Append("\" ");              
            xmlDataSB.Append("Sender=\"").Append(System.Security.SecurityElement.Escape(healthConfigData.Sender)).Append("\" ");
            // These three email level settings are the strings read from the service, written back
            // without conversion.
            xmlDataSB.Append("CriticalOnly=\"").Append(healthConfigData.CriticalOnly).Append("\" ");
            xmlDataSB.Append("CriticalAndWarning=\"").Append(healthConfigData.CriticalAndWarning).Append("\" ");
            xmlDataSB.Append("CriticalAndWarningAndInformational=\"").Append(healthConfigData.CriticalAndWarningAndInformational).Append("\"/>");

            // Volume Alert Info
            xmlDataSB.Append("<VolumeAlerts eventLogAlert=\"").Append(healthConfigData.eventLogAlert ? "1" : "0").Append("\" ");
            xmlDataSB.Append("fileSystemAlert=\"").Append(healthConfigData.fileSystemAlert ? "1" : "0").Append("\" ");
            xmlDataSB.Append("checkDiskAlert=\"").Append(healthConfigData.checkDiskAlert ? "1" : "0").Append("\"/>");
            xmlDataSB.Append("</DiskHealthConfigData>");

            // Encoded as UTF-16, the same encoding the callbacks use to decode responses.
            byte[] arrByte = encoding.GetBytes(xmlDataSB.ToString());
            uint length = (uint)arrByte.Length;
            ulong taskId;

            rv = DK_NetAPI.SendRequest(key, name, new StringBuilder("text/xml"), length, arrByte, out taskId);
            // A zero return code is the only confirmation the save gets; no response is awaited.
            if (rv != 0)
            {                       
                LogHelper.Log("SaveDiskHealthConfigData Status: " + rv);
            }
        }
        #endregion

        #region Disk Raw Data
        /// <summary>
        /// Success callback for RequestDiskRawData. It rebuilds the ATA and SCSI raw lists under
        /// RawDiskDataLock from each Disk element's SmartData children. It then always sets
        /// populatedDiskRawData and raises the event, even when the status was an error or the
        /// payload was empty.
        /// </summary>
        protected void getDiskRawData(int status, object xmldata)
        {
            //Raw SMART data
            if (0 == status)
            {  //no error
                if (null != xmldata)
                {
                    Encoding encoding = Encoding.Unicode;
                    string recvString = encoding.GetString((byte[])xmldata);
                    if (recvString.Length != 0)
                    {
                        // Filter out line returns in the XML file
                        string xmlData = recvString.Replace("\r\n", "");

                        XmlDocument xmlDoc = new XmlDocument();

                        try
                        {
                            xmlDoc.LoadXml(xmlData);
                        }
                        catch (Exception e)
                        {
                            LogHelper.Log(e, "getDiskRawData-Xml Loading");
                            // A load failure returns before the lists are cleared, so the previous
                            // raw data, flag and listeners are left as they were.
                            return;
                        }

                        XmlNodeList DisksList = xmlDoc.SelectNodes("//Disk");
                        XmlNode node = null;
                        LogHelper.Log("Before: DiskHealthManager.getDiskRawData(): RawDiskDataLock");
                        lock (RawDiskDataLock)
                        {
                            LogHelper.Log("In:     DiskHealthManager.getDiskRawData(): RawDiskDataLock");

                            // Both lists are emptied before parsing, so a disk that fails to parse
                            // simply has no rows afterwards.
                            ataDiskRawDataList.Clear();
                            scsiDiskRawDataList.Clear();

                            if (DisksList.Count > 0)
                            {
                                for (int currentDisk = 0; currentDisk < DisksList.Count; currentDisk++)
                                {
                                    node = DisksList[currentDisk];

                                    string diskGuid = node.Attributes["Id"].Value;
                                    string diskType = node.Attributes["Type"].Value;

                                    // The Type attribute must match "ATA" or "SCSI" exactly,
                                    // including case; Disk elements of any other type add nothing.
                                    if (diskType == "ATA")
                                    {
                                        // The try wraps one disk. A bad SmartData node stops the
                                        // rest of that disk's attributes, keeps the rows already
                                        // added for it, and lets later disks still be parsed.
                                        try
                                        {
                                            XmlNodeList smartDataList = DisksList[currentDisk].SelectNodes("SmartData");

                                            // Each SmartData child becomes its own AtaDiskRawData
                                            // row tagged with the parent disk's Id.
                                            for (int currentSmartData = 0; currentSmartData < smartDataList.Count; ++currentSmartData)
                                            {

                                                XmlNode smartNode = smartDataList[currentSmartData];

                                                if (smartNode != null)
                                                {
                                                    AtaDiskRawData ataDiskRawData = new AtaDiskRawData();
                                                    ataDiskRawData.DiskGuid = diskGuid;
                                                    ataDiskRawData.Id = UInt32.Parse(smartNode.Attributes["Id"].Value);
                                                    ataDiskRawData.AttributeName = smartNode.Attributes["Attribute"].Value.ToString();
                                                    ataDiskRawData.Value = UInt32.Parse(smartNode.Attributes["Value"].Value);
                                                    ataDiskRawData.WorstValue = UInt32.Parse(smartNode.Attributes["Worst"].Value);
                                                    ataDiskRawData.ThresholdValue = UInt32.Parse(smartNode.Attributes["Threshold"].Value);
                                                    // TEC is stored as the raw string from the
                                                    // attribute, not parsed.
                                                    ataDiskRawData.TEC = smartNode.Attributes["TEC"].Value.ToString();

                                                    ataDiskRawDataList.Add(ataDiskRawData);
                                                }

                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            LogHelper.Log(e, "getDiskRawData-ATA Parsing");
                                        }

                                    }

                                    if (diskType == "SCSI")
                                    {
                                        try
                                        {

                                            // Only the first SmartData child is read for a SCSI
                                            // disk. If none exists, the null node throws, and the
                                            // disk is logged and skipped.
                                            XmlNode smartNode = DisksList[currentDisk].SelectSingleNode("SmartData");

                                            ScsiDiskRawData scsiDiskRawData = new ScsiDiskRawData();
                                            scsiDiskRawData.DiskGuid = diskGuid;
                                            scsiDiskRawData.Temperature = UInt32.Parse(smartNode.Attributes["Temperature"].Value);
                                            scsiDiskRawData.ErrorsCorrectedRead = UInt64.Parse(smartNode.Attributes["ErrorsCorrectedRead"].Value);
                                            scsiDiskRawData.ErrorsCorrectedWrite = UInt64.Parse(smartNode.Attributes["ErrorsCorrectedWrite"].Value);
                                            scsiDiskRawData.ErrorsCorrectedVerify = UInt64.Parse(smartNode.Attributes["ErrorsCorrectedVerify"].Value);
                                            scsiDiskRawData.ErrorsUncorrectedRead = UInt64.Parse(smartNode.Attributes["ErrorsUncorrectedRead"].Value);
                                            scsiDiskRawData.ErrorsUncorrectedWrite = UInt64.Parse(smartNode.Attributes["ErrorsUncorrectedWrite"].Value);
                                            scsiDiskRawData.ErrorsUncorrectedVerify = UInt64.Parse(smartNode.Attributes["ErrorsUncorrectedVerify"].Value);
                                            scsiDiskRawDataList.Add(scsiDiskRawData);
                                        }
                                        catch (Exception e)
                                        {
                                            LogHelper.Log(e, "getDiskRawData-SCSI Parsing");
                                        }
                                    }
                                }
                            }
                        }
                        LogHelper.Log("After:  DiskHealthManager.getDiskRawData(): RawDiskDataLock");
                    }
                }
            }

            // Set outside all status checks, so listeners must inspect the lists rather than rely
            // on the flag to mean data was found.
            populatedDiskRawData = true;

            DiskRawDataChanged();
        }

        /// <summary>
        /// Sends "DiskHealthRawData" with an empty body and registers only a success callback. The
        /// populated flag is cleared after the send, whatever the result. A non-zero return code
        /// therefore leaves it false with no callback pending to set it again.
        /// </summary>
        public void RequestDiskRawData()
        {

            int rv;
            StringBuilder name = new StringBuilder("DiskHealthRawData");
            StringBuilder key = new StringBuilder("/localnet/DKService/DiskHealthMon");
            Encoding encoding = Encoding.Unicode;
            byte[] arrByte = encoding.GetBytes("");
            uint length = (uint)arrByte.Length;
            ulong taskId;

            rv = DK_NetAPI.SendRequest(key, name, new StringBuilder("text/xml"), length, arrByte, out taskId);


            if (rv == 0)
            {                       
                CommManager command = CommManager.GetInstance();
                command.AddCallBackFunc(taskId, getDiskRawData);
            }
            else
            {
                LogHelper.Log("RequestDiskRawData Status: " + rv);
            }
            populatedDiskRawData = false;
        }

        #endregion

        #region Alert History
        /// <summary>
        /// Chooses between a fresh query and a follow-up by comparing the arguments with the last
        /// ones sent. For example, a first call with 30 days for one disk differs from the stored
        /// values, so "RequestAlertHistory" goes out with an XML body naming those values. An
        /// identical second call sends "ResponseAlertHistory" with an empty body. Either way,
        /// getHistoryData handles the reply.
        /// </summary>
        public void RequesAlertHistoryData(UInt32 timeFrameDays, string diskGuid, AlertLevel alertLevel)
        {
            int rv;
            ulong taskId;
            bool isNew = false;

            // Any single changed argument counts as a new query. The stored values are updated
            // before sending, so a failed send still makes the next identical call a follow-up.
            if (_timeFrameDays != timeFrameDays ||
                _diskGuid != diskGuid ||
                _alertLevel != alertLevel)
            {
                isNew = true;
                _timeFrameDays = timeFrameDays;
                _diskGuid = diskGuid;
                _alertLevel = alertLevel;
            }

            StringBuilder name = new StringBuilder();
            StringBuilder key = new StringBuilder("/localnet/DKService/DiskHealthMon");
            Encoding encoding = Encoding.Unicode;
            StringBuilder xmlDataSB = new StringBuilder();
            if (isNew)
            {
                name.Append("RequestAlertHistory");
                xmlDataSB.Append("<RequestAlertHistory>");
                xmlDataSB.Append("<Data TimeFrame=\"");
                xmlDataSB.Append(timeFrameDays.ToString());
                xmlDataSB.Append("\"  DiskGuid=\"");
                xmlDataSB.Append(diskGuid);
                xmlDataSB.Append("\"  AlertLevel=\"");
                // The alert level enum is written as its unsigned number.
                xmlDataSB.Append((UInt32)alertLevel);
                xmlDataSB.Append("\"/>");
                xmlDataSB.Append("</RequestAlertHistory>");
            }
            else
            {
                name.Append("ResponseAlertHistory");
            }

            // In the follow-up case the builder is empty, so the body has zero length.
            byte[] arrByte = encoding.GetBytes(xmlDataSB.ToString());
            uint length = (uint)arrByte.Length;

            rv = DK_NetAPI.SendRequest(key, name, new StringBuilder("text/xml"), length, arrByte, out taskId);


            if (rv == 0)
            {                      
                CommManager command = CommManager.GetInstance();
                command.AddCallBackFunc(taskId, getHistoryData);
                populatedHistoryData = false;
            }
            else
            {
                LogHelper.Log("RequesAlertHistoryData Status: " + rv);
            }
        }
        /// <summary>
        /// Callback for both alert-history request kinds. The list is cleared under
        /// HealthAlertHistoryLock before the status is checked, so an error status, a null payload
        /// or empty text leaves it empty. Only an XML load failure returns without setting
        /// populatedHistoryData or raising the event; the lock statement still releases the lock on
        /// that return.
        /// </summary>
        protected void getHistoryData(int status, object xmldata)
        {
            LogHelper.Log("Before: DiskHealthManager.getHistoryData(): HealthAlertHistoryLock");
            lock (HealthAlertHistoryLock)
            {
                LogHelper.Log("In:     DiskHealthManager.getHistoryData(): HealthAlertHistoryLock");
                healthAlertHistoryList.Clear();
                if (0 == status)
                {  //no error
                    if (null != xmldata)
                    {
                        Encoding encoding = Encoding.Unicode;
                        string recvString = encoding.GetString((byte[])xmldata);
                        if (recvString.Length != 0)
                        {
                            // Filter out line returns in the XML file
                            string xmlData = recvString.Replace("\r\n", "");

                            XmlDocument xmlDoc = new XmlDocument();

                            try
                            {
                                xmlDoc.LoadXml(xmlData);
                            }
                            catch (Exception e)
                            {
                                LogHelper.Log(e, "getHistoryData-Xml Loading");
                                return;
                            }
                            
                            try
                            {                                
                                // Every Data element anywhere in the response becomes one history
                                // entry.
                                XmlNodeList alertList = xmlDoc.SelectNodes("//Data");
                                if (alertList.Count > 0)
                                {
                                    for (int alertIndex = 0; alertIndex < alertList.Count; alertIndex++)
                                    {
                                        HealthAlertHistory healthAlertHistory = new HealthAlertHistory();
                                        XmlNode alertNode = alertList[alertIndex];
                                        // TimeStamp is parsed as a 32-bit unsigned count of
                                        // seconds since the Unix epoch, then widened. For example,
                                        // 86400 times TicksPerSecond gives a one-day TimeSpan,
                                        // which is added to the epoch start.
                                        UInt64 timestamp = UInt32.Parse(alertNode.Attributes["TimeStamp"].Value);
                                        TimeSpan ts = TimeSpan.FromTicks((Int64)timestamp * TimeSpan.TicksPerSecond);
                                        DateTime dtNew = new DateTime(1970, 1, 1).Add(ts);
                                        // The epoch-based value has unspecified kind, which
                                        // TimeZone.ToLocalTime treats as UTC when converting to
                                        // the machine's local time.
                                        healthAlertHistory.AlertDate = TimeZone.CurrentTimeZone.ToLocalTime(dtNew);
                                        healthAlertHistory.AlertLevel = (AlertLevel)UInt32.Parse(alertNode.Attributes["AlertLevel"].Value);
                                        healthAlertHistory.Description = alertNode.Attributes["Description"].Value.ToString();
                                        healthAlertHistoryList.Add(healthAlertHistory);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A parse error keeps the entries added before it, and the method
                                // still marks the data as populated and notifies listeners.
                                LogHelper.Log(e, "getHistoryData-Xml Parsing");
                            }
                        }
                    }
                }
            }
            LogHelper.Log("After:  DiskHealthManager.getHistoryData(): HealthAlertHistoryLock");
            // Set after the lock is released, so listeners woken by the next call can take the
            // lock without waiting on this callback.
            populatedHistoryData = true;
            HealthAlertHistoryDataChanged();
        }
        #endregion

        #endregion
    }
}
