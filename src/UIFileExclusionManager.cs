/*
 * Keeps an exclusion list and a directory listing in step with a service through RpcCommMgr
 * messages. The single instance from GetInstance subscribes two handlers to RpcCommMgr.UIUpdate.
 * Each handler checks the command id, parses the XML reply into excList or dirList, and raises its
 * own static event: OnUpdatedExclData or OnUpdatedDirContentData. RequestExclusionData and
 * RequestDirContent ask the service for data. SendExclusionData serialises excList back to the
 * service, and excList is guarded by FileExclusionLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using Diskeeper.Core;
using Microsoft.Win32;

namespace IxtaNex
{
    /// <summary>
    /// One excluded file or directory as held in excList. IsDirectory decides which prefix
    /// SendExclusionData writes for it.
    /// </summary>
    public class ExcData
    {
        public string Name;
        public bool IsDirectory;
    }

    /// <summary>
    /// One entry of a directory listing. bDir and bHasSubEntries are read from integer fields,
    /// where any value above zero means true.
    /// </summary>
    public class DIRFILEDATA
    {
        public string Name;
        public bool   bDir;
        public bool   bHasSubEntries;
    }

    public class FileExclusionManager
    {
        private static FileExclusionManager _fileExclusionManager = null;

        /// <summary>
        /// Shared with the UI and replaced on each exclusion reply. Hold FileExclusionLock when
        /// reading or editing it, so that SendExclusionData sees a consistent list.
        /// </summary>
        public List<ExcData> excList = new List<ExcData>();
        public List<DIRFILEDATA> dirList = new List<DIRFILEDATA>();
        public object FileExclusionLock = new object();

        private static UpdateEventHandler _UpdatedExclData;
        /// <summary>
        /// Same compare-and-swap subscription loop as the other events. The delegate is replaced
        /// only if no other thread changed it since it was read; otherwise the loop retries with
        /// the value CompareExchange returned.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedExclData
        {
            add
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedExclData;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Combine(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedExclData, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
            remove
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedExclData;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Remove(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedExclData, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
        }

        private static UpdateEventHandler _UpdatedDirContentData;
        public static event UpdateEventHandler OnUpdatedDirContentData
        {
            add
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedDirContentData;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Combine(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedDirContentData, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
            remove
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedDirContentData;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Remove(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedDirContentData, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
        }

        /// <summary>
        /// Both handlers receive every UIUpdate message. Each one filters on its own command id, so
        /// a given reply is handled by at most one of them.
        /// </summary>
        private FileExclusionManager()
        {
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getExcListData);
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getDirContentData);
        }

        public static FileExclusionManager GetInstance()
        {
            if (_fileExclusionManager == null)
            {
                _fileExclusionManager = new FileExclusionManager();
            }
            return _fileExclusionManager;
        }

        /// <summary>
        /// Raises OnUpdatedExclData with a null sender and an empty EventArgs, and always returns
        /// true.
        /// </summary>
        private static bool ExclusionDataChanged()
        {
            if (_UpdatedExclData != null)
            {
                _UpdatedExclData(null, new EventArgs());
            }

            return true;
        }

        private static bool DirDataChanged()
        {
            if (_UpdatedDirContentData != null)
            {
                _UpdatedDirContentData(null, new EventArgs());
            }

            return true;
        }

        protected void getExcListData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != Dkcom.ServiceToUICmdId.SERVICE_REPORT_EXCLUDED_ITEMS)
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(e.CmdXml);

            LogHelper.Log("Before: FileExclusionManager.getExcListData(): FileExclusionLock");

            lock (FileExclusionLock)
            {
                LogHelper.Log("In:     FileExclusionManager.getExcListData(): FileExclusionLock");

                excList.Clear();
                XmlNodeList excFileList = doc.SelectNodes("//ExcItem");
                // An empty reply still clears excList and notifies subscribers, in this path while
                // FileExclusionLock is held.
                if (excFileList.Count == 0)
                {
                    LogHelper.Log("File exclusion list node list count = 0. Exiting FileExclusionLock.");
                    ExclusionDataChanged();
                    return;
                }

                for (int i = 0; i < excFileList.Count; ++i)
                {
                    System.Xml.XmlNode node = excFileList[i];
                    ExcData tempEntry = new ExcData();

                    // Name is passed through XmlHelper.UnescapeXML before it is stored.
                    // SendExclusionData later writes the stored value back unchanged.
                    tempEntry.Name = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(node, "Name"));
                    // The Type element is read as a boolean, and true marks the entry as a
                    // directory.
                    tempEntry.IsDirectory = XmlHelper.GetXmlBoolValue(node, "Type");

                    excList.Add(tempEntry);
                }
            }

            LogHelper.Log("After:  FileExclusionManager.getExcListData(): FileExclusionLock");

            ExclusionDataChanged();
        }

        protected void getDirContentData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != Dkcom.ServiceToUICmdId.SERVICE_REPORT_DIR_CONTENT)
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(e.CmdXml);

            // The previous listing is discarded even when the reply has no DirFile nodes, in which
            // case subscribers see an empty dirList.
            dirList.Clear();
            XmlNodeList dirListNodes = doc.SelectNodes("//DirFile");
            if (dirListNodes.Count == 0)
            {
                DirDataChanged();
                return;
            }

            for (int i = 0; i < dirListNodes.Count; ++i)
            {
                System.Xml.XmlNode node = dirListNodes[i];
                DIRFILEDATA tempEntry = new DIRFILEDATA();

                tempEntry.Name = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(node, "Name"));
                // Any positive value counts as true, so 1 and 2 both give true, while 0 or a
                // negative value gives false.
                tempEntry.bHasSubEntries = (XmlHelper.GetXmlIntValue(node, "bHasSubEntries") > 0 ? true : false);
                tempEntry.bDir = (XmlHelper.GetXmlIntValue(node, "bDir") > 0 ? true : false);

                dirList.Add(tempEntry);
            }

            DirDataChanged();
        }

        /// <summary>
        /// Builds one string in which each entry is a type prefix, a backslash, the name and a
        /// '&lt;' terminator. For example, a directory C:\Temp and a file C:\a.txt give
        /// Directory\C:\Temp&lt;File\C:\a.txt&lt;, and an empty list sends an empty string. The
        /// list is read into the builder under the lock, and the string is sent after the lock is
        /// released.
        /// </summary>
        public void SendExclusionData()
        {
            StringBuilder   sb = new StringBuilder();
            string          buf = "";

            LogHelper.Log("Before: FileExclusionManager.SendExclusionData(): FileExclusionLock");

            lock (FileExclusionLock)
            {
                LogHelper.Log("In:     FileExclusionManager.SendExclusionData(): FileExclusionLock");

                for (int i = 0; i < excList.Count; i++)
                {
                    if (excList[i].IsDirectory)
                    {
                        buf = "Directory\\" + excList[i].Name + "<";
                    }
                    else
                    {
                        buf = "File\\" + excList[i].Name + "<";
                    }

                    sb.Append(buf);
                }
            }

            LogHelper.Log("After:  FileExclusionManager.SendExclusionData(): FileExclusionLock");

            RpcCommMgr.GetInstance().SaveExcludedItems(sb.ToString());
        }

        public void RequestExclusionData()
        {
            // Nothing is returned here; getExcListData fills excList when a
            // SERVICE_REPORT_EXCLUDED_ITEMS message arrives.
            RpcCommMgr.GetInstance().SendServiceCommand(Dkcom.ServiceToUICmdId.SERVICE_GET_EXCLUDED_ITEMS);
        }

        public void RequestDirContent(string path)
        {
            // The path is passed on as given. getDirContentData fills dirList when a
            // SERVICE_REPORT_DIR_CONTENT message arrives.
            RpcCommMgr.GetInstance().RequestDirContent(path);
        }
    }
}
