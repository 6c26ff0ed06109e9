/*
 * Fetches telemetry settings and telemetry readings over DK_NetAPI as UTF-16 XML, parses them into
 * public fields and lists, and announces each processed reply through two static events. Each
 * exchange has two steps. RequestConfigData or RequestData resets the matching status and enable
 * flags, sends a request and registers a handler with CommManager under the returned request id.
 * getConfigData or getTelemetryData then records the status, parses the payload and raises
 * OnUpdatedConfigData or OnUpdatedTelemetryData. SaveConfigData edits the configuration document
 * kept from the last successful read and sends it back, so it does nothing until a read has
 * succeeded; the telemetry lists are rebuilt under TelemetryDataLock.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.Globalization;
using System.IO;
using Diskeeper.Core;

namespace IxtaNex
{
    public class TelemetryManager
    {
        /// <summary>
        /// Holds the one instance; it stays null until GetInstance is first called.
        /// </summary>
        static TelemetryManager _telemetryManager = null;
        
        /// <summary>
        /// getTelemetryData replaces each list wholesale, clearing it and then filling it from one
        /// reply, so entries from different replies never mix.
        /// </summary>
        public List<CPU_Usage> cpu_UsageList = new List<CPU_Usage>();
        public List<IO_Activity> io_activityList = new List<IO_Activity>();
        public List<PR_CPU_Usage> pwhru_cpu_UsageList = new List<PR_CPU_Usage>();
        public List<IO_Usage> pwhru_io_UsageList = new List<IO_Usage>();
        public List<SplitIO_Usage> pwhru_splitIo_UsageList = new List<SplitIO_Usage>();
        public List<IO_Usage> ftwhr_io_UsageList = new List<IO_Usage>();
        public List<SplitIO_Usage> ftwhr_splitIo_UsageList = new List<SplitIO_Usage>();
        public List<VolumeTrends> trendsAndAlertsVolumeList = new List<VolumeTrends>();
        public List<TrCPU_Usage> ExcessiveCpuUsageProcessList = new List<TrCPU_Usage>();

        /// <summary>
        /// Set from the Excessive attribute under TrendsAndAlerts/CPU_Usage and reset to false at
        /// the start of every parsed reply, so it stays false when that element is absent.
        /// </summary>
        public bool ExcessiveCPUUsage;
        public TelemetryConfigData configData = new TelemetryConfigData();

        /// <summary>
        /// Kept from the last successful config read so SaveConfigData can edit the MonLevel
        /// attribute in place and send back the rest of the document unchanged.
        /// </summary>
        XmlDocument configXmlDoc = new XmlDocument();

        /// <summary>
        /// Both statuses start at _STATUS_INVALID_STATE and are put back to it when a request is
        /// sent. The callback then overwrites them with the raw status it receives, so the invalid
        /// value means no reply has been recorded since the last request.
        /// </summary>
        public UInt32 telemetryDataStatus = ConstantAPP_STATUS._STATUS_INVALID_STATE;
        public UInt32 configDataStatus = ConstantAPP_STATUS._STATUS_INVALID_STATE;
        /// <summary>
        /// configDataEnable turns true only after MonLevel is parsed. telemetryDataEnable turns
        /// true as soon as a zero-status telemetry reply arrives, even if its XML later proves
        /// empty or malformed.
        /// </summary>
        public bool configDataEnable = false;
        public bool telemetryDataEnable = false;
        /// <summary>
        /// True only when the latest parsed reply has a Status element whose text is exactly
        /// IODataUnavailable.
        /// </summary>
        public bool IODataUnavailable = false;

        // object used to lock Telemetry data so that the callback getTelemetryData() doesn't run
        // _while_ the clients are accessing this data.
        public object TelemetryDataLock = new object();

        /// <summary>
        /// Both events are static and raised with a null sender and empty EventArgs, so handlers
        /// read the data through GetInstance.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedTelemetryData;
        public static event UpdateEventHandler OnUpdatedConfigData;

        //  This constructor was made private to prevent the compiler from creating a default constructor.
        //  By creating a private default constructor, instantiation of the TelemetryManager class 
        //  is restricted to the TelemetryManager class itself. The TelemetryManager class has been 
        //  implemented using the singleton model, whereby only one instance of TelemetryManager 
        //  is created as a global instance. Other code that uses the TelemetryManager class cannot 
        //  create a new instance, but instead must call the GetInstance() static method.

        private TelemetryManager()
        {
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static TelemetryManager GetInstance()
        {
            if (_telemetryManager == null)
            {
                _telemetryManager = new TelemetryManager();
            }
            return (_telemetryManager);
        }

        /// <summary>
        /// Raises OnUpdatedTelemetryData when it has subscribers and does nothing otherwise; it
        /// returns true in both cases.
        /// </summary>
        static bool TelemetryDataChanged()
        {
            if (OnUpdatedTelemetryData != null)
            {
                OnUpdatedTelemetryData(null, new EventArgs());
            }
            return true;
        }

        static bool ConfigDataChanged()
        {
            if (OnUpdatedConfigData != null)
            {
                OnUpdatedConfigData(null, new EventArgs());
            }
            return true;
        }

        /// <summary>
        /// Clears configDataEnable first, so SaveConfigData does nothing from now until
        /// getConfigData has parsed a new reply.
        /// </summary>
        public void RequestConfigData()
        {
            Int32 uRetError;
            UInt64 ulRequestID;
            configDataEnable = false;
            configDataStatus = ConstantAPP_STATUS._STATUS_INVALID_STATE;

            StringBuilder ID = new StringBuilder("TelemetryConfig-Read");
			StringBuilder Path = new StringBuilder("/localnet/DKService/Telemetry");
            Encoding uniEncoding = Encoding.Unicode;
            // An empty string encodes to zero bytes, so the read request carries no body and
            // buflen is 0.
            byte[] buffer = uniEncoding.GetBytes("");
            UInt32 buflen = (UInt32)buffer.Length;

            uRetError = DK_NetAPI.SendRequest(Path, ID, new StringBuilder("text/xml"), buflen, buffer, out ulRequestID);
            // Only a zero return registers getConfigData for ulRequestID. Any other value is
            // logged, no handler is registered and OnUpdatedConfigData is not raised for this
            // request.
            if (uRetError == 0)
            {
                CommManager cm = CommManager.GetInstance();
                cm.AddCallBackFunc(ulRequestID, new Action1(getConfigData));
            }
            else
                LogHelper.Log("RequestConfigData  Status: " + uRetError.ToString());
        }

        /// <summary>
        /// Runs when the read reply for the registered request id arrives. configDataEnable is
        /// cleared again and set only after MonLevel is parsed, so a nonzero status, a null or
        /// empty payload, an XML load failure or a missing TelemetryMon all leave it false. Those
        /// paths still raise OnUpdatedConfigData.
        /// </summary>
        protected void getConfigData(Int32 status, object xmldata)
        {
            configDataEnable = false;
            configDataStatus = (uint)status;
            if (0 == status && xmldata != null)
            {
                Encoding uniEncoding = Encoding.Unicode;
                // The payload is read as UTF-16, matching the Unicode encoding used when sending.
                String unidata = uniEncoding.GetString((byte[])xmldata);
                if (unidata.Length > 0)
                {
                    // Line breaks are removed, then this exact declaration string (double quotes,
                    // lower-case utf-8) is cut out. Any other spelling of the declaration stays in
                    // the text passed to LoadXml.
                    String strXmlData = unidata.Replace("\r\n", "");
                    strXmlData = strXmlData.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");

                    try
                    {
                        // A null XmlResolver stops LoadXml from fetching external DTDs or entities
                        // referenced by the received text.
                        configXmlDoc.XmlResolver = null;
                        configXmlDoc.LoadXml(strXmlData);
                    }
                    catch (Exception excp)
                    {
                        LogHelper.Log(excp, "getConfigData-Xml Loading");
                        ConfigDataChanged();
                        return;
                    }
                    // The // path matches TelemetryMon anywhere in the document, and only the
                    // first match is read.
                    XmlNodeList list = configXmlDoc.SelectNodes("//TelemetryMon");
                    if (list.Count > 0)
                    {
                        XmlNode node = list[0];
                        // UInt32.Parse is outside the try above, and configDataEnable becomes true
                        // only when this parse succeeds.
                        configData.MonLevel = UInt32.Parse(node.Attributes["MonLevel"].Value);
                        configDataEnable = true;
                    }
                }
            }
            ConfigDataChanged();
        }

        /// <summary>
        /// Needs a prior successful getConfigData: without configDataEnable or a TelemetryMon
        /// element it returns without sending. It writes configData.MonLevel into the kept
        /// document, serializes the whole document to a string, encodes it as UTF-16 and sends it
        /// with the write ID. No handler is registered for the reply, so the outcome is never
        /// parsed and no event is raised; a nonzero SendRequest return is only logged.
        /// </summary>
        public void SaveConfigData()
        {
            if (!configDataEnable) return;
            Int32 uRetError;
            UInt64 ulRequestID;

            StringBuilder ID = new StringBuilder("TelemetryConfig-Write");
			StringBuilder Path = new StringBuilder("/localnet/DKService/Telemetry");
            Encoding uniEncoding = Encoding.Unicode;

            XmlNodeList list = configXmlDoc.SelectNodes("//TelemetryMon");
            if (list.Count <= 0) return;

            XmlNode node = list[0];
            node.Attributes["MonLevel"].Value = configData.MonLevel.ToString();

            // When the declaration was stripped before loading, the document has no declaration
            // node, and the serialized text begins at the root element.
            StringWriter strWriter = new StringWriter();
            XmlTextWriter txtWriter = new XmlTextWriter(strWriter);

            configXmlDoc.WriteTo(txtWriter);

            byte[] buffer = uniEncoding.GetBytes(strWriter.ToString());
            UInt32 buflen = (UInt32)buffer.Length;

            uRetError = DK_NetAPI.SendRequest(Path, ID, new StringBuilder("text/xml"), buflen, buffer, out ulRequestID);
            if (uRetError != 0)
                LogHelper.Log("SaveConfigData Status: " + uRetError.ToString());
        }


        /// <summary>
        /// Resets telemetryDataStatus and telemetryDataEnable before sending. As in
        /// RequestConfigData, it then sends an empty body and registers getTelemetryData for the
        /// request id only when SendRequest returns zero.
        /// </summary>
        public void RequestData()
        {
            Int32 uRetError;
            UInt64 ulRequestID;

            StringBuilder ID = new StringBuilder("TelemetryData");
			StringBuilder Path = new StringBuilder("/localnet/DKService/Telemetry");

            telemetryDataStatus = ConstantAPP_STATUS._STATUS_INVALID_STATE;
            telemetryDataEnable = false;

            Encoding uniEncoding = Encoding.Unicode;
            byte[] buffer = uniEncoding.GetBytes("");
            UInt32 buflen = (UInt32)buffer.Length;

            uRetError = DK_NetAPI.SendRequest(Path, ID, new StringBuilder("text/xml"), buflen, buffer, out ulRequestID);
            if (uRetError == 0)
            {
                CommManager cm = CommManager.GetInstance();
                cm.AddCallBackFunc(ulRequestID, new Action1(getTelemetryData));
            }
            else
                LogHelper.Log("RequestTelemetryData Status: " + uRetError.ToString());
        }

        /// <summary>
        /// Handles the telemetry reply. A nonzero status raises OnUpdatedTelemetryData and returns
        /// before the lock, leaving every list with its previous contents. A zero status sets
        /// telemetryDataEnable and clears every list inside the lock before reading the payload, so
        /// an empty or unloadable payload leaves the lists empty rather than stale.
        /// </summary>
        protected void getTelemetryData(Int32 status, object xmldata)
        {
            telemetryDataStatus = (UInt32)status;
            // Reset for each reply so a value from an earlier reply does not carry over; it is set
            // again below only if this payload says so.
            IODataUnavailable = false;

            if (status != 0)
            {
                TelemetryDataChanged();
                return;
            }

            telemetryDataEnable = true;

            LogHelper.Log("Before: TelemetryManager.getTelemetryData(): TelemetryDataLock");

            // The clear, parse and sort steps all run under TelemetryDataLock, so a reader holding
            // the same lock sees either the previous complete set or the new one. The two early
            // returns inside raise OnUpdatedTelemetryData while the lock is still held, and
            // leaving the lock statement releases it on those returns too.
            lock (TelemetryDataLock)
            {
                LogHelper.Log("In:     TelemetryManager.getTelemetryData(): TelemetryDataLock");

                cpu_UsageList.Clear();
                io_activityList.Clear();
                pwhru_cpu_UsageList.Clear();
                pwhru_splitIo_UsageList.Clear();
                pwhru_io_UsageList.Clear();
                ftwhr_io_UsageList.Clear();
                ftwhr_splitIo_UsageList.Clear();
                trendsAndAlertsVolumeList.Clear();
                ExcessiveCpuUsageProcessList.Clear();
                ExcessiveCPUUsage = false;

                Encoding uniEncoding = Encoding.Unicode;

                String unidata = uniEncoding.GetString((byte[])xmldata);

                if (unidata.Length <= 0)
                {
                    LogHelper.Log("TelemetryData XML empty. Exiting TelemetryDataLock");
                    TelemetryDataChanged();
                    return;
                }

                String strXmlData = unidata.Replace("\r\n", "");

                // Unlike configXmlDoc, this document is local and is discarded after parsing.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;

                try
                {
                    xmlDoc.LoadXml(strXmlData);
                }
                catch (Exception excp)
                {
                    LogHelper.Log(excp, "getTelemetryData-Xml Loading");
                    TelemetryDataChanged();
                    return;
                }

                XmlNode node1 = null;

                // Get the I/O data status
                node1 = xmlDoc.SelectSingleNode("//Status");
                if (node1 != null && node1.InnerText == "IODataUnavailable")
                {
                    IODataUnavailable = true;
                }

                // Get the CPU usage
                node1 = xmlDoc.SelectSingleNode("//CPU_Usage");
                if (node1 != null)
                {
                    // A path that begins with // searches the whole document, not just node1's
                    // subtree, so every Percentage element anywhere in the reply is collected
                    // here.
                    XmlNodeList list1 = node1.SelectNodes("//Percentage");
                    if (list1.Count > 0)
                    {
                        // The try wraps the whole loop, so the first element with a missing Hour
                        // attribute or unparsable text ends this section and entries added before
                        // it stay. For example, if the third of five Percentage elements holds
                        // non-numeric text, cpu_UsageList keeps two entries and parsing moves on
                        // to IO_Activity.
                        try
                        {
                            for (int i = 0; i < list1.Count; ++i)
                            {
                                XmlNode node2 = list1[i];
                                CPU_Usage cpu_Usage = new CPU_Usage();
                                cpu_Usage.Hour = UInt32.Parse(node2.Attributes["Hour"].Value);
                                // Parsing with the en-us culture makes '.' the decimal separator
                                // whatever the machine's culture, so text such as 12.5 reads as
                                // twelve and a half even where ',' is the local separator.
                                cpu_Usage.Percentage = Single.Parse(node2.ChildNodes[0].Value, new CultureInfo("en-us"));
                                cpu_UsageList.Add(cpu_Usage);
                            }
                        }
                        catch (Exception excp)
                        {
                            LogHelper.Log(excp, "CPU_Usage-Xml Parsing");
                        }
                    }
                }

                // Get the I/O Activity
                node1 = xmlDoc.SelectSingleNode("//IO_Activity");
                if (node1 != null)
                {
                    // As with Percentage, the leading // makes this match TotalNumberOfIOs
                    // elements anywhere in the document.
                    XmlNodeList list1 = node1.SelectNodes("//TotalNumberOfIOs");
                    if (list1.Count > 0)
                    {
                        try
                        {
                            for (int i = 0; i < list1.Count; ++i)
                            {
                                XmlNode node2 = list1[i];
                                IO_Activity io_activity = new IO_Activity();
                                io_activity.Hour = UInt32.Parse(node2.Attributes["Hour"].Value);
                                // ChildNodes[0] is the element's first child, normally its text
                                // node, whose Value is the number to parse.
                                io_activity.TotalNumberOfIOs = UInt32.Parse(node2.ChildNodes[0].Value);
                                io_activityList.Add(io_activity);
                            }
                        }
                        catch (Exception excp)
                        {
                            LogHelper.Log(excp, "IO_Activity-Xml Parsing");
                        }
                    }
                }

                // Get the ProcessesWithHighestResourceUsage.CPU_Usage
                node1 = xmlDoc.SelectSingleNode("//ProcessesWithHighestResourceUsage");
                if (node1 != null)
                {
                    XmlNode node = node1.SelectSingleNode("CPU_Usage");
                    if (node != null)
                    {
                        XmlNodeList list1 = node.SelectNodes("Process");
                        if (list1.Count > 0)
                        {
                            try
                            {
                                for (int i = 0; i < list1.Count; ++i)
                                {
                                    XmlNode node2 = list1[i];
                                    PR_CPU_Usage pr_cpu_Usage = new PR_CPU_Usage();
                                    // Name, Percentage and Description must all be present. For a
                                    // missing attribute the indexer returns null, the .Value
                                    // access throws, and the catch ends this section.
                                    pr_cpu_Usage.Name = node2.Attributes["Name"].Value;
                                    pr_cpu_Usage.Percentage = Single.Parse(node2.Attributes["Percentage"].Value, new CultureInfo("en-us"));
                                    pr_cpu_Usage.Description = node2.Attributes["Description"].Value;
                                    pwhru_cpu_UsageList.Add(pr_cpu_Usage);
                                }
                            }
                            catch (Exception excp)
                            {
                                LogHelper.Log(excp, "ProcessesWithHighestResourceUsage CPU_USAGE-Xml Parsing");
                            }
                        }
                    }
                }

                // Get the ProcessesWithHighestResourceUsage.IO_Usage
                node1 = xmlDoc.SelectSingleNode("//ProcessesWithHighestResourceUsage");
                if (node1 != null)
                {
                    XmlNode node = node1.SelectSingleNode("IO_Usage");
                    if (node != null)
                    {
                        XmlNodeList list1 = node.SelectNodes("Process");
                        if (list1.Count > 0)
                        {
                            try
                            {
                                for (int i = 0; i < list1.Count; ++i)
                                {
                                    XmlNode node2 = list1[i];
                                    IO_Usage pr_io_Usage = new IO_Usage();
                                    pr_io_Usage.Name = node2.Attributes["Name"].Value;
                                    pr_io_Usage.CumulativeIOs = UInt64.Parse(node2.Attributes["CumulativeIOs"].Value);
                                    pr_io_Usage.Description = node2.Attributes["Description"].Value;
                                    pwhru_io_UsageList.Add(pr_io_Usage);
                                }
                            }
                            catch (Exception excp)
                            {
                                LogHelper.Log(excp, "ProcessesWithHighestResourceUsage-IO_Usage-Xml Parsing");
                            }
                        }
                    }
                }

                // Get the ProcessesWithHighestResourceUsage.SplitIO_Usage
                node1 = xmlDoc.SelectSingleNode("//ProcessesWithHighestResourceUsage");
                if (node1 != null)
                {
                    XmlNode node = node1.SelectSingleNode("SplitIO_Usage");
                    if (node != null)
                    {
                        XmlNodeList list1 = node.SelectNodes("Process");
                        if (list1.Count > 0)
                        {
                            try
                            {
                                for (int i = 0; i < list1.Count; ++i)
                                {
                                    XmlNode node2 = list1[i];
                                    SplitIO_Usage pr_sio_Usage = new SplitIO_Usage();
                                    pr_sio_Usage.Name = node2.Attributes["Name"].Value;
                                    pr_sio_Usage.SplitIOs = UInt64.Parse(node2.Attributes["SplitIOs"].Value);
                                    pr_sio_Usage.Description = node2.Attributes["Description"].Value;
                                    pwhru_splitIo_UsageList.Add(pr_sio_Usage);
                                }
                            }
                            catch (Exception excp)
                            {
                                LogHelper.Log(excp, "ProcessesWithHighestResourceUsage-SplitIO_Usage-Xml Parsing");
                            }
                        }
                    }
                }

                // Get the FileTypesWithHighestResourceUsage.IO_Usage
                node1 = xmlDoc.SelectSingleNode("//FileTypesWithHighestResourceUsage");
                if (node1 != null)
                {
                    XmlNode node = node1.SelectSingleNode("IO_Usage");
                    if (node != null)
                    {
                        XmlNodeList list1 = node.SelectNodes("FileType");
                        if (list1.Count > 0)
                        {
                            try
                            {
                                for (int i = 0; i < list1.Count; ++i)
                                {
                                    XmlNode node2 = list1[i];
                                    IO_Usage pr_io_Usage = new IO_Usage();
                                    pr_io_Usage.Name = node2.Attributes["Name"].Value;
                                    pr_io_Usage.CumulativeIOs = UInt64.Parse(node2.Attributes["CumulativeIOs"].Value);
                                    ftwhr_io_UsageList.Add(pr_io_Usage);
                                }
                            }
                            catch (Exception excp)
                            {
                                LogHelper.Log(excp, "ProcessesWithHighestResourceUsage-SplitIO_Usage-Xml Parsing");
                            }
                        }
                    }
                }

                // Get the FileTypesWithHighestResourceUsage.SplitIO_Usage
                node1 = xmlDoc.SelectSingleNode("//FileTypesWithHighestResourceUsage");
                if (node1 != null)
                {
                    XmlNode node = node1.SelectSingleNode("SplitIO_Usage");
                    if (node != null)
                    {
                        XmlNodeList list1 = node.SelectNodes("FileType");
                        if (list1.Count > 0)
                        {
                            try
                            {
                                for (int i = 0; i < list1.Count; ++i)
                                {
                                    XmlNode node2 = list1[i];
                                    SplitIO_Usage pr_sio_Usage = new SplitIO_Usage();
                                    pr_sio_Usage.Name = node2.Attributes["Name"].Value;
                                    pr_sio_Usage.SplitIOs = UInt64.Parse(node2.Attributes["SplitIOs"].Value);
                                    ftwhr_splitIo_UsageList.Add(pr_sio_Usage);
                                }
                            }
                            catch (Exception excp)
                            {
                                LogHelper.Log(excp, "FileTypesWithHighestResourceUsage-SplitIO-Xml Parsing");
                            }
                        }
                    }
                }

                //Get the TrendsAndAlerts data
                node1 = xmlDoc.SelectSingleNode("//TrendsAndAlerts");
                if (node1 != null)
                {
                    XmlNodeList list1 = node1.SelectNodes("Volume");
                    if (list1.Count > 0)
                    {
                        try
                        {
                            for (int i = 0; i < list1.Count; ++i)
                            {
                                XmlNode node2 = list1[i];
                                VolumeTrends volumeTrend = new VolumeTrends();
                                volumeTrend.Name = node2.Attributes["Name"].Value;
                                volumeTrend.Size = UInt64.Parse(node2.Attributes["Size"].Value);
                                volumeTrend.SizeUnits = node2.Attributes["SizeUnits"].Value;
                                volumeTrend.UsedSpace = UInt64.Parse(node2.Attributes["UsedSpace"].Value);
                                volumeTrend.UsedSpaceUnits = node2.Attributes["UsedSpaceUnits"].Value;
                                volumeTrend.DiskSizeGrowthLevel = UInt32.Parse(node2.Attributes["SizeGrowth_Level"].Value);
                                // DaysToCapacity is read only when SizeGrowth_Level is 1 or 2; at
                                // any other level the attribute may be absent and the field is set
                                // to 0. For example, level 2 with DaysToCapacity="45" stores 45,
                                // while level 0 stores 0 without looking at the attribute.
                                if (volumeTrend.DiskSizeGrowthLevel == 1 || volumeTrend.DiskSizeGrowthLevel == 2)
                                {
                                    volumeTrend.DaysToCapacity = UInt32.Parse(node2.Attributes["DaysToCapacity"].Value);
                                }
                                else
                                {
                                    volumeTrend.DaysToCapacity = 0;
                                }
                                volumeTrend.SplitIO_GrowthLevel = UInt32.Parse(node2.Attributes["SplitIO_Growth_Level"].Value);
                                volumeTrend.IO_ThroughputLevel = UInt32.Parse(node2.Attributes["IO_Throughput_Level"].Value);
                                volumeTrend.IO_ThroughputSpike = UInt32.Parse(node2.Attributes["Spike"].Value);
                                trendsAndAlertsVolumeList.Add(volumeTrend);
                            }
                        }
                        catch (Exception excp)
                        {
                            LogHelper.Log(excp, "TrendsAndAlerts-Volume-Xml Parsing");
                        }
                    }

                    // This CPU_Usage is a direct child of TrendsAndAlerts, separate from the one
                    // under ProcessesWithHighestResourceUsage.
                    XmlNode node = node1.SelectSingleNode("CPU_Usage");
                    if (node != null)
                    {
                        String excessiveStr = node.Attributes["Excessive"].Value;
                        // The comparison is exact and case-sensitive, so only the text true sets
                        // the flag; True or 1 leaves it false.
                        if (excessiveStr == "true")
                        {
                            ExcessiveCPUUsage = true;
                        }
                        else
                        {
                            ExcessiveCPUUsage = false;
                        }

                        XmlNodeList list2 = node.SelectNodes("Process");
                        if (list2.Count > 0)
                        {
                            try
                            {
                                for (int i = 0; i < list2.Count; ++i)
                                {
                                    XmlNode node2 = list2[i];
                                    TrCPU_Usage pr = new TrCPU_Usage();
                                    pr.Name = node2.Attributes["Name"].Value;
                                    pr.PeakPercentage = Single.Parse(node2.Attributes["PeakPercentage"].Value, new CultureInfo("en-us"));
                                    ExcessiveCpuUsageProcessList.Add(pr);
                                }
                            }
                            catch (Exception excp)
                            {
                                LogHelper.Log(excp, "TrendsAndAlerts-CPU_Usage-Xml Parsing");
                            }
                        }
                    }
                }
                // Each comparison is reversed (p2 against p1), giving descending order:
                // percentages 5, 40 and 12 end up as 40, 12, 5. List.Sort is not stable, so equal
                // values may change order. The file-type, trend and per-hour lists are not sorted
                // and keep document order.
                pwhru_cpu_UsageList.Sort(delegate(PR_CPU_Usage p1, PR_CPU_Usage p2) { return p2.Percentage.CompareTo(p1.Percentage); });
                pwhru_io_UsageList.Sort(delegate(IO_Usage p1, IO_Usage p2) { return p2.CumulativeIOs.CompareTo(p1.CumulativeIOs); });
                pwhru_splitIo_UsageList.Sort(delegate(SplitIO_Usage p1, SplitIO_Usage p2) { return p2.SplitIOs.CompareTo(p1.SplitIOs); });
            }   // lock (TelemetryDataLock)

            LogHelper.Log("After:  TelemetryManager.getTelemetryData(): TelemetryDataLock");

            // On the normal path the event is raised after the lock is released, so handlers can
            // take TelemetryDataLock from any thread without waiting on this method.
            TelemetryDataChanged();
        }
    };
};
