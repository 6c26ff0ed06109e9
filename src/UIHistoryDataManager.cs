/*
 * Holds the data points for one volume's history graph and the date range the graph covers.
 * RequestGraphData records the chosen view and range, stamps endDate with the current time, clears
 * populated and asks the service for data. The answer arrives through getHistoryData, which the
 * constructor hooked into RpcCommMgr.UIUpdate. That handler rebuilds historyDataList, graphPoints
 * and VolumeId under HistoryDataLock, sets populated, derives startDate with CalulateBeginDate and
 * raises OnUpdatedHistoryData. The start date is computed from the stored viewBy, graphRange and
 * endDate, so RequestGraphData must run before the reply it expects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Xml;
using Diskeeper.Core;
using Microsoft.Win32;
using System.Collections;

namespace IxtaNex
{
    /// <summary>
    /// One graph point as sent by the service. Each Sys-prefixed field is read from the XML element
    /// of the same name, and each unprefixed field from its own unprefixed element.
    /// </summary>
    public class HistoryData
    {
        public System.UInt32     SysYear;  
        public System.UInt32     SysMonth; 
        public System.UInt32     SysDay;

        public System.UInt32     Year;    
        public System.UInt32     Month;   
        public System.UInt32     Day;    

        public System.Int64     SysFilesReadTimeBeforeDefrag;
        public System.Int64     SysFilesReadTimeAfterDefrag;

        public System.Int64     SysHighestTotalExcessFragments;
        public System.Int64     SysLowestTotalExcessFragments;

        public System.Int64     SysCumFragmentsEliminated;
        public System.Int64     SysWRCumFragsPrevented;
        public System.Int64     SysIOsSaved;

        public System.Int64     FilesReadTimeBeforeDefrag;
        public System.Int64     FilesReadTimeAfterDefrag;

        public System.Int64     HighestTotalExcessFragments;
        public System.Int64     LowestTotalExcessFragments;

        public System.Int64     CumFragmentsEliminated;
        public System.Int64     WRCumFragsPrevented;
        public System.Int64     IOsSaved;
    }

    public class HistoryDataManager
    {
        private static HistoryDataManager _historyDataManager = null;

        /// <summary>
        /// Untyped list whose items are all HistoryData objects added by getHistoryData. Readers
        /// cast them back and should hold HistoryDataLock, since the list is cleared and refilled
        /// under that lock.
        /// </summary>
        public ArrayList historyDataList = new ArrayList();
        /// <summary>
        /// Read from the first GraphDataHeader element, and reset to 0 on every graph reply,
        /// including one with no header.
        /// </summary>
        public UInt32   graphPoints;
        /// <summary>
        /// False from RequestGraphData until the next graph reply is processed, which sets it true
        /// even if that reply is empty.
        /// </summary>
        public bool     populated = false;
        /// <summary>
        /// Derived by CalulateBeginDate from endDate. It keeps its previous value when viewBy and
        /// graphRange match none of that method's cases.
        /// </summary>
        public DateTime startDate = new DateTime();
        /// <summary>
        /// Set to the local time when data is requested, not when it arrives.
        /// </summary>
        public DateTime endDate   = new DateTime();
        public VIEW_BY  viewBy    = VIEW_BY.Day;
        public GRAPH_RANGE  graphRange = GRAPH_RANGE.Last_7_Days;
        public string   VolumeId = "";
        public object HistoryDataLock = new object();


        private static UpdateEventHandler _UpdatedHistoryData;
        /// <summary>
        /// Same compare-and-swap loop as the other events. A retry happens only when another thread
        /// changed the handler list between the read and the exchange.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedHistoryData
        {
            add
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedHistoryData;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Combine(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedHistoryData, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
            remove
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedHistoryData;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Remove(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedHistoryData, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
        }

        private HistoryDataManager()
        {
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getHistoryData);
        }

        public static HistoryDataManager GetInstance()
        {
            if (_historyDataManager == null)
            {
                _historyDataManager = new HistoryDataManager();
            }
            return _historyDataManager;
        }

        /// <summary>
        /// Raises OnUpdatedHistoryData with a null sender and an empty EventArgs, and always
        /// returns true.
        /// </summary>
        private static bool HistoryDataChanged()
        {
            if (_UpdatedHistoryData != null)
            {
                _UpdatedHistoryData(null, new EventArgs());
            }

            return true;
        }


        protected void getHistoryData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != Dkcom.ServiceToUICmdId.SERVICE_REPORT_GRAPH_DATA)
            {
                return;
            }

            XmlDocument     doc = new XmlDocument();
            XmlNodeList     graphDataHeaderEntries;

            doc.LoadXml(e.CmdXml);

            // Only the first GraphDataHeader supplies VolumeId and graphPoints. Data points come
            // from every GraphData node in the document, wherever it sits.
            graphDataHeaderEntries = doc.SelectNodes("//GraphDataHeader"); 

            LogHelper.Log("Before: HistoryDataManager.getHistoryData(): HistoryDataLock");

            lock (HistoryDataLock)
            {
                LogHelper.Log("In:     HistoryDataManager.getHistoryData(): HistoryDataLock");

                // Every reply starts from an empty list, zero points and an empty VolumeId, so
                // nothing from the previous reply is kept.
                historyDataList.Clear();         
                graphPoints = 0;
                VolumeId = "";

                // With no header the reply still counts as complete. populated is set, the range
                // is recomputed and subscribers are notified, all while HistoryDataLock is held,
                // and any GraphData nodes are ignored.
                if (graphDataHeaderEntries.Count == 0)
                {
                    populated = true;
                    CalulateBeginDate();
                    HistoryDataChanged();
                    return;
                }

                XmlNode node = graphDataHeaderEntries[0];
                VolumeId = XmlHelper.GetXmlStringValue(node, "VolumeID");
                graphPoints = XmlHelper.GetXmlUIntValue(node, "GraphPoints");

                XmlNodeList graphDatatEntries = doc.SelectNodes("//GraphData");
                for (int i = 0; i < graphDatatEntries.Count; ++i)
                {
                    HistoryData tempEntry = new HistoryData();
                    XmlNode node1 = graphDatatEntries[i];

                    tempEntry.SysYear  = XmlHelper.GetXmlUIntValue(node1, "SysYear");
                    tempEntry.SysMonth = XmlHelper.GetXmlUIntValue(node1, "SysMonth");
                    tempEntry.SysDay   = XmlHelper.GetXmlUIntValue(node1, "SysDay");

                    tempEntry.Year  = XmlHelper.GetXmlUIntValue(node1, "Year");
                    tempEntry.Month = XmlHelper.GetXmlUIntValue(node1, "Month");
                    tempEntry.Day   = XmlHelper.GetXmlUIntValue(node1, "Day");

                    tempEntry.SysFilesReadTimeBeforeDefrag    = XmlHelper.GetXmlInt64Value(node1, "SysFilesReadTimeBeforeDefrag");
                    tempEntry.SysFilesReadTimeAfterDefrag     = XmlHelper.GetXmlInt64Value(node1, "SysFilesReadTimeAfterDefrag");
                    tempEntry.SysHighestTotalExcessFragments  = XmlHelper.GetXmlInt64Value(node1, "SysHighestTotalExcessFragments");
                    tempEntry.SysLowestTotalExcessFragments   = XmlHelper.GetXmlInt64Value(node1, "SysLowestTotalExcessFragments");
                    tempEntry.SysCumFragmentsEliminated       = XmlHelper.GetXmlInt64Value(node1, "SysCumFragmentsEliminated");
                    tempEntry.SysWRCumFragsPrevented          = XmlHelper.GetXmlInt64Value(node1, "SysWRCumFragsPrevented");
                    tempEntry.SysIOsSaved                     = XmlHelper.GetXmlInt64Value(node1, "SysIOsSaved");

                    tempEntry.FilesReadTimeBeforeDefrag   = XmlHelper.GetXmlInt64Value(node1, "FilesReadTimeBeforeDefrag");
                    tempEntry.FilesReadTimeAfterDefrag    = XmlHelper.GetXmlInt64Value(node1, "FilesReadTimeAfterDefrag");
                    tempEntry.HighestTotalExcessFragments = XmlHelper.GetXmlInt64Value(node1, "HighestTotalExcessFragments");
                    tempEntry.LowestTotalExcessFragments  = XmlHelper.GetXmlInt64Value(node1, "LowestTotalExcessFragments");
                    tempEntry.CumFragmentsEliminated      = XmlHelper.GetXmlInt64Value(node1, "CumFragmentsEliminated");
                    tempEntry.WRCumFragsPrevented         = XmlHelper.GetXmlInt64Value(node1, "WRCumFragsPrevented");
                    tempEntry.IOsSaved                    = XmlHelper.GetXmlInt64Value(node1, "IOsSaved");

                    historyDataList.Add(tempEntry);
                }
            }

            LogHelper.Log("After:  HistoryDataManager.getHistoryData(): HistoryDataLock");

            // In this path populated is set after HistoryDataLock is released. The notification
            // follows the start-date calculation, so handlers see both.
            populated = true;

            CalulateBeginDate();
            HistoryDataChanged();
        }

        /// <summary>
        /// The parameters overwrite the stored view and range before the request goes out, so the
        /// reply's start date is computed for this request's settings. The VolumeId parameter hides
        /// the field of the same name, which only the reply handler sets.
        /// </summary>
        public void RequestGraphData(string VolumeId, VIEW_BY ViewBy, GRAPH_RANGE GraphRange)
        {
            populated = false;
            viewBy = ViewBy;
            graphRange = GraphRange;
            endDate = DateTime.Now;
            RpcCommMgr.GetInstance().RequestGraphData(VolumeId, (uint) ViewBy , (uint) GraphRange);
        }

        /// <summary>
        /// Each offset is one unit less than the range length, so the span includes the end day
        /// itself. For example, 7 days subtracts 6, 4 weeks subtracts 3×7 = 21, and 52 weeks
        /// subtracts 51×7 = 357. Months count 30 days each, so 12 months subtracts 11×30 = 330. A
        /// range that does not belong to the current view matches no case, and startDate is then
        /// left unchanged.
        /// </summary>
        private void CalulateBeginDate()
        {
            switch (viewBy)
            {
                case VIEW_BY.Day:   // 7, 30, 60, 120, 365
                    {
                        switch (graphRange)
                        {
                            case GRAPH_RANGE.Last_7_Days:     
                                // With endDate on day 10 of a month at 14:00, startDate becomes
                                // day 4 at 14:00: seven calendar days counting both ends, with the
                                // time of day kept.
                                startDate = endDate.Subtract(new TimeSpan(6, 0, 0, 0));  
                                break;

                            case GRAPH_RANGE.Last_30_Days:    
                                startDate = endDate.Subtract(new TimeSpan(29, 0, 0, 0));  
                                break;

                            case GRAPH_RANGE.Last_60_Days:    
                                startDate = endDate.Subtract(new TimeSpan(59, 0, 0, 0)); 
                                break;

                            case GRAPH_RANGE.Last_120_Days:   
                                startDate = endDate.Subtract(new TimeSpan(119, 0, 0, 0));  
                                break;

                            case GRAPH_RANGE.Last_365_Days:   
                                startDate = endDate.Subtract(new TimeSpan(364, 0, 0, 0)); 
                                break;
                        }
                        break;
                    }
                case VIEW_BY.Week: // 4, 8, 16, 26, 52
                    {
                        switch (graphRange)
                        {
                            case GRAPH_RANGE.Last_4_Weeks:    
                                startDate = endDate.Subtract(new TimeSpan(21, 0, 0, 0));  
                                break;

                            case GRAPH_RANGE.Last_8_Weeks:    
                                startDate = endDate.Subtract(new TimeSpan(49, 0, 0, 0));  
                                break;

                            case GRAPH_RANGE.Last_16_Weeks:   
                                startDate = endDate.Subtract(new TimeSpan(105, 0, 0, 0));  
                                break;

                            case GRAPH_RANGE.Last_26_Weeks:   
                                startDate = endDate.Subtract(new TimeSpan(175, 0, 0, 0));  
                                break;

                            case GRAPH_RANGE.Last_52_Weeks:   
                                startDate = endDate.Subtract(new TimeSpan(357, 0, 0, 0));  
                                break;
                        }
                        break;
                    }
                case VIEW_BY.Month: // 6, 12, 24, 36
                    {
                        switch (graphRange)
                        {
                            case GRAPH_RANGE.Last_6_Months:   
                                startDate = endDate.Subtract(new TimeSpan(150, 0, 0, 0));     // 6x25 = 150
                                break;

                            case GRAPH_RANGE.Last_12_Months:  
                                startDate = endDate.Subtract(new TimeSpan(330, 0, 0, 0));    // 12x30 = 360-30 = 330
                                break;

                            case GRAPH_RANGE.Last_24_Months:  
                                startDate = endDate.Subtract(new TimeSpan(690, 0, 0, 0));    // 24x30 = 720-30 = 690
                                break;

                            case GRAPH_RANGE.Last_36_Months:  
                                startDate = endDate.Subtract(new TimeSpan(1050, 0, 0, 0));   // 36x30 = 1080-30 = 1050
                                break;
                        }
                        break;
                    }
            }
        }
    }
}
