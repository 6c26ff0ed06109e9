/*
 * Turns XML notifications from RpcCommMgr into cached per-volume records and static change events
 * for the UI, and sends volume commands back through RpcCommMgr. The single instance from
 * GetInstance hooks every get handler onto RpcCommMgr.UIUpdate, so each notification reaches all
 * of them. Each handler returns at once unless the message's CmdId is its own. Most matching
 * handlers parse the XML with no resolver, read the first relevant node through XmlHelper, replace
 * the cached record for that volume, and then raise the matching OnUpdated event with a null
 * sender. Subscribers read the public dictionaries and records after the event, and
 * CorectFinalData is called on its own to derive summary counts from the cached display and
 * end-scan data.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Diskeeper.Core;
using System.Collections;

namespace IxtaNex
{
    public class VolumeDataManager
    {
        /// <summary>
        /// Private, so the only instance is the one GetInstance makes. Every handler is added to
        /// the same multicast event, so all of them see every notification and filter by CmdId. No
        /// two handlers test the same command name, so the order they are added in does not change
        /// which one handles a message. If one handler throws, for example XmlException from
        /// LoadXml on malformed text, the delegates after it in the chain are not run for that
        /// message.
        /// </summary>
        private VolumeDataManager()
        {
            RpcCommMgr.UIUpdate += getDisplayData;
            RpcCommMgr.UIUpdate += getStatusData;
            RpcCommMgr.UIUpdate += getMostRecFragFilesData;
            RpcCommMgr.UIUpdate += getRwVolumeSummaryData;
            RpcCommMgr.UIUpdate += getRwSummaryData;
            RpcCommMgr.UIUpdate += getMostFramentedFile;
            RpcCommMgr.UIUpdate += getEngineStartData;
            RpcCommMgr.UIUpdate += getBeginScanData;
            RpcCommMgr.UIUpdate += getEndScanData;
            RpcCommMgr.UIUpdate += getEnginePausedData;
            RpcCommMgr.UIUpdate += getEngineContinued;
            RpcCommMgr.UIUpdate += getSpaceReclaimingData;
            RpcCommMgr.UIUpdate += getTveEngineProgressData;
            RpcCommMgr.UIUpdate += getEngineTypeData;
            RpcCommMgr.UIUpdate += getEngineStartFailData;
        }

        /// <summary>
        /// Lazily creates the singleton on first call. Creating it is what subscribes the handlers,
        /// so nothing is cached and no OnUpdated event fires for notifications that arrive before
        /// the first call.
        /// </summary>
        public static VolumeDataManager GetInstance()
        {
            if (_volumeDataManager == null)
            {
                _volumeDataManager = new VolumeDataManager();
            }
            return _volumeDataManager;
        }

        /// <summary>
        /// Raises OnUpdatedDisplayData with a null sender and the volume name wrapped in
        /// VolumeEventArgs, so subscribers learn which entry of displayData changed. The null test
        /// skips raising when there are no subscribers. It returns true in every case, and the
        /// handlers ignore the result. The other volume helpers below follow the same pattern for
        /// their own events.
        /// </summary>
        static bool DisplayDataChanged(string VolumeGuid)
        {
            if (OnUpdatedDisplayData != null)   // C# event
            {
                OnUpdatedDisplayData(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }

        static bool EngineStatusChanged(string VolumeGuid)
        {
            if (OnUpdatedEngineStatusData != null)   // C# event
            {
                OnUpdatedEngineStatusData(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }

        /// <summary>
        /// Raises its event with plain EventArgs and no volume name, because the handler that calls
        /// it rebuilds the lists of every registered volume at once.
        /// </summary>
        static bool MostRecFragFileChanged()
        {
            if (OnUpdatedMostRecFragFile != null)   // C# event
            {
                OnUpdatedMostRecFragFile(null, new System.EventArgs());
            }
            return true;
        }

        /// <summary>
        /// Also called from inside the VolumeRWDataLock block when the reply holds no summaries, so
        /// subscribers learn that volumeRWData is now empty.
        /// </summary>
        static bool RwVolumeDataChanged()
        {
            if (OnUpdatedRwVolumeSummaryData != null)   // C# event
            {
                OnUpdatedRwVolumeSummaryData(null, new System.EventArgs());
            }
            return true;
        }

        static bool RwSummaryDataChanged()
        {
            if (OnUpdatedRwSummaryData != null)   // C# event
            {
                OnUpdatedRwSummaryData(null, new System.EventArgs());
            }
            return true;
        }

        static bool MostFramentedFilesChanged(string VolumeGuid)
        {
            if (OnUpdatedMostFramentedFiles != null)   // C# event
            {
                OnUpdatedMostFramentedFiles(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }

        static bool EngineStartDataChanged(string VolumeGuid)
        {
            if (OnUpdatedEngineStart != null)   // C# event
            {
                OnUpdatedEngineStart(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }

        static bool EndScanDataChanged(string VolumeGuid)
        {
            if (OnUpdatedEndScan != null)   // C# event
            {
                OnUpdatedEndScan(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }

        static bool EnginePausedDataChanged(string VolumeGuid)
        {
            if (OnUpdatedPaused != null)   // C# event
            {
                OnUpdatedPaused(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }

        static bool EngineContinuedDataChanged(string VolumeGuid)
        {
            if (OnUpdatedContinued != null)   // C# event
            {
                OnUpdatedContinued(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }

        static bool TveDataChanged(string VolumeGuid)
        {
            if (OnUpdatedTveData != null)   // C# event
            {
                OnUpdatedTveData(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }

        static bool SpaceReclamDataChanged(string VolumeGuid)
        {
            if (OnUpdatedSpaceReclamData != null)   // C# event
            {
                OnUpdatedSpaceReclamData(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }

        static bool EngineStartFailDataChanged(string VolumeGuid)
        {
            if (OnUpdatedEngineStartFail != null)   // C# event
            {
                OnUpdatedEngineStartFail(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }

        #region Get functions

        /// <summary>
        /// Handles engine progress messages and keeps the latest status per volume. Only the first
        /// Status element anywhere in the document is read; any others are ignored.
        /// </summary>
        protected void getStatusData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_ENGINE_PROGRESS_NOTIFY)
                return;

            STATUS_DATA oData = new STATUS_DATA();
            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver, XmlDocument does not fetch external DTDs or entities that the
            // message may name. Every handler below sets this before LoadXml.
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);
            XmlNodeList statusNodes = xmlDocument.SelectNodes("//Status");
            if (statusNodes.Count == 0)
                return;
            XmlNode statusNode = statusNodes[0];
            oData.cVolumeName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(statusNode, "Name"));
            oData.dwPercentDone = XmlHelper.GetXmlInt32Value(statusNode, "PercentDone");
            oData.dwEngineState = XmlHelper.GetXmlIntValue(statusNode, "EngineState");
            oData.FileMove.DfragPhase = XmlHelper.GetXmlUIntValue(statusNode, "DfragPhase");
            oData.FileMove.wcFilePath = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(statusNode, "FileName"));
            oData.FileMove.ullFileSize = XmlHelper.GetXmlUInt64Value(statusNode, "FileSize");
            oData.FileMove.ullFileSizeMoved = XmlHelper.GetXmlUInt64Value(statusNode, "FileSizeMoved");

            // The key is the unescaped Name, so a newer progress message for the same volume
            // overwrites the older one and statusData keeps one entry per volume.
            if (statusData.ContainsKey(oData.cVolumeName))
            {
                statusData[oData.cVolumeName] = oData;
            }
            else
            {
                statusData.Add(oData.cVolumeName, oData);
            }

            // The event is raised only after the store, so a subscriber that looks the volume up
            // in statusData sees the new values.
            EngineStatusChanged(oData.cVolumeName);
        }

        /// <summary>
        /// Handles both display updates and analysis-report completion, since both carry the same
        /// Volume layout. The record is rebuilt from scratch on each message, so no fields survive
        /// from an earlier update. The derived c-prefixed totals are not set here; CorectFinalData
        /// computes them later.
        /// </summary>
        protected void getDisplayData(object sender, DkUIEventArgs e)
        {
            if ((e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_DISPLAY_UPDATE) &&
                (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_ANALYSIS_REPORT_COMPLETE))
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);
            XmlNodeList VolumeNodeList = xmlDocument.SelectNodes("//Volume");
            if (VolumeNodeList.Count == 0)
                return;
            XmlNode VolumeNode = VolumeNodeList[0];
            DISPLAY_DATA oData = new DISPLAY_DATA();
            oData.cVolumeName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(VolumeNode, "Name"));
            oData.TextData.cFileSystem = XmlHelper.GetXmlStringValue(VolumeNode, "FileSystem");
            oData.dwAnalyzeClusterFactor = XmlHelper.GetXmlIntValue(VolumeNode, "dwAnalyzeClusterFactor");
            oData.dwAnalyzeNumLines = XmlHelper.GetXmlIntValue(VolumeNode, "dwAnalyzeNumLines");
            oData.dwDefragClusterFactor = XmlHelper.GetXmlIntValue(VolumeNode, "dwDefragClusterFactor");
            oData.dwDefragNumLines = XmlHelper.GetXmlIntValue(VolumeNode, "dwDefragNumLines");
            oData.TextData.AvgFileSize = XmlHelper.GetXmlInt32Value(VolumeNode, "AvgFileSize");
            oData.TextData.AvgFragsPerFile = XmlHelper.GetXmlInt32Value(VolumeNode, "AvgFragsPerFile");
            oData.TextData.ExcessDirFrags = XmlHelper.GetXmlInt32Value(VolumeNode, "ExcessDirFrags");
            oData.TextData.FragmentedDirectories = XmlHelper.GetXmlInt32Value(VolumeNode, "FragmentedDirectories");
            oData.TextData.FreeSpace = XmlHelper.GetXmlLongValue(VolumeNode, "FreeSpace");
            oData.TextData.FreeSpacePercent = XmlHelper.GetXmlInt32Value(VolumeNode, "FreeSpacePercent");
            oData.TextData.FreeSpaceFragPercent = XmlHelper.GetXmlInt32Value(VolumeNode, "FreeSpaceFragPercent");
            oData.TextData.NumExcessFrags = XmlHelper.GetXmlInt32Value(VolumeNode, "NumExcessFrags");
            oData.TextData.NumFraggedFiles = XmlHelper.GetXmlInt32Value(VolumeNode, "NumFraggedFiles");
            oData.TextData.TotalFiles = XmlHelper.GetXmlInt32Value(VolumeNode, "TotalFiles");
            oData.TextData.TotalDirectories = XmlHelper.GetXmlInt32Value(VolumeNode, "TotalDirectories");
            oData.TextData.TotalMFTRecords = XmlHelper.GetXmlInt32Value(VolumeNode, "TotalMFTRecords");
            oData.TextData.UsedSpace = XmlHelper.GetXmlLongValue(VolumeNode, "UsedSpace");
            oData.TextData.llLowPerfFrags = XmlHelper.GetXmlLongValue(VolumeNode, "llLowPerfFrags");
            oData.TextData.llLowPerfFsSize = XmlHelper.GetXmlLongValue(VolumeNode, "llLowPerfFsSize");
            oData.TextData.llLargestFsExtents = XmlHelper.GetXmlLongValue(VolumeNode, "llLargestFsExtents");
            oData.TextData.llNumofFs = XmlHelper.GetXmlLongValue(VolumeNode, "llNumofFs");
            oData.TextData.llNumofLowPerfFs = XmlHelper.GetXmlLongValue(VolumeNode, "llNumofLowPerfFs");
            oData.TextData.DiskSize = XmlHelper.GetXmlLongValue(VolumeNode, "DiskSize");
            oData.TextData.BytesPerCluster = XmlHelper.GetXmlLongValue(VolumeNode, "BytesPerCluster");
            oData.TextData.llFragFilesHavingPerformanceLoss = XmlHelper.GetXmlLongValue(VolumeNode, "llFragFilesHavingPerformanceLoss");
            oData.TextData.llFragDirsHavingPerformanceLoss = XmlHelper.GetXmlLongValue(VolumeNode, "llFragDirsHavingPerformanceLoss");
            oData.TextData.PercentDiskFragged = XmlHelper.GetXmlInt64Value(VolumeNode, "PercentDiskFragged");
            oData.TextData.LowPerfFilesSize = XmlHelper.GetXmlInt64Value(VolumeNode, "LowPerfFilesSize");
            oData.TextData.LowPerfDirectoriesSize = XmlHelper.GetXmlInt64Value(VolumeNode, "LowPerfDirectoriesSize");
            oData.TextData.MFTBytes = XmlHelper.GetXmlLongValue(VolumeNode, "MFTBytes");
            oData.TextData.InUseMFTRecords = XmlHelper.GetXmlLongValue(VolumeNode, "InUseMFTRecords");
            // TotalMFTRecords is read a second time here as a long, and that value is the one that
            // stays in the record.
            oData.TextData.TotalMFTRecords = XmlHelper.GetXmlLongValue(VolumeNode, "TotalMFTRecords");
            oData.TextData.MFTFragments = XmlHelper.GetXmlLongValue(VolumeNode, "MFTFragments");
            oData.TextData.nPreNonOptAreaPercentage = XmlHelper.GetXmlUIntValue(VolumeNode, "nPreNonOptAreaPercentage");
            oData.TextData.nNonOptAreaPercentage = XmlHelper.GetXmlUIntValue(VolumeNode, "nNonOptAreaPercentage");
            oData.TextData.nEstOptAreaPercentage = XmlHelper.GetXmlUIntValue(VolumeNode, "nEstOptAreaPercentage");
            oData.TextData.PagefileBytes = XmlHelper.GetXmlLongValue(VolumeNode, "PagefileBytes");
            oData.TextData.PagefileFrags = XmlHelper.GetXmlLongValue(VolumeNode, "PagefileFrags");
            // LineArray arrives as base64 text and is decoded before it is stored with the rest of
            // the record.
            oData.LineArray = Base64Helper.Base64Decode(XmlHelper.GetXmlStringValue(VolumeNode, "LineArray"));

            if (displayData.ContainsKey(oData.cVolumeName))
            {
                displayData[oData.cVolumeName] = oData;
            }
            else
            {
                displayData.Add(oData.cVolumeName, oData);
            }

            DisplayDataChanged(oData.cVolumeName);
        }

        /// <summary>
        /// Computes the summary totals for a volume from its cached display record. It does nothing
        /// until getDisplayData has stored that volume. Each total is assigned afresh before the
        /// MFT adjustment is added, so calling it twice gives the same result. For example, when
        /// analysing NTFS with NumExcessFrags 120, ExcessDirFrags 5 and MFTFragments 3,
        /// cExcessFrags becomes 120+5+3 = 128 and cLowPerfFlsAndDir gains 1.
        /// </summary>
        public void CorectFinalData(string cVolumeName)
        {
            if (displayData.ContainsKey(cVolumeName) == false)
                return;

            DISPLAY_DATA oData = displayData[cVolumeName];

            // The options count only when the last end-scan record names this volume; otherwise
            // they are 0 and the volume is treated as analysed. The pause and continue handlers
            // also write endScanData.cVolumeName, so the name compared here comes from whichever
            // of those events arrived last, paired with the dwAnalyzeOrDefrag of the last
            // end-scan.
            long dwOptions = (endScanData.cVolumeName == cVolumeName) ? endScanData.dwAnalyzeOrDefrag : 0;
            // Either the defrag bit or the reclamation bit selects the defrag branch. If dwOptions
            // has neither bit set, including 0, the analysis branch is used.
            bool IsDefragging = ((dwOptions & (long)EngineOptions.DRO_DEFRAG) == (long)EngineOptions.DRO_DEFRAG) || ((dwOptions & (long)EngineOptions.DRO_RECLAMATION) == (long)EngineOptions.DRO_RECLAMATION);


            // Low-performance files and directories are summed the same way in both branches; only
            // the fragment counts below depend on the mode.
            oData.TextData.cLowPerfFlsAndDir = oData.TextData.llFragFilesHavingPerformanceLoss + oData.TextData.llFragDirsHavingPerformanceLoss;
            if (IsDefragging == false) // analyzing
            {
                oData.TextData.cExcessFrags = oData.TextData.NumExcessFrags + oData.TextData.ExcessDirFrags;
                oData.TextData.cLowPerfFrags = oData.TextData.llLowPerfFrags;
            }
            else // defrag and tve
            {
                // After a defrag or reclamation, the excess count is taken from llNumofLowPerfFs
                // and the low-performance fragment count is reset to 0. The analysis branch uses
                // the file and directory excess fragments instead.
                oData.TextData.cExcessFrags = oData.TextData.llNumofLowPerfFs;
                oData.TextData.cLowPerfFrags = 0;
            }

            // Wrap the MFT if needed
            if ((oData.TextData.cFileSystem == "NTFS") && (oData.TextData.MFTFragments > 1))
            {
                // On NTFS, an MFT split into more than one fragment counts as one extra
                // low-performance item and adds all of its fragments to the excess count. An MFT
                // with 1 or 0 fragments adds nothing.
                oData.TextData.cLowPerfFlsAndDir += 1;
                oData.TextData.cExcessFrags += oData.TextData.MFTFragments;
            }

            // The adjusted record is stored back under the same key, so later readers of
            // displayData get the derived totals.
            displayData[cVolumeName] = oData;
        }

        /// <summary>
        /// Rebuilds the recently fragmented file lists of every registered volume from one reply.
        /// Each File carries a GuidIndex rather than a volume name. The index is resolved against
        /// the order in which mostRecFileData is enumerated here, which is the same order
        /// RequestMostRecFragFiles uses to build the list it sends. So the volume set must stay the
        /// same between request and reply for the indices to line up.
        /// </summary>
        protected void getMostRecFragFilesData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_RFF_NOTIFY)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);
            XmlNodeList FilesLists = xmlDocument.SelectNodes("//File");
            if (FilesLists.Count == 0)
                return;

            // Guids holds volume names by position in that enumeration; for example, index 1 means
            // the second registered volume.
            ArrayList Guids = new ArrayList();

            LogHelper.Log("Before: VolumeDataManager.getMostRecFragFilesData(): MostRecFileDataLock");
            lock (MostRecFileDataLock)
            {
                LogHelper.Log("In:     VolumeDataManager.getMostRecFragFilesData(): MostRecFileDataLock");
                // Every registered list is emptied before the files are added. A volume with no
                // File entries in this reply ends up with an empty list rather than keeping stale
                // files.
                foreach (KeyValuePair<string, MostRecFragFileList> keyValuePair in mostRecFileData)
                {
                    Guids.Add(keyValuePair.Value.VolumeName);
                    mostRecFileData[keyValuePair.Value.VolumeName].m_FraggedFileList.Clear();
                }

                for (int i = 0; i < FilesLists.Count; i++)
                {
                    XmlNode XmlFileNode = FilesLists[i];
                    MostRecentlyFraggedFile oData = new MostRecentlyFraggedFile();
                    // An index at or past the end of Guids leaves gui empty. The file is then
                    // stored only if mostRecFileData holds an entry under that key.
                    int guidIndex = XmlHelper.GetXmlIntValue(XmlFileNode, "GuidIndex");
                    string gui = "";

                    if (guidIndex < Guids.Count)
                        gui = (string)Guids[guidIndex];

                    oData.FileName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(XmlFileNode, "FileName"));
                    oData.FragmentsEliminated = XmlHelper.GetXmlUInt64Value(XmlFileNode, "FragmentsEliminated");
                    oData.FileSize = XmlHelper.GetXmlUInt64Value(XmlFileNode, "FileSize");
                    // Files for a volume that is no longer registered are dropped.
                    if (mostRecFileData.ContainsKey(gui))
                        mostRecFileData[gui].m_FraggedFileList.Add(oData);
                }
            }   // end lock
            LogHelper.Log("After:  VolumeDataManager.getMostRecFragFilesData(): MostRecFileDataLock");

            // Raised outside the lock, so subscribers can take MostRecFileDataLock themselves
            // without waiting on this handler.
            MostRecFragFileChanged();
        }

        /// <summary>
        /// Builds a comma-terminated list of all registered volume names, for example "A,B," for
        /// two volumes, and asks the engine for their recently fragmented files. With nothing
        /// registered it sends an empty string. The request is made inside the lock, so no volume
        /// can be added or removed between building the list and sending it.
        /// </summary>
        public void RequestMostRecFragFiles()
        {
            string volgridlist = "";

            LogHelper.Log("Before: VolumeDataManager.RequestMostRecFragFiles(): MostRecFileDataLock");
            lock (MostRecFileDataLock)
            {
                LogHelper.Log("In:     VolumeDataManager.RequestMostRecFragFiles(): MostRecFileDataLock");
                foreach (KeyValuePair<string, MostRecFragFileList> keyValuePair in mostRecFileData)
                {
                    volgridlist += keyValuePair.Value.VolumeName;
                    volgridlist += ",";
                }
                RpcCommMgr.GetInstance().RequestRecentlyFraggedFileList(volgridlist);
            }   // end lock
            LogHelper.Log("After:  VolumeDataManager.RequestMostRecFragFiles(): MostRecFileDataLock");
        }

        /// <summary>
        /// Registers a volume whose recently fragmented files should be requested. Dictionary.Add
        /// throws ArgumentException if the volume is already registered, so each volume must be
        /// added once and removed before it is added again.
        /// </summary>
        public void AddRequestMostRecFragFilesVolume(string volGuid)
        {
            MostRecFragFileList oData = new MostRecFragFileList();
            oData.VolumeName = volGuid;

            LogHelper.Log("Before: VolumeDataManager.AddRequestMostRecFragFilesVolume(): MostRecFileDataLock");
            lock (MostRecFileDataLock)
            {
                LogHelper.Log("In:     VolumeDataManager.AddRequestMostRecFragFilesVolume(): MostRecFileDataLock");
                mostRecFileData.Add(oData.VolumeName, oData);
            }   // end lock
            LogHelper.Log("After:  VolumeDataManager.AddRequestMostRecFragFilesVolume(): MostRecFileDataLock");
        }

        /// <summary>
        /// Unregisters a volume. The ContainsKey test makes removing an unknown volume do nothing.
        /// </summary>
        public void RemoveRequestMostRecFragFilesVolume(string volGuid)
        {
            LogHelper.Log("Before: VolumeDataManager.RemoveRequestMostRecFragFilesVolume(): MostRecFileDataLock");
            lock (MostRecFileDataLock)
            {
                LogHelper.Log("In:     VolumeDataManager.RemoveRequestMostRecFragFilesVolume(): MostRecFileDataLock");
                if (mostRecFileData.ContainsKey(volGuid))
                {
                    mostRecFileData.Remove(volGuid);
                }
            }   // end lock
            LogHelper.Log("After:  VolumeDataManager.RemoveRequestMostRecFragFilesVolume(): MostRecFileDataLock");
        }

        /// <summary>
        /// Handles the system-wide summary message and overwrites the single RWSummaryData record
        /// field by field. Only the first RWSummary element is read.
        /// </summary>
        protected void getRwSummaryData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_RW_NOTIFY)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);
            XmlNodeList nodeList = xmlDocument.SelectNodes("//RWSummary");
            if (nodeList.Count == 0)
                return;
            XmlNode XmlNode = nodeList[0];

            // The values are written straight into the shared record with no lock, and the event
            // is raised after all five fields are set.
            RWSummaryData.RWCumulativeFragsPrevented = XmlHelper.GetXmlUInt64Value(XmlNode, "RWCumulativeFragsPrevented");
            RWSummaryData.PRCumulativeFragsEliminated = XmlHelper.GetXmlUInt64Value(XmlNode, "PRCumulativeFragsEliminated");
            RWSummaryData.PRCumulativeFragsEliminatedByJIT = XmlHelper.GetXmlUInt64Value(XmlNode, "PRCumulativeFragsEliminatedByJIT");
            RWSummaryData.PctReadTimeImprovement = XmlHelper.GetXmlUIntValue(XmlNode, "PctReadTimeImprovement");
            RWSummaryData.PRCumulativeFragsUnhandledByJIT = XmlHelper.GetXmlUInt64Value(XmlNode, "PRCumulativeFragsUnhandledByJIT");

            RwSummaryDataChanged();
        }

        /// <summary>
        /// Replaces the whole per-volume summary map with the contents of one reply. The lock is
        /// held from the Clear to the last Add, so anyone who takes VolumeRWDataLock never sees a
        /// half-built map.
        /// </summary>
        protected void getRwVolumeSummaryData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_VOLUME_RW_NOTIFY)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);

            LogHelper.Log("Before: VolumeDataManager.getRwVolumeSummaryData(): VolumeRWDataLock");
            lock (VolumeRWDataLock)
            {
                LogHelper.Log("In:     VolumeDataManager.getRwVolumeSummaryData(): VolumeRWDataLock");

                // The map is cleared before the node count is checked, so an empty reply leaves
                // volumeRWData empty rather than keeping the old data.
                volumeRWData.Clear();
                XmlNodeList RWSummaryNodeList = xmlDocument.SelectNodes("//RWSummary");
                if (RWSummaryNodeList.Count == 0)
                {
                    LogHelper.Log("VolumeDataManager RWSummary node list count = 0. Exiting VolumeRWDataLock.");
                    // The event is raised here before returning, because the empty map is itself a
                    // change that subscribers need to see.
                    RwVolumeDataChanged();
                    return;
                }

                for (int i = 0; i < RWSummaryNodeList.Count; i++)
                {
                    XmlNode XmlNode = RWSummaryNodeList[i];
                    VOLUME_RW_SUMMARY oData = new VOLUME_RW_SUMMARY();
                    oData.VolumeID = XmlHelper.GetXmlStringValue(XmlNode, "VolumeID");
                    oData.RWCumulativeFragsPrevented = XmlHelper.GetXmlUInt64Value(XmlNode, "RWCumulativeFragsPrevented");
                    oData.PRCumulativeFragsEliminated = XmlHelper.GetXmlUInt64Value(XmlNode, "PRCumulativeFragsEliminated");
                    oData.PRCumulativeFragsEliminatedByJIT = XmlHelper.GetXmlUInt64Value(XmlNode, "PRCumulativeFragsEliminatedByJIT");
                    oData.PctReadTimeImprovement = XmlHelper.GetXmlUIntValue(XmlNode, "PctReadTimeImprovement");
                    oData.PRCumulativeFragsUnhandledByJIT = XmlHelper.GetXmlUInt64Value(XmlNode, "PRCumulativeFragsUnhandledByJIT");

                    // Add throws ArgumentException if a reply lists the same VolumeID twice, so
                    // each volume may appear once per reply.
                    volumeRWData.Add(oData.VolumeID, oData);
                }
            }   // end lock
            LogHelper.Log("After:  VolumeDataManager.getRwVolumeSummaryData(): VolumeRWDataLock");

            RwVolumeDataChanged();
        }

        /// <summary>
        /// Replaces the most-fragmented-file list of one volume. Unlike the other handlers, it
        /// selects Volume and File only as direct children of the root element, not anywhere in the
        /// document.
        /// </summary>
        protected void getMostFramentedFile(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_MOST_FRAGMENTED_FILE_LIST_AVAILABLE_NOTIFY)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);

            XmlNode XmlouterNode = xmlDocument.DocumentElement;
            XmlNodeList VolumeNodeList = XmlouterNode.SelectNodes("Volume");

            // The XmlNodeList indexer returns null for an index past the end, so an empty list
            // reaches the null test here instead of throwing.
            XmlNode VolumeNode = VolumeNodeList[0];
            if (VolumeNode == null)
            {
                return;
            }
            string gui = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(VolumeNode, "VolumeName"));

            LogHelper.Log("Before: VolumeDataManager.getMostFramentedFile(): MostFragmentedFilesLock");
            lock (MostFragmentedFilesLock)
            {
                LogHelper.Log("In:     VolumeDataManager.getMostFramentedFile(): MostFragmentedFilesLock");
                // The old list is emptied before the entry is replaced. Any code still holding the
                // previous MostFramentedFile therefore sees an empty list, not stale files.
                if (mostFramentedFile.ContainsKey(gui) == true)
                    mostFramentedFile[gui].FraggedFileList.Clear();

                XmlNodeList nodeList = XmlouterNode.SelectNodes("File");

                // A new record is built and stored in place of the old one, so the volume's list
                // holds exactly the files of this reply in document order.
                MostFramentedFile oData = new MostFramentedFile();
                for (int i = 0; i < nodeList.Count; i++)
                {
                    XmlNode XmlNode = nodeList[i];
                    MostFragged oFile = new MostFragged();

                    oFile.excessFragments = XmlHelper.GetXmlUInt64Value(XmlNode, "excessFragments");
                    oFile.fileSizeInBytes = XmlHelper.GetXmlUInt64Value(XmlNode, "fileSizeInBytes");
                    oFile.FileName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(XmlNode, "fileName"));
                    oData.FraggedFileList.Add(oFile);
                }
                if (mostFramentedFile.ContainsKey(gui))
                {
                    mostFramentedFile[gui] = oData;
                }
                else
                {
                    mostFramentedFile.Add(gui, oData);
                }
            }   // end lock
            LogHelper.Log("After:  VolumeDataManager.getMostFramentedFile(): MostFragmentedFilesLock");
            // gui is the unescaped VolumeName, the same key used to store the list, so subscribers
            // can look the entry up directly.
            MostFramentedFilesChanged(gui);
        }

        /// <summary>
        /// Keeps only the most recent engine start. It overwrites the fields of the shared
        /// engineStartData record instead of keeping one record per volume.
        /// </summary>
        protected void getEngineStartData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_ENGINE_NOTIFY)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);
            XmlNodeList VolumeNodeList = xmlDocument.SelectNodes("//Volume");
            if (VolumeNodeList.Count == 0)
                return;
            XmlNode VolumeNode = VolumeNodeList[0];

            engineStartData.cVolumeName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(VolumeNode, "VolumeName"));
            engineStartData.cFileSystem = XmlHelper.GetXmlStringValue(VolumeNode, "FileSystem");
            engineStartData.dwAnalyzeOrDefrag = XmlHelper.GetXmlUIntValue(VolumeNode, "dwAnalyzeOrDefrag");
            EngineStartDataChanged(engineStartData.cVolumeName);
        }

        /// <summary>
        /// When a scan begins, it sends the display dimensions for that volume back through
        /// RpcCommMgr. Nothing is cached and no event is raised.
        /// </summary>
        protected void getBeginScanData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_BEGIN_SCAN)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);

            XmlNodeList VolumeNodeList = xmlDocument.SelectNodes("//Volume");
            if (VolumeNodeList.Count == 0)
                return;

            XmlNode VolumeNode = VolumeNodeList[0];
            string volGuid = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(VolumeNode, "VolumeName"));

            RpcCommMgr.GetInstance().SetDispDimensions(volGuid, 200, 200);
        }

        /// <summary>
        /// Treats an aborted run the same as a finished one, so CorectFinalData sees the volume
        /// name and dwAnalyzeOrDefrag of whichever came last.
        /// </summary>
        protected void getEndScanData(object sender, DkUIEventArgs e)
        {
            if ((e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_END_SCAN) &&
                (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_ABORTED))
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);

            XmlNodeList VolumeNodeList = xmlDocument.SelectNodes("//Volume");
            if (VolumeNodeList.Count == 0)
                return;

            XmlNode VolumeNode = VolumeNodeList[0];
            // endScanData is one shared record, so an end-scan for another volume replaces this
            // one.
            endScanData.cVolumeName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(VolumeNode, "VolumeName"));
            endScanData.cFileSystem = XmlHelper.GetXmlStringValue(VolumeNode, "FileSystem");
            endScanData.dwAnalyzeOrDefrag = XmlHelper.GetXmlUIntValue(VolumeNode, "dwAnalyzeOrDefrag");
            endScanData.dwState = XmlHelper.GetXmlUIntValue(VolumeNode, "dwState");
            EndScanDataChanged(endScanData.cVolumeName);
        }

        /// <summary>
        /// Stores only the volume name, into endScanData, leaving the other end-scan fields as they
        /// were, and then raises the pause event for that volume.
        /// </summary>
        protected void getEnginePausedData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_PAUSED)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);

            XmlNodeList VolumeNodeList = xmlDocument.SelectNodes("//Volume");
            if (VolumeNodeList.Count == 0)
                return;

            XmlNode VolumeNode = VolumeNodeList[0];
            endScanData.cVolumeName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(VolumeNode, "VolumeName"));
            EnginePausedDataChanged(endScanData.cVolumeName);
        }

        /// <summary>
        /// Behaves like the pause handler: only the name in endScanData changes before the continue
        /// event is raised.
        /// </summary>
        protected void getEngineContinued(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_CONTINUED)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);

            XmlNodeList VolumeNodeList = xmlDocument.SelectNodes("//Volume");
            if (VolumeNodeList.Count == 0)
                return;

            XmlNode VolumeNode = VolumeNodeList[0];
            endScanData.cVolumeName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(VolumeNode, "VolumeName"));
            EngineContinuedDataChanged(endScanData.cVolumeName);
        }

        /// <summary>
        /// Keeps the latest reclamation progress per volume.
        /// </summary>
        protected void getSpaceReclaimingData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (int)XmlCmdId.DISKEEPER_CMD_RECLAM_NOTIFY)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);
            XmlNodeList nodeList = xmlDocument.SelectNodes("//Volume");
            if (nodeList.Count == 0)
                return;

            XmlNode VolumeNode = nodeList[0];
            SpaceReclaimingData oData = new SpaceReclaimingData();
            // The key is the raw VolumeID text and is not passed through UnescapeXML, unlike the
            // Name-keyed maps, so it matches other maps only if the engine sends the same text in
            // both.
            oData.cVolumeName = XmlHelper.GetXmlStringValue(VolumeNode, "VolumeID");
            oData.uPercentReclaiming = XmlHelper.GetXmlUIntValue(VolumeNode, "uPercentReclaiming");
            oData.llClusterProcessed = XmlHelper.GetXmlUInt64Value(VolumeNode, "ClusterProcessed");

            if (_spaceReclamData.ContainsKey(oData.cVolumeName))
            {
                _spaceReclamData[oData.cVolumeName] = oData;
            }
            else
            {
                _spaceReclamData.Add(oData.cVolumeName, oData);
            }

            SpaceReclamDataChanged(oData.cVolumeName);
        }

        /// <summary>
        /// Keeps the latest progress per volume for this engine. As in the reclamation handler, the
        /// key is VolumeID taken as sent, without unescaping.
        /// </summary>
        protected void getTveEngineProgressData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_TVE_PROGRESS_NOTIFY)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);
            XmlNodeList TveNodeList = xmlDocument.SelectNodes("//Volume");
            if (TveNodeList.Count == 0)
                return;
            XmlNode TveNode = TveNodeList[0];
            TveData oData = new TveData();
            oData.cVolumeName = XmlHelper.GetXmlStringValue(TveNode, "VolumeID");
            oData.ullFragsEliminated = XmlHelper.GetXmlUInt64Value(TveNode, "ullFragsEliminated");
            oData.ullTotalFilesMoved = XmlHelper.GetXmlUInt64Value(TveNode, "ullTotalFilesMoved");
            oData.ullFragFilesMoved = XmlHelper.GetXmlUInt64Value(TveNode, "ullFragFilesMoved");
            oData.ullContigousFilesMoved = XmlHelper.GetXmlUInt64Value(TveNode, "ullContigousFilesMoved");
            oData.ullFileSkipped = XmlHelper.GetXmlUInt64Value(TveNode, "ullFileSkipped");
            oData.ullFilesPartiallyDefragged = XmlHelper.GetXmlUInt64Value(TveNode, "ullFilesPartiallyDefragged");

            if (tveData.ContainsKey(oData.cVolumeName))
            {
                tveData[oData.cVolumeName] = oData;
            }
            else
            {
                tveData.Add(oData.cVolumeName, oData);
            }

            TveDataChanged(oData.cVolumeName);
        }

        /// <summary>
        /// Records the engine type reported for a volume. Unlike the other cached handlers, it
        /// raises no event after storing, so the new value is seen only when engineType is next
        /// looked up.
        /// </summary>
        protected void getEngineTypeData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_ENGINE_TYPE)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);
            XmlNodeList EngineTypeList = xmlDocument.SelectNodes("//Volume");
            if (EngineTypeList.Count == 0)
                return;
            XmlNode EngineTypeNode = EngineTypeList[0];
            ENGINE_TYPE_DATA oData = new ENGINE_TYPE_DATA();
            oData.cVolumeName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(EngineTypeNode, "cVolumeName"));
            // The integer is cast to EngineType without a range check, so a value outside the enum
            // is stored as it came.
            oData.enumEngineType = (EngineType)XmlHelper.GetXmlIntValue(EngineTypeNode, "enumEngineType");
            if (engineType.ContainsKey(oData.cVolumeName))
            {
                engineType[oData.cVolumeName] = oData;
            }
            else
            {
                engineType.Add(oData.cVolumeName , oData);
            }
        }

        /// <summary>
        /// Keeps the latest queue-failure error code and text per volume, then raises
        /// OnUpdatedEngineStartFail so the UI can show it.
        /// </summary>
        protected void getEngineStartFailData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (Int32)XmlCmdId.DISKEEPER_CMD_APP_ENGINE_QUEUE_FAIL)
                return;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(e.CmdXml);
            XmlNodeList ErrorDataList = xmlDocument.SelectNodes("//Volume");
            if (ErrorDataList.Count == 0)
                return;
            XmlNode ErrorDataNode = ErrorDataList[0];
            ERROR_DATA oData = new ERROR_DATA();
            oData.cVolumeName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(ErrorDataNode, "cVolumeName"));
            oData.dwErrorCode = XmlHelper.GetXmlUInt32Value(ErrorDataNode, "dwErrorCode");
            oData.cErrorText = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(ErrorDataNode, "cErrorText"));
            if (engineStartError.ContainsKey(oData.cVolumeName))
            {
                engineStartError[oData.cVolumeName] = oData;
            }
            else
            {
                engineStartError.Add(oData.cVolumeName, oData);
            }

            EngineStartFailDataChanged(oData.cVolumeName);
        }

        #endregion

        #region Request functions

        /// <summary>
        /// A days value of 0 is sent with a second argument of 0, and any other value with 1. For
        /// example, 7 days becomes (7, 1).
        /// </summary>
        public void RequestRwSummaryData(uint days)
        {
            if (days == 0)
                RpcCommMgr.GetInstance().RequestRWSystemSummary(days, 0);
            else
                RpcCommMgr.GetInstance().RequestRWSystemSummary(days, 1);
        }

        /// <summary>
        /// Passes the volume list through unchanged; its format is whatever RequestRWVolumeSummary
        /// expects.
        /// </summary>
        public void RequestVolumesRwSummaryData(string strVolLst, uint days)
        {
            RpcCommMgr.GetInstance().RequestRWVolumeSummary(strVolLst, days);
        }

        public void RequestEngineData()
        {
            RpcCommMgr.GetInstance().SendServiceCommand((uint)XmlCmdId.DISKEEPER_CMD_ENGINES);
        }

        /// <summary>
        /// Each volume command below sends its command id with the volume name through
        /// DKRpcSendVolumeCommand, except StartAnalyzeVolume, which uses StartAnalysis.
        /// </summary>
        public void StartDefragVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_DEFRAG, gui);
        }

        /// <summary>
        /// The stop, pause and continue commands are the same for defrag, analysis and reclamation.
        /// The engine receives only the volume name, not which kind of run to act on.
        /// </summary>
        public void StopDefragVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_STOP, gui);
        }

        public void PauseDefragVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_PAUSE, gui);
        }

        public void ContinueDefragVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_CONTINUE, gui);
        }

        public void StartAnalyzeVolume(string gui)
        {
            RpcCommMgr.GetInstance().StartAnalysis(gui);
        }

        public void StopAnalyzeVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_STOP, gui);
        }

        public void PauseAnalyzeVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_PAUSE, gui);
        }

        public void ContinueAnalyzeVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_CONTINUE, gui);
        }

        public void StartReclamationVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_START_RECLAM, gui);
        }

        public void StopReclamationVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_STOP, gui);
        }

        public void PauseReclamationVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_PAUSE, gui);
        }

        public void ContinueReclamationVolume(string gui)
        {
            RpcCommMgr.GetInstance().DKRpcSendVolumeCommand((uint)XmlCmdId.DISKEEPER_CMD_CONTINUE, gui);
        }

        #endregion

        /// <summary>
        /// Works out how many units of a volume's cluster size fit in one pixel of width, rounded
        /// up. For example, 4096 bytes per cluster with pixelSize 200 gives 4096/200 = 20 remainder
        /// 96, so the result is 21. pixelSize must be nonzero, or the division throws
        /// DivideByZeroException.
        /// </summary>
        private uint getClusterFactor(string gui, uint pixelSize)
        {
            uint vc = 200;
            uint bytesPerCluster = 4096;
            VolumeListManager vlManager = VolumeListManager.GetInstance();
            bool found = false;
            // The loop does not stop at the first match, so if a name appears more than once, the
            // last matching entry's cluster size is used.
            foreach (VolumeData vd in vlManager.volumeList)
            {
                if (vd.VolGUID == gui)
                {
                    bytesPerCluster = vd.dwBytesPerCluster;
                    found = true;
                }
            }
            // A volume not in the list gets the default of 200 without any calculation.
            if (!found)
            {
                return vc;
            }
            uint factor = 1;
            const uint K500 = 500000;
            // Cluster sizes above K500 are first divided by a whole factor. For example, 1,200,000
            // gives factor 2 and nsize 600000, which is 3000 at pixelSize 200.
            if (bytesPerCluster > K500)
                factor = bytesPerCluster / K500;
            else
                factor = 1;

            // The remainder of that division is added back rather than dropped. For example,
            // 1,000,001 gives factor 2, nsize 500000 and remainder 1, so nsize becomes 500001.
            uint nsize = bytesPerCluster / factor;
            if (bytesPerCluster % factor > 0)
                nsize += bytesPerCluster % factor;
            vc = nsize / pixelSize;
            if (nsize % pixelSize > 0)
                vc++;
            // Only a cluster size of 0 reaches 0 here; the result is raised to 1 so it is never
            // zero.
            if (vc == 0)
                vc = 1;
            return vc;
        }

        /// <summary>
        /// Per-volume caches, each keyed by the volume name taken from its message. They are
        /// public, so UI code reads them directly after the matching OnUpdated event.
        /// </summary>
        public Dictionary<string, STATUS_DATA> statusData = new Dictionary<string, STATUS_DATA>();
        public Dictionary<string, DISPLAY_DATA> displayData = new Dictionary<string, DISPLAY_DATA>();
        public Dictionary<string, MostRecFragFileList> mostRecFileData = new Dictionary<string, MostRecFragFileList>();
        public Dictionary<string, VOLUME_RW_SUMMARY> volumeRWData = new Dictionary<string, VOLUME_RW_SUMMARY>();
        public Dictionary<string, MostFramentedFile> mostFramentedFile = new Dictionary<string, MostFramentedFile>();
        public Dictionary<string, TveData> tveData = new Dictionary<string, TveData>();
        public Dictionary<string, ENGINE_TYPE_DATA> engineType = new  Dictionary<string, ENGINE_TYPE_DATA>();
        public Dictionary<string, ERROR_DATA> engineStartError = new Dictionary<string, ERROR_DATA>();
        public Dictionary<string, SpaceReclaimingData> _spaceReclamData = new Dictionary<string, SpaceReclaimingData>();
        /// <summary>
        /// These three are single shared records rather than per-volume maps, so each new message
        /// for any volume overwrites them.
        /// </summary>
        public VOLUME_RW_SUMMARY RWSummaryData = new VOLUME_RW_SUMMARY();
        public EngineStartData engineStartData = new EngineStartData();
        public EndScanData endScanData = new EndScanData();
        /// <summary>
        /// Only mostRecFileData, volumeRWData and mostFramentedFile have lock objects. The handlers
        /// here hold them around every change to those maps, so readers elsewhere need to take the
        /// same lock to see a complete update.
        /// </summary>
        public object MostRecFileDataLock = new object();
        public object VolumeRWDataLock = new object();
        public object MostFragmentedFilesLock = new object();
        /// <summary>
        /// Set by the first GetInstance call and kept for the life of the process.
        /// </summary>
        private static VolumeDataManager _volumeDataManager = null;

        /// <summary>
        /// The events are static, so subscribers do not need the instance. They are raised with a
        /// null sender, and the volume events carry the volume name in VolumeEventArgs.
        /// </summary>
        public static event UIVolumeUpdateEventHandler OnUpdatedEngineStatusData;
        public static event UIVolumeUpdateEventHandler OnUpdatedDisplayData;
        public static event UpdateEventHandler OnUpdatedMostRecFragFile;
        public static event UpdateEventHandler OnUpdatedRwVolumeSummaryData;
        public static event UpdateEventHandler OnUpdatedRwSummaryData;
        public static event UIVolumeUpdateEventHandler OnUpdatedMostFramentedFiles;
        public static event UIVolumeUpdateEventHandler OnUpdatedEngineStart;
        public static event UIVolumeUpdateEventHandler OnUpdatedEngineStartFail;
        public static event UIVolumeUpdateEventHandler OnUpdatedEndScan;
        public static event UIVolumeUpdateEventHandler OnUpdatedPaused;
        public static event UIVolumeUpdateEventHandler OnUpdatedContinued;
        public static event UIVolumeUpdateEventHandler OnUpdatedTveData;
        public static event UIVolumeUpdateEventHandler OnUpdatedSpaceReclamData;
    }
}
