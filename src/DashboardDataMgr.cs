/*
 * Keeps one shared copy of dashboard statistics that arrive as XML replies over the RPC layer.
 * GetInstance creates the single instance. Its constructor subscribes getDashboardData to the
 * static RpcCommMgr.UIUpdate event, and RequestDashboardData asks for a report using day, hour and
 * peak filters. When a UIUpdate carries command 9626, the handler does four things in order: it
 * loads the XML, copies the first DashboardData element's values into the public fields, rebuilds
 * HourlyDataList from the Hour elements, and marks the data available. It then raises
 * OnUpdatedDashboardData so listeners can reread the fields.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace IxtaNex
{
    /// <summary>
    /// The fields are public and are overwritten in place by each parsed reply, so readers always
    /// see the latest reply rather than a snapshot.
    /// </summary>
    public class DashboardDataMgr
    {
        #region public members
        public int totalIOEliminatedPercent;
        public int readIOEliminatedPercent;
        public int writeIOEliminatedPercent;
        public int percentIOReads;
        public UInt64 ioEliminatedTotal;
        public UInt64 ioEliminatedRead;
        public UInt64 ioEliminatedWrite;
        public UInt64 totalMemorySize;
        public UInt64 current_SystemMemSize;
        public double ioResponseTime;
        public double ioResponseTimeMin;
        public double ioResponseTimeMax;
        public double Iops;
        public double IopsMin;
        public double IopsMax;
        public UInt64 throughputTotal;
        public UInt64 throughputPerSec;
        public UInt64 throughputPerSecMin;
        public UInt64 throughputPerSecMax;
        public UInt64 fragPreventedbyIntelliWrite;
        public UInt64 criticalFragEliminated;
        public UInt64 freeSpaceConsolidated;
        public UInt64 cacheHitIOCount;
        public UInt64 cacheHitIOSize;
        public int cacheHitPercent;
        public UInt64 avaiMemAvg;
        public UInt64 avaiMemMin;
        public UInt64 avaiMemMax;
        public UInt64 usedMemAvg;
        public UInt64 usedMemMin;
        public UInt64 usedMemMax;
        public UInt64 IOSavedCount;
        public int IOSavedPct;
        public UInt64 IOSavedTimeUSec;
        public int IOSavedTimePct;
        public UInt64 DBInitTimeGMT;
        public UInt64 DBInitTimeLocal;
        public UInt64 ProductStatus;
        public UInt64 DriverStatus;
        public UInt64 SystemStatus;

        /// <summary>
        /// Static, so listeners can attach without holding the instance. It is raised with a null
        /// sender and an empty EventArgs, so it carries no data and listeners must read the
        /// singleton's fields.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedDashboardData;

        /// <summary>
        /// The same list object is cleared and refilled on each parse, so a reference a caller
        /// keeps will show the new hours. It holds one entry per Hour element, in document order.
        /// </summary>
        public List<HourlyData> HourlyDataList = new List<HourlyData>();

        /// <summary>
        /// Becomes true after the first reply containing a DashboardData element has been parsed,
        /// and nothing here sets it back to false. It stays false while replies lack that element.
        /// </summary>
        private bool dashboardDataAvailable = false;
        public bool DashboardDataAvailable
        {
            get
            {
                return dashboardDataAvailable;
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Private so that only GetInstance creates an instance, which keeps a single UIUpdate
        /// subscription and avoids parsing each reply more than once.
        /// </summary>
        private DashboardDataMgr()
        {
            
            Diskeeper.Core.RpcCommMgr.UIUpdate += new Diskeeper.Core.UIUpdateEventHandler(getDashboardData);
        }
        /// <summary>
        /// Creates the instance lazily on the first call. Until then no handler is attached to
        /// UIUpdate, so replies that arrive earlier are not parsed by this class.
        /// </summary>
        public static DashboardDataMgr GetInstance()
        {
            if (_dashboardDataMgr == null)
            {
                _dashboardDataMgr = new DashboardDataMgr();
            }
            return _dashboardDataMgr;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Checks for subscribers first because invoking an event with no handlers attached would
        /// throw NullReferenceException.
        /// </summary>
        public static void DashboardDataChanged()
        {
            if (OnUpdatedDashboardData != null)
            {
                OnUpdatedDashboardData(null, new EventArgs());
            }
        }
        /// <summary>
        /// Only passes the filters through unchanged to RpcCommMgr. The fields do not change on
        /// return; they change later, when a UIUpdate with command 9626 reaches getDashboardData.
        /// </summary>
        public void RequestDashboardData(
            int dayType, 
            UInt64 startGMTTime, 
            UInt64 endGMTTime, 
            int hourType, 
            int startHour, 
            int endHour, 
            int peakType)
        {
            Diskeeper.Core.RpcCommMgr.GetInstance().RequestDashboardData(dayType, startGMTTime, endGMTTime, hourType, startHour, endHour, peakType);

        }
        #endregion
        #region protected methods

        /// <summary>
        /// Runs for every UIUpdate raised by RpcCommMgr, including replies to other commands, which
        /// the first check discards.
        /// </summary>
        protected void getDashboardData(Object sender, Diskeeper.Core.DkUIEventArgs e)
        {

            if (e.CmdId != 9626)
            {
                return;
            }
            XmlDocument xmlResult = new XmlDocument();
            // With no resolver, XmlDocument does not fetch external DTDs or entities referenced by
            // the reply text.
            xmlResult.XmlResolver = null;
            // Malformed text makes LoadXml throw XmlException, which leaves the handler before any
            // field, the list or the flag is changed.
            xmlResult.LoadXml(e.CmdXml);
            // The // path matches DashboardData at any depth. When several match, only the first
            // feeds the summary fields.
            XmlNodeList nodeListSummary = xmlResult.SelectNodes("//DashboardData");
            if (nodeListSummary.Count == 0)
            {
                // Without a DashboardData element the previous values, the hourly list and the
                // availability flag all stay as they were.
                return;
            }
            XmlNode node = nodeListSummary[0];

            // Each field is read from one child element by name. Some element names differ from
            // the field names, for example cur_sys_mem_size fills current_SystemMemSize and
            // mem_avail_AVG fills avaiMemAvg.
            totalIOEliminatedPercent = XmlHelper.GetXmlIntValue(node, "totalIOEliminatedPercent");
            readIOEliminatedPercent = XmlHelper.GetXmlIntValue(node, "readIOEliminatedPercent");
            writeIOEliminatedPercent = XmlHelper.GetXmlIntValue(node, "writeIOEliminatedPercent");

            ioEliminatedTotal = XmlHelper.GetXmlUInt64Value(node, "totalIOEliminated");
            ioEliminatedRead = XmlHelper.GetXmlUInt64Value(node, "readIOEliminated");
            ioEliminatedWrite = XmlHelper.GetXmlUInt64Value(node, "writeIOEliminated");

            totalMemorySize = XmlHelper.GetXmlUInt64Value(node, "totalMemorySize");
            current_SystemMemSize = XmlHelper.GetXmlUInt64Value(node, "cur_sys_mem_size");
            percentIOReads = XmlHelper.GetXmlIntValue(node, "percentIOReads");

            ioResponseTime = XmlHelper.GetXmlDoubleValue(node, "ioResponseTime");
            ioResponseTimeMin = XmlHelper.GetXmlDoubleValue(node, "ioResponseTimeMin");
            ioResponseTimeMax = XmlHelper.GetXmlDoubleValue(node, "ioResponseTimeMax");

            Iops = XmlHelper.GetXmlDoubleValue(node, "IOPS");
            IopsMin = XmlHelper.GetXmlDoubleValue(node, "IOPSMin");
            IopsMax = XmlHelper.GetXmlDoubleValue(node, "IOPSMax");

            throughputTotal = XmlHelper.GetXmlUInt64Value(node, "totalThroughput");
            throughputPerSec = XmlHelper.GetXmlUInt64Value(node, "throughputPerSec");
            throughputPerSecMin = XmlHelper.GetXmlUInt64Value(node, "throughputPerSecMin");
            throughputPerSecMax = XmlHelper.GetXmlUInt64Value(node, "throughputPerSecMax");

            this.fragPreventedbyIntelliWrite = XmlHelper.GetXmlUInt64Value(node, "fragPreventedbyIntelliWrite");
            this.criticalFragEliminated = XmlHelper.GetXmlUInt64Value(node, "criticalFragEliminated");
            this.freeSpaceConsolidated = XmlHelper.GetXmlUInt64Value(node, "freeSpaceConsolidated");

            this.cacheHitIOCount = XmlHelper.GetXmlUInt64Value(node, "cacheHitIOCount");
            this.cacheHitIOSize = XmlHelper.GetXmlUInt64Value(node, "cacheHitIOSize");
            this.cacheHitPercent = XmlHelper.GetXmlIntValue(node, "cacheHitPercent");

            this.avaiMemAvg = XmlHelper.GetXmlUInt64Value(node, "mem_avail_AVG");
            this.avaiMemMin = XmlHelper.GetXmlUInt64Value(node, "mem_avail_MIN");
            this.avaiMemMax = XmlHelper.GetXmlUInt64Value(node, "mem_avail_MAX");


            this.usedMemAvg = XmlHelper.GetXmlUInt64Value(node, "mem_used_AVG");
            this.usedMemMin = XmlHelper.GetXmlUInt64Value(node, "mem_used_MIN");
            this.usedMemMax = XmlHelper.GetXmlUInt64Value(node, "mem_used_MAX");

            this.IOSavedCount = XmlHelper.GetXmlUInt64Value(node, "IOSave_Count");
            this.IOSavedPct = XmlHelper.GetXmlIntValue(node, "IOSave_Pct");
            this.IOSavedTimeUSec = XmlHelper.GetXmlUInt64Value(node, "IOSave_Time_usec");
            this.IOSavedTimePct = XmlHelper.GetXmlIntValue(node, "IOSave_Time_Pct");

            this.DBInitTimeGMT = XmlHelper.GetXmlUInt64Value(node, "CTBT_tblinittime_gmt");
            this.DBInitTimeLocal = XmlHelper.GetXmlUInt64Value(node, "CTBT_tblinittime_local");

            this.ProductStatus = XmlHelper.GetXmlUInt64Value(node, "Product_Status");
            this.DriverStatus = XmlHelper.GetXmlUInt64Value(node, "Driver_Status");
            this.SystemStatus = XmlHelper.GetXmlUInt64Value(node, "System_Status");

            #region Hourly Data
            // Cleared before refilling so that hours from an earlier reply do not pile up with the
            // new ones.
            HourlyDataList.Clear();
            // Collects Hour elements under every DashboardData element at any depth, unlike the
            // summary fields, which come only from the first DashboardData.
            XmlNodeList nodeListHourlyData = xmlResult.SelectNodes("//DashboardData//Hour");           
            PopulateHourlyData(nodeListHourlyData);
            #endregion
            // The flag and the event come after every field and the list are filled, so a listener
            // reading them inside the event sees the whole new reply.
            dashboardDataAvailable = true;
            DashboardDataChanged();
        }

        #endregion

        /// <summary>
        /// SelectNodes returns nodes in document order, so HourlyDataList ends up in the same order
        /// as the Hour elements.
        /// </summary>
        void PopulateHourlyData(XmlNodeList hourlyNodeList)
        {
            foreach (XmlNode hourlyNode in hourlyNodeList)
            {
                AddSingleHour(hourlyNode);
            }
        }
        /// <summary>
        /// Reads only part of the summary's values for each hour, under the same element names;
        /// IOSave_Time_usec goes to iosSavedUSec. Each call appends one entry.
        /// </summary>
        void AddSingleHour(XmlNode hourNode)
        {
            HourlyData hourlyData = new HourlyData();
            hourlyData.readIOEliminatedPercent = XmlHelper.GetXmlIntValue(hourNode, "readIOEliminatedPercent");
            hourlyData.writeIOEliminatedPercent = XmlHelper.GetXmlIntValue(hourNode, "writeIOEliminatedPercent");
            hourlyData.IOEliminatedTotal = XmlHelper.GetXmlUInt64Value(hourNode, "totalIOEliminated");
            hourlyData.ioEliminatedRead = XmlHelper.GetXmlUInt64Value(hourNode, "readIOEliminated");
            hourlyData.ioEliminatedWrite = XmlHelper.GetXmlUInt64Value(hourNode, "writeIOEliminated");

            hourlyData.ioResponseTime = XmlHelper.GetXmlDoubleValue(hourNode, "ioResponseTime");

            hourlyData.availMemAvg = XmlHelper.GetXmlUInt64Value(hourNode, "mem_avail_AVG");
            hourlyData.usedMemAvg = XmlHelper.GetXmlUInt64Value(hourNode, "mem_used_AVG");

            hourlyData.fragPreventedbyIntelliWrite = XmlHelper.GetXmlUInt64Value(hourNode, "fragPreventedbyIntelliWrite");
            hourlyData.percentIOReads = XmlHelper.GetXmlIntValue(hourNode, "percentIOReads");

            hourlyData.throughputTotal = XmlHelper.GetXmlUInt64Value(hourNode, "totalThroughput");
            hourlyData.throughputPerSec = XmlHelper.GetXmlUInt64Value(hourNode, "throughputPerSec");

            hourlyData.cacheHitIOCount = XmlHelper.GetXmlUInt64Value(hourNode, "cacheHitIOCount");
            hourlyData.cacheHitIOSize = XmlHelper.GetXmlUInt64Value(hourNode, "cacheHitIOSize");

            hourlyData.iops = XmlHelper.GetXmlDoubleValue(hourNode, "IOPS");
            hourlyData.iosSavedUSec = XmlHelper.GetXmlUInt64Value(hourNode, "IOSave_Time_usec");
            
            HourlyDataList.Add(hourlyData);
        }
        /// <summary>
        /// Holds the singleton and stays null until GetInstance first runs.
        /// </summary>
        private static DashboardDataMgr _dashboardDataMgr = null;
    }
}
