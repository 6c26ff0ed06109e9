/*
 * Keeps the list of file paths the service reports with SERVICE_REPORT_IFAAST_DATA, and sends an
 * edited list back. GetInstance creates the single instance, whose constructor subscribes
 * getIfaastFileData to RpcCommMgr.UIUpdate. RequestIfaastData asks for data, and the handler then
 * replaces fileRecList from the XML reply under IfaastListLock and raises OnUpdatedIFaastData.
 * SendIfaastDataToService serialises fileRecList under the same lock and passes it to RpcCommMgr.
 * StartIfaastMeasurement and StopIfaastMeasurement send per-volume commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using Diskeeper.Core;
using Dkcom;

namespace IxtaNex
{
    /// <summary>
    /// One file path in fileRecList. getIfaastFileData sets only FilePath, so each flag keeps its
    /// false default there.
    /// </summary>
    public class FILE_REC_UI
    {
        public bool bExcOverride = false;
        public bool bReconciled = false;
        public bool bIsInBuiltInExclusion = false;
        public string FilePath;
    }

    public class VALIDATION_DATA
    {
        public string VolName;
        public System.UInt32 count = 0;
    }

    public class VOL_SELECTED_REC
    {
        public string VolName;
        public bool bIFAASTFileSelEnabled;
        public int rgIndex;
    }
    
    public class IFaastManager
    {
        private static IFaastManager _iFaastManager = null;

        /// <summary>
        /// Shared with the UI and rebuilt on each reply. Hold IfaastListLock while reading or
        /// editing it, as both the reply handler and SendIfaastDataToService do.
        /// </summary>
        public List<FILE_REC_UI> fileRecList = new List<FILE_REC_UI>();
        public List<FILE_REC_UI> fileReconciliateList = new List<FILE_REC_UI>();

        public List<VOL_SELECTED_REC> vSelVolList = new List<VOL_SELECTED_REC>();

        public object IfaastListLock = new object();
        private VALIDATION_DATA validationData = new VALIDATION_DATA(); 

        private static UpdateEventHandler _UpdatedIFaastData;
        /// <summary>
        /// Compare-and-swap subscription loop. The new delegate is stored only if the field still
        /// holds the one that was read; otherwise the loop retries with the value CompareExchange
        /// found.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedIFaastData
        {
            add
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedIFaastData;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Combine(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedIFaastData, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
            remove
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedIFaastData;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Remove(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedIFaastData, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
        }

        private static UpdateEventHandler _UpdatedIFaastError;
        /// <summary>
        /// A separate error notification with the same lock-free add and remove logic. IFaastError
        /// raises it with a null sender.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedIFaastError
        {
            add
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedIFaastError;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Combine(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedIFaastError, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
            remove
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedIFaastError;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Remove(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedIFaastError, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
        }

        /// <summary>
        /// Every UIUpdate message reaches getIfaastFileData, which ignores all except
        /// SERVICE_REPORT_IFAAST_DATA.
        /// </summary>
        private IFaastManager()
        {
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getIfaastFileData);
        }

        public static IFaastManager GetInstance()
        {
            if (_iFaastManager == null)
            {
                _iFaastManager = new IFaastManager();
            }
            return _iFaastManager;
        }

        private static bool IFaastDataChanged()
        {
            if (_UpdatedIFaastData != null)
            {
                _UpdatedIFaastData(null, new EventArgs());
            }

            return true;
        }

        private static bool IFaastError()
        {
            if (_UpdatedIFaastError != null)
            {
                _UpdatedIFaastError(null, new EventArgs());
            }

            return true;
        }

        protected void getIfaastFileData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != Dkcom.ServiceToUICmdId.SERVICE_REPORT_IFAAST_DATA )
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(e.CmdXml);

            LogHelper.Log("Before: IFaastManager.getIfaastFileData(): IfaastListLock");

            lock (IfaastListLock)
            {
                LogHelper.Log("In:     IFaastManager.getIfaastFileData(): IfaastListLock");

                fileRecList.Clear();
                XmlNodeList fileList = doc.SelectNodes("//DirFile");
                // An empty reply leaves fileRecList empty and notifies subscribers while
                // IfaastListLock is still held.
                if (fileList.Count == 0)
                {
                    LogHelper.Log("IFAAST file data node list count = 0. Exiting IfaastListLock.");
                    IFaastDataChanged();
                    return;
                }

                for (int i = 0; i < fileList.Count; ++i)
                {
                    System.Xml.XmlNode node = fileList[i];
                    FILE_REC_UI tempEntry = new FILE_REC_UI();

                    // The path comes from each DirFile node's Name element, passed through
                    // XmlHelper.UnescapeXML. SendIfaastDataToService later writes this stored
                    // value unchanged.
                    tempEntry.FilePath = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(node, "Name"));
                 
                    fileRecList.Add(tempEntry);
                }
            }

            LogHelper.Log("After:  IFaastManager.getIfaastFileData(): IfaastListLock");

            IFaastDataChanged();
        }

        public void RequestIfaastData(string VolumeList)
        {
            // VolumeList is passed through as given. The reply arrives later through
            // getIfaastFileData, not as a return value.
            RpcCommMgr.GetInstance().RequestIFAASTFile(VolumeList);
        }

        public void StartIfaastMeasurement(string VolumeName)
        {
            // Starting and stopping differ only in the command id sent with the volume name.
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand(ServiceToUICmdId.SERVICE_START_IFAAST, VolumeName);
        }

        public void StopIfaastMeasurement(string VolumeName)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand(ServiceToUICmdId.SERVICE_STOP_IFAAST, VolumeName);
        }

        /// <summary>
        /// Each path is followed by '&lt;', so paths A and B give A&lt;B&lt; and an empty list
        /// gives an empty string. The string is built under IfaastListLock and sent after the lock
        /// is released, so the RPC call does not hold it.
        /// </summary>
        public void SendIfaastDataToService()
        {
            StringBuilder sb = new StringBuilder();

            LogHelper.Log("Before: IFaastManager.SendIfaastDataToService(): IfaastListLock");

            lock (IfaastListLock)
            {
                LogHelper.Log("In:     IFaastManager.SendIfaastDataToService(): IfaastListLock");

                foreach (FILE_REC_UI entry in fileRecList)
                {
                    sb.Append(entry.FilePath).Append("<");
                }
            }

            LogHelper.Log("After:  IFaastManager.SendIfaastDataToService(): IfaastListLock");

            RpcCommMgr.GetInstance().SaveIFAASFile(sb.ToString());
        }
    }
}
