/*
 * Keeps the UI's copies of performance-report data fetched over RpcCommMgr. The Request methods
 * only send commands; each reply comes back through the static RpcCommMgr.UIUpdate event. The
 * singleton's constructor subscribes three handlers to that event, so GetInstance must run before
 * any reply is expected. Each handler ignores replies whose CmdId is not its own, parses the XML
 * into a VolumeID-keyed dictionary or into fragAverageTime, and then raises a static event with a
 * null sender. Listeners then read the public fields. Expired data and its header percentages are
 * written while PerfExpiredVolumeDataLock is held.
 */
using System;
using System.Xml;
using System.Collections.Generic;



using Diskeeper.Core;
namespace IxtaNex
{
    public class PerfReportDataManager
    {
        /// <summary>
        /// Null until the first GetInstance call; after that it holds the one instance.
        /// </summary>
        private static PerfReportDataManager _perfReportDataManager = null;
        /// <summary>
        /// Backing delegate for the event below. The explicit add/remove accessors combine handlers
        /// into this static field, so the private raiser methods can invoke it directly.
        /// </summary>
        private static UpdateEventHandler OnUpdatedPerfReportActiveDataEvent;
        public static event UpdateEventHandler OnUpdatedPerfReportActiveDataManager
        {
            add { OnUpdatedPerfReportActiveDataEvent = (UpdateEventHandler)System.Delegate.Combine(OnUpdatedPerfReportActiveDataEvent, value); }
            remove { OnUpdatedPerfReportActiveDataEvent = (UpdateEventHandler)System.Delegate.Remove(OnUpdatedPerfReportActiveDataEvent, value); }
        }

        private static UpdateEventHandler OnUpdatedPerfReportExpiredDataEvent;
        public static event UpdateEventHandler OnUpdatedPerfReportExpiredDataManager
        {
            add { OnUpdatedPerfReportExpiredDataEvent = (UpdateEventHandler)System.Delegate.Combine(OnUpdatedPerfReportExpiredDataEvent, value); }
            remove { OnUpdatedPerfReportExpiredDataEvent = (UpdateEventHandler)System.Delegate.Remove(OnUpdatedPerfReportExpiredDataEvent, value); }
        }

        private static UpdateEventHandler OnUpdatedFragAverageTimeEvent;
        public static event UpdateEventHandler OnUpdatedFragAverageTime
        {
            add { OnUpdatedFragAverageTimeEvent = (UpdateEventHandler)System.Delegate.Combine(OnUpdatedFragAverageTimeEvent, value); }
            remove { OnUpdatedFragAverageTimeEvent = (UpdateEventHandler)System.Delegate.Remove(OnUpdatedFragAverageTimeEvent, value); }
        }

        /// <summary>
        /// Rebuilt from scratch on every active-report reply, keyed by each Volume's VolumeID text.
        /// </summary>
        public Dictionary<string, VOLUME_PERFREPORT_DATA> perActiveReportVolumeDataList = new Dictionary<string, VOLUME_PERFREPORT_DATA>();
        /// <summary>
        /// Filled by expired-report replies. Writers hold PerfExpiredVolumeDataLock while changing
        /// it, and readers can take the same public lock.
        /// </summary>
        public Dictionary<string, VOLUME_PERFREPORT_EXPIRED_DATA> perExiredReportVolumeDataList = new Dictionary<string, VOLUME_PERFREPORT_EXPIRED_DATA>();

        /// <summary>
        /// Set from the Header element of the latest expired-report reply. A reply without a Header
        /// leaves both percentages at their earlier values.
        /// </summary>
        public uint PctLowPerfFileAfterInstall;
        public uint PctLowPerfFileAfterExpire;
        public HANDLE_FRAG_AVERAGE_TIME fragAverageTime = new HANDLE_FRAG_AVERAGE_TIME();
        public object PerfExpiredVolumeDataLock = new object();


