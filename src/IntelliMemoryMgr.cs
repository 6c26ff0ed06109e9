/*
 * Keeps one shared instance that asks the local service for cache history and enabled state
 * through DK_NetAPI.SendRequest, registering a callback with CommManager under each returned
 * request id. The history callback decodes the UTF-16 XML reply, rebuilds an eight-day by 24-hour
 * table, and derives present-day figures from slot 0 and seven-day figures from slots 1 to 7.
 * These land in public fields and two lists, all reset under intelliMemoryDataLock, and static
 * events announce each finished reply. The fragment and lifespan methods read totals set during
 * that pass, so before a reply has been processed they work from zeros.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

using Diskeeper.Core;

namespace IxtaNex
{
    public class IntelliMemoryMgr
    {
        /// <summary>
        /// Raised with a null sender after every reply handled by getIntelliMemoryData, whether it
        /// succeeded, failed or carried no data. Handlers must check the fields and
        /// IntelliMemoryDataStatus themselves.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedIntelliMemoryData;
        /// <summary>
        /// Raised after each enabled-state reply, whatever its status.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedIntelliMemoryEnabledState;
            
        /// <summary>
        /// Present-day results, computed from slot 0 of the day table. All are zeroed at the start
        /// of each reply with status 0, so a value of 0 can also mean its divisor was zero.
        /// </summary>
        public int AveIOTimeImp = 0;
        public int AveIOThrouputImp = 0;
        public long AveIOTimes = 0;
        public long AveIOThroughput = 0;
        public long AveIOPerSec = 0;
        public int AveWLCapImp = 0;
        public long AveWLCap = 0;

        /// <summary>
        /// Seven-day counterparts, computed from slots 1 to 7 with the same formulas but using the
        /// seven-day I/O time total.
        /// </summary>
        public int AveIOTimeImp7Day = 0;
        public int AveIOThrouputImp7Day = 0;
        public long AveIOTimes7Day = 0;
        public long AveIOThroughput7Day = 0;
        public long AveIOPerSec7Day = 0;
        public int AveWLCapImp7Day = 0;
        public long AveWLCap7Day = 0;

        /// <summary>
        /// Read counts split into cache hits and the remainder served by the drive, which is the
        /// read count minus hits, clamped at 0.
        /// </summary>
        public long IOReadFromCache = 0;
        public long IOReadFromDrive = 0;
        public long IOReadFromCache7Day = 0;
        public long IOReadFromDrive7Day = 0;

        /// <summary>
        /// Set to true as soon as a reply with status 0 arrives, before the XML is checked. Nothing
        /// here sets it back to false, so it can be true while all figures are zero.
        /// </summary>
        private bool intelliMemoryDataAvailable = false;
        public bool IntelliMemoryDataAvailable { get { return intelliMemoryDataAvailable; } }
        /// <summary>
        /// Starts true and turns false only when an enabled-state reply carries the
        /// feature-disabled status; nothing here sets it back to true.
        /// </summary>
        private bool _intelliMemoryAvailable = true;
        public bool IsAvailable { get { return _intelliMemoryAvailable; } }

        /// <summary>
        /// Both lists are returned by reference and are cleared and refilled while
        /// intelliMemoryDataLock is held, so readers should hold the same lock while iterating.
        /// After a full parse, the capacity list has one entry for each of slots 1 to 7. The read
        /// list has 24 entries per day, 168 in all, in day-then-hour order.
        /// </summary>
        private List<IMWorkloadCap> _inceaCapList = new List<IMWorkloadCap>();
        private List<IMSysReadActData> _sysReadActList = new List<IMSysReadActData>();
        public List<IMSysReadActData> ReadActivityList { get { return _sysReadActList; } }
        public List<IMWorkloadCap> WorkloadCapacityList { get { return _inceaCapList; } }

        /// <summary>
        /// Reset to the invalid state when a history request is sent and replaced by the reply's
        /// status when the callback runs. It therefore reads invalid while a reply is pending or
        /// after a failed send.
        /// </summary>
        private uint intelliMemoryDataStatus = ConstantAPP_STATUS._STATUS_INVALID_STATE;
        public uint IntelliMemoryDataStatus { get { return intelliMemoryDataStatus; } }

        /// <summary>
        /// Guards the reset-and-rebuild of every figure and list in getIntelliMemoryData; it is
        /// public, so readers can take it too.
        /// </summary>
        public object intelliMemoryDataLock = new object();

        private XmlDocument configXmlDoc = new XmlDocument();

        private static IntelliMemoryMgr _intelliMemoryMgr = null;
        /// <summary>
        /// Day table: slot 0 holds the present day and slots 1 to 7 the past days, each with 24
        /// hour entries indexed by hour.
        /// </summary>
        private List<ImDayData> _imDataList = new List<ImDayData>();

        /// <summary>
        /// Total I/Os minus cache read hits for each window. It stays 0 unless I/Os exceed hits,
        /// and it is the divisor in getFragElimImprovement.
        /// </summary>
        private long _totalIOToDisk = 0;
        private long _totalIOToDisk7Day = 0;
        /// <summary>
        /// Sum of the write and read I/O time attributes from TlIoData, used as C in the logged
        /// formulas.
        /// </summary>
        private long _totalIOTime = 0;
        private long _totalIOTime7Day = 0;
        /// <summary>
        /// Read plus write counts for each window, the denominator of getImprovedDriveLifespan's
        /// cache percentage.
        /// </summary>
        private long _totalIOs = 0;
        private long _totalIOs7Day = 0;

        private IntelliMemoryMgr()
        {
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object afterwards.
        /// </summary>
        public static IntelliMemoryMgr GetInstance()
        {
            if (_intelliMemoryMgr == null)
            {
                _intelliMemoryMgr = new IntelliMemoryMgr();
            }

            return _intelliMemoryMgr;
        }

        public static void IntelliMemoryDataChanged()
        {
            // The null check avoids invoking an event with no subscribers, which would throw.
            if (OnUpdatedIntelliMemoryData != null)
            {
                OnUpdatedIntelliMemoryData(null, new EventArgs());
            }
        }

        public static void IntelliMemoryEnabledStateChanged()
        {
            if (OnUpdatedIntelliMemoryEnabledState != null)
            {
                OnUpdatedIntelliMemoryEnabledState(null, new EventArgs());
            }
        }

        /// <summary>
        /// Sends an empty request whose header selects the status query. On send status 0,
        /// CommManager routes the reply to getIntelliMemoryEnabledState through the request id. Any
        /// other status is only logged and no event is raised, so subscribers hear nothing.
        /// </summary>
        public void RequestIntelliMemoryEnabledState()
        {
            int status;
            ulong requestId;//in/out

            StringBuilder httpHeader = new StringBuilder("IntelliMemory-Status"); //in
            StringBuilder destURL = new StringBuilder("/localnet/DKService/IntelliMemory");
            Encoding enc = System.Text.Encoding.Unicode;
            // Encoding an empty string yields a zero-length array, so the request carries no body
            // and dataSize is 0.
            Byte[] data = enc.GetBytes("");
            uint dataSize = (uint)data.Length;

            status = DK_NetAPI.SendRequest(destURL, httpHeader, new StringBuilder("text/xml"), dataSize, data, out requestId);
            if (status == 0)
            {
                CommManager commMgr = CommManager.GetInstance();
                commMgr.AddCallBackFunc(requestId, new Action1(getIntelliMemoryEnabledState));
            }
            else
            {
                LogHelper.Log("RequestIntelliMemoryEnabledState Status: " + status);
            }
        }

        /// <summary>
        /// Same send pattern as the status request, but with the history header and
        /// getIntelliMemoryData as the callback.
        /// </summary>
        public void RequestIntelliMemoryData()
        {
            int status;
            ulong requestId;//in/out

            StringBuilder httpHeader = new StringBuilder("IntelliMemory-History"); //in
            StringBuilder destURL = new StringBuilder("/localnet/DKService/IntelliMemory");

            // Marks the data as pending before sending; if the send fails it stays invalid because
            // no callback is registered.
            intelliMemoryDataStatus = ConstantAPP_STATUS._STATUS_INVALID_STATE;

            Encoding enc = System.Text.Encoding.Unicode;
            Byte[] data = enc.GetBytes("");
            uint dataSize = (uint)data.Length;

            status = DK_NetAPI.SendRequest(destURL, httpHeader, new StringBuilder("text/xml"), dataSize, data, out requestId);
            if (status == 0)
            {
                CommManager commMgr = CommManager.GetInstance();
                commMgr.AddCallBackFunc(requestId, new Action1(getIntelliMemoryData));
            }
            else
            {
                LogHelper.Log("RequestIntelliMemoryData Status: " + status);
            }
        }

        /// <summary>
        /// Feeds a saved reply file through the same callback with status 0. Any read error yields
        /// an empty string, which the callback treats as an empty reply: all data is cleared and
        /// the update event is raised. The text is re-encoded as UTF-16 because the callback
        /// decodes with that encoding.
        /// </summary>
        private void GetDataFromHistoryDataFile(string path)
        {
            string xmlString;

            try
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    xmlString = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                xmlString = String.Empty;
            }

            getIntelliMemoryData(0, System.Text.Encoding.Unicode.GetBytes(xmlString));
        }

        /// <summary>
        /// Fills the present-day and seven-day fields with fixed values and appends 168
        /// read-activity entries and 7 capacity entries, without clearing the lists first or taking
        /// the lock. Each read entry grows with hour i and day j; for example, j = 0 and i = 0 give
        /// 1000 cache reads and 800 drive reads. Capacities run 10, 15, and so on up to 40.
        /// </summary>
        private void GetDummyData()
        {
            AveIOTimeImp = 22;
            AveIOThrouputImp = 33;
            AveIOTimes = 5000;
            AveIOThroughput = 1600000;
            AveIOPerSec = 600000;
            IOReadFromCache = 1234567890;
            IOReadFromDrive = 2469135780;

            AveIOTimeImp7Day = 66;
            AveIOThrouputImp7Day = 99;
            AveIOTimes7Day = 15000;
            AveIOThroughput7Day = 4800000;
            AveIOPerSec7Day = 1800000;
            IOReadFromCache7Day = 3703703670;
            IOReadFromDrive7Day = 7407407340;

            int i = 0;
            int j = 0;
            IMSysReadActData readAct = null;
            IMWorkloadCap cap = null;

            ulong x = 500;
            ulong y = 400;
            for (j = 0; j < 7; j++)
            {
                for (i = 0; i < 24; i++)
                {
                    readAct = new IMSysReadActData();
                    readAct.numIOsFromCache = x + (ulong)(500 * (i + 1 + j));
                    readAct.numIOsFromDrive = y + (ulong)(400 * (i + 1 + j));
                    _sysReadActList.Add(readAct);
                }
            }

            for (i = 0; i < 7; i++)
            {
                cap = new IMWorkloadCap();
                cap.inceasedCap = (ulong)(10 + i * 5);
                _inceaCapList.Add(cap);
            }

            IntelliMemoryDataChanged();
        }

        /// <summary>
        /// Only the feature-disabled status changes availability. Any other status, including an
        /// error, leaves the flag as it was, and the event is raised in every case.
        /// </summary>
        protected void getIntelliMemoryEnabledState(int status, object xmldata)
        {
            if (status == ConstantAPP_STATUS._STATUS_FEATURE_DISABLED)
            {
                _intelliMemoryAvailable = false;
            }

            IntelliMemoryEnabledStateChanged();
        }

        /// <summary>
        /// A nonzero status is recorded and announced without touching the existing figures, so
        /// consumers keep seeing the previous results. Status 0 clears everything under the lock
        /// and then rebuilds it from the XML. Any early exit leaves the figures and both lists at
        /// their cleared values.
        /// </summary>
        protected void getIntelliMemoryData(int status, object xmldata)
        {
            intelliMemoryDataStatus = (uint)status;
            if (status != 0)
            {
                IntelliMemoryDataChanged();
                return;
            }

            intelliMemoryDataAvailable = true;
            LogHelper.Log("Before: IntelliMemoryMgr.getIntelliMemoryData(): intelliMemoryDataLock");
            // Everything up to the event call runs with the lock held, so handlers invoked here
            // run with it held. Because Monitor locks are re-entrant, a handler on this thread can
            // take it again.
            lock (intelliMemoryDataLock)
            {
                LogHelper.Log("In:     IntelliMemoryMgr.getIntelliMemoryData(): intelliMemoryDataLock");
                _inceaCapList.Clear();
                _sysReadActList.Clear();
                // The day table must be emptied here because fillupEmptyData, called during
                // parsing, appends eight new days rather than replacing existing ones.
                clearDataList();

                AveIOTimeImp = 0;
                AveIOThrouputImp = 0;
                AveIOTimes = 0;
                AveIOThroughput = 0;
                AveIOPerSec = 0;
                AveWLCapImp = 0;
                AveWLCap = 0;

                AveIOTimeImp7Day = 0;
                AveIOThrouputImp7Day = 0;
                AveIOTimes7Day = 0;
                AveIOThroughput7Day = 0;
                AveIOPerSec7Day = 0;
                AveWLCapImp7Day = 0;
                AveWLCap7Day = 0;

                IOReadFromCache = 0;
                IOReadFromDrive = 0;
                IOReadFromCache7Day = 0;
                IOReadFromDrive7Day = 0;

                _totalIOToDisk = 0;
                _totalIOToDisk7Day = 0;
                _totalIOTime = 0;
                _totalIOTime7Day = 0;
                _totalIOs = 0;
                _totalIOs7Day = 0;

                Encoding enc = System.Text.Encoding.Unicode;
                // The reply object is expected to be a byte array of UTF-16 text; any other type
                // makes this cast throw.
                string xml = enc.GetString((byte[])xmldata);
                if (xml.Length == 0)
                {
                    LogHelper.Log("IntelliMemoryData XML empty. Exiting intelliMemoryDataLock");
                    IntelliMemoryDataChanged();
                    return;
                }

                string xmlstr = xml.Replace("\r\n", "");
                XmlDocument imXmlDoc = new XmlDocument();
                try
                {
                    // Malformed XML is logged and announced with all figures left at zero.
                    imXmlDoc.LoadXml(xmlstr);
                }
                catch (Exception ex)
                {
                    LogHelper.Log(ex, "getIntelliMemoryData-Xml Loading");
                    IntelliMemoryDataChanged();
                    return;
                }

                // A parse failure can leave the day table partly filled, but
                // calculatePerformanceData is skipped, so the figures stay zero and both lists
                // stay empty.
                if (ParseXmlString(imXmlDoc) == false)
                {
                    IntelliMemoryDataChanged();
                    return;
                }

                // Must run after parsing, since it reads the day table and the I/O time totals
                // that ParseXmlString set.
                calculatePerformanceData();

                LogHelper.Log("After:  IntelliMemoryMgr.getIntelliMemoryData(): intelliMemoryDataLock");

                IntelliMemoryDataChanged();
            }
        }

        /// <summary>
        /// Returns false when a required attribute is missing or unparsable. The caught exception
        /// stops processing at that point, so days already parsed keep their values. A missing
        /// TlIoData or WeeklyStats node is not an error: the I/O times stay 0 and the day table
        /// keeps only fresh entries.
        /// </summary>
        private bool ParseXmlString(XmlDocument imXmlDoc)
        {
            bool isSuccess = true;
            int dayTh = 0;
            int hour = 0;
            XmlNodeList daylist;
            XmlNodeList hourlist;
            ImDayData imDayData;
            ImHourData imHourData;

            XmlNode xmlNode;
            ulong totalTimeOfIOPresentDay = 0;
            ulong totalTimeOfIOPresentDayWriteIO = 0;
            ulong totalTimeOfIOPast7Day = 0;
            ulong totalTimeOfIOPast7DayWriteIO = 0;

            xmlNode = imXmlDoc.SelectSingleNode("//TlIoData");
            if (xmlNode != null)
            {
                try
                {
                    // Once the node exists, each attribute is required. A missing one makes the
                    // indexer return null and the Value access throw, which is logged and marks
                    // the parse as failed.
                    totalTimeOfIOPresentDayWriteIO = ulong.Parse(xmlNode.Attributes["TotalTimeOfWriteIOToday"].Value);
                    totalTimeOfIOPresentDay = ulong.Parse(xmlNode.Attributes["TotalTimeOfReadIOToday"].Value);
                    totalTimeOfIOPast7DayWriteIO = ulong.Parse(xmlNode.Attributes["TotalTimeOfWriteIOPast7Days"].Value);
                    totalTimeOfIOPast7Day = ulong.Parse(xmlNode.Attributes["TotalTimeOfReadIOPast7Days"].Value);

                    // The unsigned sums are cast to long; each total combines write and read time.
                    _totalIOTime = (long)(totalTimeOfIOPresentDayWriteIO + totalTimeOfIOPresentDay);
                    _totalIOTime7Day = (long)(totalTimeOfIOPast7DayWriteIO + totalTimeOfIOPast7Day);
                }
                catch (Exception ex)
                {
                    LogHelper.Log(ex, "Telemetry I/O time-Xml Parsing");
                    isSuccess = false;
                }
            }

            XmlNode weeklyStats = null;
            try
            {
                weeklyStats = imXmlDoc.SelectSingleNode("//WeeklyStats");
            }
            catch (Exception ex)
            {
                LogHelper.Log(ex, "IntelliMemory-Xml Parsing");                
                isSuccess = false;
                weeklyStats = null;
            }

            // Runs before the day loop and regardless of WeeklyStats, so the table always has 8
            // days of 24 hours. This lets calculatePerformanceData index slot 0 and loop over
            // slots 1 to 7.
            fillupEmptyData();
            if (weeklyStats != null)
            {
                // The leading // starts the search from the document root, so this matches Day
                // elements anywhere in the document, not only under WeeklyStats.
                daylist = weeklyStats.SelectNodes("//Day");

                if (daylist.Count > 0)
                {
                    try
                    {
                        for (int i = 0; i < daylist.Count; i++)
                        {
                            xmlNode = daylist[i];
                            dayTh = int.Parse(xmlNode.Attributes["Num"].Value);
                            // Day numbers 0 to 7 map directly to table slots and larger numbers
                            // are skipped. A negative number makes the indexer throw, ending the
                            // parse as a failure.
                            if (dayTh <= 7)
                            {
                                imDayData = _imDataList[dayTh];
                                // Every child node is read as an hour entry, so each must carry
                                // Hour and all eight counter attributes or the parse fails.
                                hourlist = xmlNode.ChildNodes;
                                for (int j = 0; j < hourlist.Count; j++)
                                {
                                    xmlNode = hourlist[j];
                                    hour = int.Parse(xmlNode.Attributes["Hour"].Value);
                                    // Hours above 23 are ignored. The remove-then-insert replaces
                                    // slot hour in place, keeping 24 entries, and a repeated hour
                                    // overwrites the earlier one.
                                    if (hour <= 23)
                                    {
                                        imHourData = new ImHourData();
                                        imHourData.hour = (uint)hour;
                                        imHourData.writeSize = ulong.Parse(xmlNode.Attributes["WriteSize"].Value);
                                        imHourData.writeCount = ulong.Parse(xmlNode.Attributes["WriteCount"].Value);
                                        imHourData.readSize = ulong.Parse(xmlNode.Attributes["ReadSize"].Value);
                                        imHourData.readCount = ulong.Parse(xmlNode.Attributes["ReadCount"].Value);
                                        imHourData.cacheWriteSize = ulong.Parse(xmlNode.Attributes["CacheWriteSize"].Value);
                                        imHourData.cacheWriteCount = ulong.Parse(xmlNode.Attributes["CacheWriteCount"].Value);
                                        imHourData.cacheReadSize = ulong.Parse(xmlNode.Attributes["CacheReadSize"].Value);
                                        imHourData.cacheReadCount = ulong.Parse(xmlNode.Attributes["CacheReadCount"].Value);

                                        imDayData.imHourDataList.RemoveAt(hour);
                                        imDayData.imHourDataList.Insert(hour, imHourData);
                                    }
                                }

                                // imDayData is the object already at this slot, so this puts it
                                // back at the same index and leaves the table unchanged.
                                _imDataList.RemoveAt(dayTh);
                                _imDataList.Insert(dayTh, imDayData);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Log(ex, "IntelliMemory-Xml Parsing");                        
                        isSuccess = false;
                    }
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Derives all figures in two passes over the day table: first over slot 0, then over slots
        /// 1 to 7. Each pass divides total I/O time and sizes by I/O counts and totals to get
        /// averages and percentages. The second pass also fills the read-activity and capacity
        /// lists. Every division is guarded, so a zero divisor leaves its target at the 0 set in
        /// getIntelliMemoryData.
        /// </summary>
        private void calculatePerformanceData()
        {
            ImHourData imHourData;
            IMSysReadActData readAct;
            IMWorkloadCap cap;
            // This local shadows the field of the same name; the field is written only through
            // this. further down.
            long IOReadFromCache = 0;
            long totalReadIOs = 0;
            long totalIOs = 0;
            long prevTotalIos = 0;
            long totalIOSize = 0;
            long totalIOSizeFromCache = 0;
            long totalElapsedTime = 0;
            int startHourCalForImpr = 0;
            int startHourOfPresentDay = 0;
            int startDay = 0;
            int startDayCalForImpr = 0;
            int i = 0;
            int j = 0;

            // for present day

            long totalIOSizeOnTheDay = 0;
            long totalIOSizeFromCacheOnTheDay = 0;
            long totalIOsOfPresentDay = 0;
            long totalIOAveTime = 0;
            long AveIOTimesOnTheDay = 0;

            // Present-day pass over slot 0. prevTotalIos is overwritten with the running hit count
            // each hour, so after the loop it equals the day's total cache read hits (B).
            List<ImHourData> imHourDataList = _imDataList[0].imHourDataList;
            for (i = 0; i < imHourDataList.Count; i++)
            {
                imHourData = imHourDataList[i];
                totalReadIOs += (long)imHourData.readCount;
                IOReadFromCache += (long)imHourData.cacheReadCount;
                totalIOs += (long)(imHourData.readCount + imHourData.writeCount);
                prevTotalIos = IOReadFromCache;
                totalIOSize += (long)(imHourData.readSize + imHourData.writeSize);
                totalIOSizeFromCache += (long)imHourData.cacheReadSize;
                // Counts the all-zero hours that come before the first hour with any activity. If
                // hours 0 to 5 are empty and hour 6 has data, startHourOfPresentDay ends at 6;
                // with no activity at all it reaches 24.
                if (startHourCalForImpr == 0)
                {
                    if (imHourData.cacheWriteCount == 0 && imHourData.cacheReadCount == 0 &&
                        imHourData.readCount == 0 && imHourData.writeCount == 0 &&
                        imHourData.readSize == 0 && imHourData.writeSize == 0 &&
                        imHourData.cacheReadSize == 0 && imHourData.cacheWriteSize == 0)
                    {
                        startHourOfPresentDay++;
                    }
                    else
                    {
                        startHourCalForImpr = 1;
                    }
                }
            }

            // The Day parts cancel, leaving the current time of day minus startHourOfPresentDay
            // hours. At 14:30:00 with a start hour of 6 this gives 52200 - 21600 = 30600 seconds.
            // A start hour later than now gives a negative value, and throughput is then not set.
            TimeSpan timespan = new TimeSpan(DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond);
            TimeSpan timespan1 = new TimeSpan(DateTime.Now.Day, startHourOfPresentDay, 0, 0, 0);
            totalElapsedTime = (long)(timespan.TotalSeconds - timespan1.TotalSeconds);
            this.IOReadFromCache = IOReadFromCache;
            this.IOReadFromDrive = totalReadIOs - IOReadFromCache;
            if (this.IOReadFromDrive < 0) this.IOReadFromDrive = 0;

            totalIOSizeOnTheDay = totalIOSize - totalIOSizeFromCache;
            // X is total I/O time over all I/Os, Y is all I/Os minus cache hits, and Z is total
            // time over Y. With C = 1000, A = 100 and B = 20, this gives X = 10, Y = 80 and Z =
            // 12. The time improvement below is then 100 * 12 / 10 - 100 = 20.
            if (totalIOs > 0) totalIOAveTime = _totalIOTime / totalIOs;
            totalIOsOfPresentDay = totalIOs - prevTotalIos;
            if (totalIOsOfPresentDay > 0) AveIOTimesOnTheDay = _totalIOTime / totalIOsOfPresentDay;
            if (totalIOAveTime > 0) AveIOTimeImp = (int)(100 * AveIOTimesOnTheDay / totalIOAveTime) - 100;
            // Cache read size as a percentage of the non-cache size; E = 25 and D = 100 give W =
            // 75 and a result of 33.
            if (totalIOSizeOnTheDay > 0) AveIOThrouputImp = (int)((100 * totalIOSizeFromCache) / totalIOSizeOnTheDay);
            AveIOTimes = totalIOAveTime;
            // Total size divided by the elapsed seconds computed above.
            if (totalElapsedTime > 0) AveIOThroughput = totalIOSize / totalElapsedTime;
            // Inverse of the average I/O time scaled by one million; X = 10 gives 100000.
            if (AveIOTimes > 0) AveIOPerSec = 1000000 / AveIOTimes;
            // Otherwise it keeps the 0 from the reset, and getFragElimImprovement then returns 0.
            if (totalIOs > IOReadFromCache) { _totalIOToDisk = totalIOs - IOReadFromCache; }
            // Share of all transferred size that was cache read size; E = 25 of D = 100 gives 25.
            if (totalIOSize > 0) AveWLCapImp = (int)(100 * totalIOSizeFromCache / totalIOSize);
            // Computes D * 1,000,000 / C in an order that avoids overflow. Multiplying first keeps
            // the most precision and is used while D stays below long.MaxValue / 1,000,000. Larger
            // sizes multiply by 1000 before dividing, and sizes above long.MaxValue / 1000 divide
            // first. With D = 5 and C = 2 the first form gives 2500000, while dividing first would
            // give 2000000.
            if (_totalIOTime > 0)
            {
                if (totalIOSize > long.MaxValue / (1000 * 1000))
                {
                    if (totalIOSize > long.MaxValue / 1000)
                        AveWLCap = totalIOSize / _totalIOTime * 1000 * 1000;
                    else
                        AveWLCap = totalIOSize * 1000 / _totalIOTime * 1000;
                }
                else
                    AveWLCap = totalIOSize * 1000 * 1000 / _totalIOTime;
            }

            // Kept for getImprovedDriveLifespan, which divides the cache hits by it.
            _totalIOs = totalIOs;
                        

            LogHelper.Log("A = Total I/Os: " + totalIOs);
            LogHelper.Log("B = Total Read cache hits: " + IOReadFromCache);
            LogHelper.Log("C = Total I/O Time: " + _totalIOTime);
            LogHelper.Log("D = Total I/O size: " + totalIOSize);
            LogHelper.Log("E = Total Read Cache size: " + totalIOSizeFromCache);
            LogHelper.Log("F = Elapsed time(not I/O time): " + totalElapsedTime);
            LogHelper.Log("W = D - E: " + totalIOSizeOnTheDay);
            LogHelper.Log("X = C/A: " + totalIOAveTime);
            LogHelper.Log("Y = A - B: " + totalIOsOfPresentDay);
            LogHelper.Log("Z = C/Y: " + AveIOTimesOnTheDay);
            LogHelper.Log("startHour: " + startHourOfPresentDay);

            //reset for 7days
            IOReadFromCache = 0;
            // All accumulators restart, together with the local hit count above, because the
            // seven-day pass sums afresh over slots 1 to 7.
            totalReadIOs = 0;
            totalIOs = 0;
            prevTotalIos = 0;
            totalIOSize = 0;
            totalIOSizeFromCache = 0;
            totalElapsedTime = 0;

            totalIOSizeOnTheDay = 0;
            totalIOSizeFromCacheOnTheDay = 0;
            totalIOsOfPresentDay = 0;
            totalIOAveTime = 0;
            AveIOTimesOnTheDay = 0;

            long totalSizeForImpr = 0;

            // Seven-day pass over slots 1 to 7: the overall totals accumulate across every day,
            // while the per-day size totals restart for each day. Each hour adds one read-activity
            // entry, giving 168 in day-then-hour order.
            for (i = 1; i < _imDataList.Count; i++ )
            {
                totalIOSizeOnTheDay = 0;
                totalIOSizeFromCacheOnTheDay = 0;
                totalSizeForImpr = 0;
                imHourDataList = _imDataList[i].imHourDataList;

                for (j = 0; j < imHourDataList.Count; j++)
                {
                    imHourData = imHourDataList[j];
                    totalReadIOs += (long)imHourData.readCount;
                    IOReadFromCache += (long)imHourData.cacheReadCount;
                    totalIOs += (long)(imHourData.readCount + imHourData.writeCount);
                    prevTotalIos = IOReadFromCache;
                    totalIOSize += (long)(imHourData.readSize + imHourData.writeSize);
                    totalIOSizeFromCache += (long)imHourData.cacheReadSize;

                    totalIOSizeOnTheDay += (long)(imHourData.readSize + imHourData.writeSize);
                    totalIOSizeFromCacheOnTheDay += (long)imHourData.cacheReadSize;

                    readAct = new IMSysReadActData();
                    readAct.numIOsFromCache = imHourData.cacheReadCount;
                    // When hits equal or exceed the read count, the drive count is left as
                    // constructed, which also avoids unsigned wrap-around.
                    if(imHourData.readCount > imHourData.cacheReadCount)
                    {
                        readAct.numIOsFromDrive = imHourData.readCount - imHourData.cacheReadCount;
                    }
                    _sysReadActList.Add(readAct);
                }

                // The per-day capacity gain is cache read size times 100 over the day's non-cache
                // size. A day with size 400 and cache size 100 gives 100 * 100 / 300 = 33, and a
                // zero or negative remainder gives 0.
                totalIOSizeOnTheDay -= totalIOSizeFromCacheOnTheDay;
                totalSizeForImpr = totalIOSizeOnTheDay;
                cap = new IMWorkloadCap();
                if (totalSizeForImpr > 0)
                {
                    cap.inceasedCap = (ulong)(totalIOSizeFromCacheOnTheDay * 100 / totalSizeForImpr);
                }
                else
                {
                    cap.inceasedCap = 0;
                }
                _inceaCapList.Add(cap);
            }

            // Walks from the highest slot down to 1, counting consecutive days at that end whose
            // 24 hours are all empty; the first day with any activity stops the count. The counter
            // reused from the present-day pass here counts every empty hour in the day, not just
            // the leading ones.
            for (i = _imDataList.Count-1; i > 0; i--)
            {
                startHourOfPresentDay = 0;

                imHourDataList = _imDataList[i].imHourDataList;

                for (j = 0; j < imHourDataList.Count; j++)
                {
                    imHourData = imHourDataList[j];
                    if (startDayCalForImpr == 0)
                    {
                        if (imHourData.cacheWriteCount == 0 && imHourData.cacheReadCount == 0 &&
                            imHourData.readCount == 0 && imHourData.writeCount == 0 &&
                            imHourData.readSize == 0 && imHourData.writeSize == 0 &&
                            imHourData.cacheReadSize == 0 && imHourData.cacheWriteSize == 0)
                        {
                            startHourOfPresentDay++;
                        }
                    }
                }

                if (startDayCalForImpr == 0)
                {
                    if (startHourOfPresentDay == 24)
                    {
                        startDay++;
                    }
                    else
                    {
                        startDayCalForImpr = 1;
                    }
                }

            }

            // Counts the days from the first active one. If slots 7 and 6 are empty and slot 5 has
            // data, startDay is 2 and this gives 5 days, 432000 seconds. With all seven empty it
            // is 0, and throughput is skipped.
            TimeSpan span = new TimeSpan(7 - startDay, 0, 0, 0, 0);
            totalElapsedTime = (long)span.TotalSeconds;
            IOReadFromCache7Day = IOReadFromCache;
            this.IOReadFromDrive7Day = totalReadIOs - IOReadFromCache;
            if (this.IOReadFromDrive7Day < 0) this.IOReadFromDrive7Day = 0;

            totalIOSizeOnTheDay = totalIOSize - totalIOSizeFromCache;
            // Same formulas as the present-day pass, using the seven-day I/O time total.
            if (totalIOs > 0) totalIOAveTime = _totalIOTime7Day / totalIOs;
            totalIOsOfPresentDay = totalIOs - prevTotalIos;
            if (totalIOsOfPresentDay > 0) AveIOTimesOnTheDay = _totalIOTime7Day / totalIOsOfPresentDay;
            if (totalIOAveTime > 0) AveIOTimeImp7Day = (int)(100 * AveIOTimesOnTheDay / totalIOAveTime) - 100;
            if (totalIOSizeOnTheDay > 0) AveIOThrouputImp7Day = (int)((100 * totalIOSizeFromCache) / totalIOSizeOnTheDay);
            AveIOTimes7Day = totalIOAveTime;
            if (totalElapsedTime > 0) AveIOThroughput7Day = totalIOSize / totalElapsedTime;
            if (AveIOTimes7Day > 0) AveIOPerSec7Day = 1000000 / AveIOTimes7Day;
            if (totalIOs > IOReadFromCache) { _totalIOToDisk7Day = totalIOs - IOReadFromCache; }
            if (totalIOSize > 0) AveWLCapImp7Day = (int)(100 * totalIOSizeFromCache / totalIOSize);
            if (_totalIOTime7Day > 0)
            {
                if (totalIOSize > long.MaxValue / (1000 * 1000))
                {
                    if (totalIOSize > long.MaxValue / 1000)
                        AveWLCap7Day = totalIOSize / _totalIOTime7Day * 1000 * 1000;
                    else
                        AveWLCap7Day = totalIOSize * 1000 / _totalIOTime7Day * 1000;
                }
                else
                    AveWLCap7Day = totalIOSize * 1000 * 1000 / _totalIOTime7Day;
            }

            _totalIOs7Day = totalIOs;

            LogHelper.Log("A = Total I/Os - 7Day: " + totalIOs);
            LogHelper.Log("B = Total Read cache hits - 7Day: " + IOReadFromCache);
            LogHelper.Log("C = Total I/O Time - 7Day: " + _totalIOTime7Day);
            LogHelper.Log("D = Total I/O size - 7Day: " + totalIOSize);
            LogHelper.Log("E = Total Read Cache size - 7Day: " + totalIOSizeFromCache);
            LogHelper.Log("F = Elapsed time(not I/O time) - 7Day: " + totalElapsedTime);
            LogHelper.Log("W = D - E - 7Day: " + totalIOSizeOnTheDay);
            LogHelper.Log("X = C/A - 7Day: " + totalIOAveTime);
            LogHelper.Log("Y = A - B - 7Day: " + totalIOsOfPresentDay);
            LogHelper.Log("Z = C/Y - 7Day: " + AveIOTimesOnTheDay);
            LogHelper.Log("startDay: " + startDay);
        }

        /// <summary>
        /// Adds the three counters as unsigned values, casts the sum to long, and scales it against
        /// the present-day I/Os to disk. It returns 0 while that total is 0.
        /// </summary>
        public uint getFragElimImpForCurrentDay(ulong rwCumulativeFragsPrevented,
            ulong prCumulativeFragsEliminated, ulong prCumulativeFragsEliminatedByJIT)
        {
            uint fragElimImp = 0;
            long totalFragsPrevOrElim = (long)(rwCumulativeFragsPrevented + prCumulativeFragsEliminated + prCumulativeFragsEliminatedByJIT);

            fragElimImp = getFragElimImprovement(totalFragsPrevOrElim, false);

            LogHelper.Log("Total #I/Os to disk(I/Os - Cached I/Os): " + _totalIOToDisk);
            LogHelper.Log("Total #fragments handled(prevented and eliminated): " + totalFragsPrevOrElim);

            return fragElimImp;
        }

        /// <summary>
        /// Seven-day version, measured against the seven-day I/Os to disk.
        /// </summary>
        public uint getFragElimImpForPast7Day(ulong rwCumulativeFragsPrevented,
            ulong prCumulativeFragsEliminated, ulong prCumulativeFragsEliminatedByJIT)
        {
            uint fragElimImp = 0;
            long totalFragsPrevOrElim = (long)(rwCumulativeFragsPrevented + prCumulativeFragsEliminated + prCumulativeFragsEliminatedByJIT);

            fragElimImp = getFragElimImprovement(totalFragsPrevOrElim, true);

            LogHelper.Log("Total #I/Os to disk(I/Os - Cached I/Os) for 7 days: " + _totalIOToDisk7Day);
            LogHelper.Log("Total #fragments handled(prevented and eliminated) for 7 days: " + totalFragsPrevOrElim);

            return fragElimImp;
        }

        /// <summary>
        /// Handled fragments per I/O to disk, times 1000, capped at 17 and raised to at least 1, so
        /// it returns 0 only when there were no I/Os to disk. For example, 50 fragments and 10000
        /// I/Os give 50000 / 10000 = 5. One fragment gives 0, which is raised to 1.
        /// </summary>
        private uint getFragElimImprovement(long totalPrevElimFrag, bool b7Day)
        {
            uint fragElimImp = 0;
            long totalIOToDisk = 0;
            if (b7Day)
                totalIOToDisk = _totalIOToDisk7Day;
            else
                totalIOToDisk = _totalIOToDisk;

            if (totalIOToDisk == 0)
                return 0;

            long calcForImpr = totalPrevElimFrag * 10 * 100 / totalIOToDisk;
            long imp = (calcForImpr < 17) ? calcForImpr : 17;

            if (imp == 0)
                imp = 1;

            fragElimImp = (uint)imp;

            return fragElimImp;
        }

        /// <summary>
        /// Handled fragments as an integer percentage of handled plus unhandled. 30 handled and 10
        /// unhandled give 75, and a zero total gives 0.
        /// </summary>
        public uint getFragsPrevOrElimPercent(ulong rwCumulativeFragsPrevented,
            ulong prCumulativeFragsEliminated, ulong prCumulativeFragsEliminatedByJIT, ulong prCumulativeFragsUnhandledByJIT)
        {
            uint percentFragsHP = 0;

            long totalHandled = (long)(rwCumulativeFragsPrevented + prCumulativeFragsEliminated + prCumulativeFragsEliminatedByJIT);
            long totalFrangs = totalHandled + (long)prCumulativeFragsUnhandledByJIT;
            if (totalFrangs > 0)
            {
                percentFragsHP = (uint)(totalHandled * 100 / totalFrangs);
            }

            LogHelper.Log("Cumulative Frags UnhandledByJIT: " + prCumulativeFragsUnhandledByJIT);
            LogHelper.Log("Fragments prevented or eliminated (IntelliWrite/Instant Defrag): " + percentFragsHP);

            return percentFragsHP;
        }

        /// <summary>
        /// Percentage of all I/Os in the chosen window that were cache read hits, plus half of the
        /// fragment improvement by integer division, capped at 47. For example, 200 hits in 1000
        /// I/Os and an improvement of 5 give 20 + 2 = 22. It reads the fields set by
        /// calculatePerformanceData without taking the lock.
        /// </summary>
        public uint getImprovedDriveLifespan(uint FragElimImp, bool b7Day)
        {
            uint percentReadFromCache = 0;
            uint imprDriveLifespan = 0;

            if (b7Day)
            {
                if (_totalIOs7Day > 0)
                {
                    percentReadFromCache = (uint)(IOReadFromCache7Day * 100 / _totalIOs7Day);
                }
            }
            else
            {
                if (_totalIOs > 0)
                {
                    percentReadFromCache = (uint)(IOReadFromCache * 100 / _totalIOs);
                }
            }

            imprDriveLifespan = percentReadFromCache + FragElimImp / 2;
            if (imprDriveLifespan > 47)
                imprDriveLifespan = 47;

            return imprDriveLifespan;            
        }

        /// <summary>
        /// Clears each day's hour list in place before dropping the days, so any code still holding
        /// an old day object sees it empty.
        /// </summary>
        private void clearDataList()
        {
            for (int i = 0; i < _imDataList.Count; i++)
            {
                _imDataList[i].imHourDataList.Clear();
            }
            _imDataList.Clear();
        }

        /// <summary>
        /// Appends eight days numbered 0 to 7, each with 24 new hour entries carrying only their
        /// hour number. It appends rather than replaces, so the table must be empty first.
        /// </summary>
        private void fillupEmptyData()
        {
            ImDayData imDayData;
            ImHourData imHourData;

            for (int i = 0; i < 8;i++)
            {
                imDayData = new ImDayData();
                if (imDayData != null)
                {
                    imDayData.dayTh = (uint)i;
                    for(int j = 0; j < 24; j++)
                    {
                        imHourData = new ImHourData();
                        imHourData.hour = (uint)j;
                        imDayData.imHourDataList.Add(imHourData);
                    }
                    _imDataList.Add(imDayData);
                }
            }
        }
    }
}