        /// <summary>
        /// Private, so the only instance comes from GetInstance. All three handlers go on the same
        /// UIUpdate event, so every UI update reaches each handler, and each one filters on CmdId.
        /// </summary>
        private PerfReportDataManager()
        {
            //////////////////////////////////////////////////////////////////////////
            /// subscribe to interested events
            //////////////////////////////////////////////////////////////////////////
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getActivePerfReportData);
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getExpiredPerfReportData);
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getFragAverageTimeData);
        }

        /// <summary>
        /// Returns the shared instance and builds it, with its subscriptions, on the first call.
        /// Replies that arrive before that first call reach none of these handlers.
        /// </summary>
        public static PerfReportDataManager GetInstance()
        {
            if (_perfReportDataManager == null)
            {
                _perfReportDataManager = new PerfReportDataManager();
            }

            return _perfReportDataManager;
        }

        /// <summary>
        /// Raises with a null sender and empty EventArgs, so listeners must read the manager's
        /// fields for the data. The result is always true.
        /// </summary>
        private static bool OnUpdatedPerfReportActiveDataChanged()
        {
            if (OnUpdatedPerfReportActiveDataEvent != null)
            {
                OnUpdatedPerfReportActiveDataEvent(null, new System.EventArgs());
            }

            return true;
        }

        private static bool OnUpdatedPerfReportExpiredDataChanged()
        {
            if (OnUpdatedPerfReportExpiredDataEvent != null)
            {
                OnUpdatedPerfReportExpiredDataEvent(null, new System.EventArgs());
            }

            return true;
        }

        private static bool OnUpdatedFragAverageTimeDataChanged()
        {
            if (OnUpdatedFragAverageTimeEvent != null)
            {
                OnUpdatedFragAverageTimeEvent(null, new System.EventArgs());
            }
            return true;
        }

        /// <summary>
        /// Rebuilds perActiveReportVolumeDataList from a CMD_GET_ACTIVE_PERFREPORT_RESPONSE reply
        /// and then notifies listeners. Unlike the expired handler, it does not take a lock.
        /// </summary>
        protected void getActivePerfReportData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (uint)DKUICOMMAND.CMD_GET_ACTIVE_PERFREPORT_RESPONSE)
                return;

            XmlDocument activePerfReportDatadoc = new XmlDocument();
            // With no resolver, LoadXml fetches no external DTDs or entities named in the reply
            // text.
            activePerfReportDatadoc.XmlResolver = null;
            activePerfReportDatadoc.LoadXml(e.CmdXml);
            // Clearing happens before parsing, so volumes missing from this reply drop out. A
            // reply with zero Volume nodes still raises the event, and listeners then see an empty
            // dictionary.
            perActiveReportVolumeDataList.Clear();

            // "//Volume" matches Volume elements at any depth, not only direct children of the
            // root.
            XmlNodeList selectedPerfReportDataNodeList = activePerfReportDatadoc.SelectNodes("//Volume");
            if (selectedPerfReportDataNodeList.Count == 0)
            {
                OnUpdatedPerfReportActiveDataChanged();
                return;
            }

            // Each Volume becomes one entry keyed by VolumeID. Dictionary.Add throws
            // ArgumentException on a repeated VolumeID, which ends the handler with the dictionary
            // partly filled and no event raised.
            for (int k = 0; k < selectedPerfReportDataNodeList.Count; k++)
            {
                XmlNode hNode = selectedPerfReportDataNodeList[k];

                VOLUME_PERFREPORT_DATA volData = new VOLUME_PERFREPORT_DATA();
                volData.VolumeID = XmlHelper.GetXmlStringValue(hNode, "VolumeID");
                volData.IOsSaved = XmlHelper.GetXmlUInt64Value(hNode, "IOsSaved");
                volData.PctReadTimeImprovement = XmlHelper.GetXmlUInt32Value(hNode, "PctReadTimeImprovement");
                volData.PRCumulativeFragsEliminated = XmlHelper.GetXmlUInt64Value(hNode, "PRCumulativeFragsEliminated");
                volData.PRCumulativeFragsEliminatedByJIT = XmlHelper.GetXmlUInt64Value(hNode, "PRCumulativeFragsEliminatedByJIT");
                volData.RWCumulativeFragsPrevented = XmlHelper.GetXmlUInt64Value(hNode, "RWCumulativeFragsPrevented");

                // add to the list
                perActiveReportVolumeDataList.Add(volData.VolumeID, volData);
            }

            // raise event
            OnUpdatedPerfReportActiveDataChanged();
        }

        /// <summary>
        /// Passes strVolLst through unchanged. The result arrives later, asynchronously, in
        /// getActivePerfReportData.
        /// </summary>
        public void RequestActivePerfReportData(string strVolLst)
        {
            RpcCommMgr.GetInstance().DKRpcSendMultiVolumeCommand((uint)DKUICOMMAND.CMD_GET_ACTIVE_PERFREPORT, strVolLst);
        }

        /// <summary>
        /// Reads the expired report: header percentages first, then one
        /// VOLUME_PERFREPORT_EXPIRED_DATA per Volume node.
        /// </summary>
        protected void getExpiredPerfReportData(object sender, DkUIEventArgs e)
        {   
            if (e.CmdId != (uint)DKUICOMMAND.CMD_GET_EXPIRED_PERFREPORT_RESPONSE)
                return;

            XmlDocument expiredPerfReportDatadoc = new XmlDocument();
            expiredPerfReportDatadoc.XmlResolver = null;
            expiredPerfReportDatadoc.LoadXml(e.CmdXml);

            XmlNode rootNode = expiredPerfReportDatadoc.DocumentElement;
            XmlNodeList headerNodeList = rootNode.SelectNodes("Header");
            // The XmlNodeList indexer returns null when the root has no Header child, so hNode1 is
            // null in that case.
            XmlNode hNode1 = headerNodeList[0];

            // add a lock here
            // Do not want multiple processes fighting over the shared
            // perExiredReportVolumeDataList or PctLowPerfFileAfterExpire
            // 
            LogHelper.Log("Before: PerfReportDataManager.getExpiredPerfReportData(): PerfExpiredVolumeDataLock");
            lock (PerfExpiredVolumeDataLock)
            {
                LogHelper.Log("In:     PerfReportDataManager.getExpiredPerfReportData(): PerfExpiredVolumeDataLock");
                // The dictionary is cleared before the Header check. A reply without a Header
                // therefore leaves it empty, and returning inside the lock releases the lock.
                // Neither early return raises the event.
                perExiredReportVolumeDataList.Clear();
                if (hNode1 == null)
                {
                    // log it and exit lock context
                    LogHelper.Log("PerfReportDataManager hNode is null. Exiting PerfExpiredVolumeDataLock.");
                    return;
                }

                PctLowPerfFileAfterInstall = XmlHelper.GetXmlUIntValue(hNode1, "PctLowPerfFileAfterInstall");
                PctLowPerfFileAfterExpire = XmlHelper.GetXmlUIntValue(hNode1, "PctLowPerfFileAfterExpire");

                // now grab the Volume nodes
                XmlNodeList VolumeNodeList = expiredPerfReportDatadoc.SelectNodes("//Volume");
                // With a Header but no Volume nodes, the percentages are updated, the dictionary
                // stays empty, and no event is raised.
                if (VolumeNodeList.Count == 0)
                {
                    // log it and exit lock context
                    LogHelper.Log("PerfReportDataManager Volume node list count = 0. Exiting PerfExpiredVolumeDataLock.");
                    return;
                }

                // A repeated VolumeID makes Add throw, as in the active handler.
                for (int k = 0; k < VolumeNodeList.Count; k++)
                {
                    XmlNode hNode = VolumeNodeList[k];
                    VOLUME_PERFREPORT_EXPIRED_DATA volData = new VOLUME_PERFREPORT_EXPIRED_DATA();
                    volData.VolumeID = XmlHelper.GetXmlStringValue(hNode, "VolumeID");
                    volData.FileWithPerfLoss = XmlHelper.GetXmlUInt64Value(hNode, "FileWithPerfLoss");
                    volData.PctFileFragmentation = XmlHelper.GetXmlUInt32Value(hNode, "PctFileFragmentation");
                    volData.TotalExcessFragments = XmlHelper.GetXmlUInt64Value(hNode, "TotalExcessFragments");
                    volData.PctLowPerfFS = XmlHelper.GetXmlUInt32Value(hNode, "PctLowPerfFS");
                    perExiredReportVolumeDataList.Add(volData.VolumeID, volData);
                }
            }

            LogHelper.Log("After:  PerfReportDataManager.getExpiredPerfReportData(): PerfExpiredVolumeDataLock");
            // Raised only after the loop completes, and only after the lock has been released.
            OnUpdatedPerfReportExpiredDataChanged();
        }

        public void RequestExpiredPerfReportData(string strVolLst)
        {
            RpcCommMgr.GetInstance().DKRpcSendMultiVolumeCommand((uint)DKUICOMMAND.CMD_GET_EXPIRED_PERFREPORT, strVolLst);
        }

        /// <summary>
        /// Copies the first HandleFrag element's counters into the shared fragAverageTime object
        /// and notifies listeners.
        /// </summary>
        protected void getFragAverageTimeData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (uint)DKUICOMMAND.CMD_FETCH_STATS_HANDLEFRAG)
                return;

            XmlDocument activeHandleFragDoc = new XmlDocument();
            activeHandleFragDoc.XmlResolver = null;
            activeHandleFragDoc.LoadXml(e.CmdXml);

            XmlNode rootNode = activeHandleFragDoc.DocumentElement;

            // make sure that we do not get into a messed up data
            LogHelper.Log("Before: PerfReportDataManager.getFragAverageTimeData(): PerfExpiredVolumeDataLock");

            // add a lock here
            // Do not want multiple processes fighting over the shared
            // perExiredReportVolumeDataList 
            lock (PerfExpiredVolumeDataLock)
            {
                LogHelper.Log("In:     PerfReportDataManager.getFragAverageTimeData(): PerfExpiredVolumeDataLock");
                perExiredReportVolumeDataList.Clear();
            }
            LogHelper.Log("After:  PerfReportDataManager.getFragAverageTimeData(): PerfExpiredVolumeDataLock");

            // Only direct HandleFrag children of the root are examined, and only the first is
            // used. If there is none, fragAverageTime keeps its old values and no event fires.
            XmlNodeList handleFragNodeList = rootNode.SelectNodes("HandleFrag");
            XmlNode handleFragNode = handleFragNodeList[0];

            if (handleFragNode == null)
                return;

            // The four counters are overwritten in place on the same object, so a listener holding
            // fragAverageTime sees the new values without reassigning anything.
            fragAverageTime.FragHandleTimeJIT = XmlHelper.GetXmlUInt64Value(handleFragNode, "FragHandleTimeJIT");
            fragAverageTime.FragsHandled = XmlHelper.GetXmlUInt64Value(handleFragNode, "FragsHandled");
            fragAverageTime.FragHandleTimeLegacy = XmlHelper.GetXmlUInt64Value(handleFragNode, "FragHandleTimeLegacy");
            fragAverageTime.FragsEliminatedLegacy = XmlHelper.GetXmlUInt64Value(handleFragNode, "FragsEliminatedLegacy");
        
            OnUpdatedFragAverageTimeDataChanged();
        }

        public void RequestHandleFragAverageTime()
        {
            // Sends a fixed argument of 1. The reply is handled by getFragAverageTimeData.
            RpcCommMgr.GetInstance().RequestHandleFragAverageTime(1);
        }


    } //PerfReportDataManager
}
