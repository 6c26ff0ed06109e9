using System;
using System.Collections.Generic;
using System.Xml;

using Diskeeper.Core;

namespace IxtaNex
{
    /// <summary>
    /// Represents the volume fragment data for a volume
    /// </summary>
    public class VOL_FRAG_DATA 
    {
        // Volume size in bytes
        public UInt64 VolumeSize = 0;
        // size of a single cluster, in bytes
        public UInt32 ClusterSize = 0;
        // number of allocated clusters on the volume
        public UInt64 UsedSpace = 0;
        // number of free clusters on the volume
        public UInt64 FreeSpace = 0;
        // percentage of all clusters on the volume that are not allocated
        public UInt32 PercentFreeSpace = 0;
        // indication of the overall fragmentation status of the volume as a percentage
        public UInt32 VolumeFragmentation = 0;
        // indication of actual file fragmentation on the volume as a percentage
        public UInt32 DataFragmentation = 0;
        // total number of non-resident files that were analyzed
        public UInt64 TotalFiles = 0;
        // average file size, in bytes.  The average file size can be a useful measure of the file mix for the system.
        public UInt64 AverageFileSize = 0;
        // total number of fragmented files on the volume. The more fragmented files there are on a volume, the worse the overall system performance becomes. Fragmented files can also impact certain other operations.
        public UInt64 TotalFragmentedFiles = 0;
        // total number of excess fragments created by all files on the volume. The more such fragments there are, the lower will be the performance gains of optimization.
        public UInt64 TotalExcessFragments = 0;
        // is a (computed) measure of average fragmentation of all files on the volume.
        public UInt64 AverageFragmentsPerFile = 0;
        // total number of bytes allocated to the system paging file.
        public UInt64 PagingFileSize = 0;
        // number of fragments in the system paging file. The system should perform far better if the paging file has few fragments.
        public UInt64 PagefileFrags = 0;
        // total number of physical fragments occupied by all files on the volume.
        public UInt64 TotalFragments = 0;
        // total number of directories that were analyzed
        public UInt64 TotalDirectories = 0;
        // total number of directories for which allocation information could not be read because of the directory's fragmentation state.
        public UInt64 FragmentedDirectories = 0;
        // the cumulative extra fragments that exist in the directory tree due to directory fragmentation.
        public UInt64 ExcessDirectoryFragments = 0;
        // the total amount of space allocated to the MFT.
        public UInt64 TotalMFT_Size = 0;
        // the number of MFT records that are currently in use (i.e., represent a file or directory).
        public UInt64 MFT_RecordsInUse = 0;
        // percentageof the MFT that is in use. This is the mft usage in main memory cost factor.
        public UInt32 PercentMFT_inUse = 0;
        // count of the fragments that have been created as a result of differences in how data have been allocated in the MFT versus how disk space has been allocated.
        public UInt32 TotalMFT_Fragments = 0;
        // the cumulative count of the number of files with fragments causing performance loss. The smaller this number, the higher the performance that can be gained.
        public UInt64 FilesWithPerfLoss = 0;
        // the "best" defrag method as determined by analyzing the current state of the volume on which this analysis or defrag operation is being performed.
        public DEFRAG_OPTION_VALUE DefragMethod;
        // The size of low performing files, in KB.
        public Int64 LowPerfFilesSize = 0;
        // The size of the low peforming directories, in KB.
        public Int64 LowPerfDirectoriesSize = 0;
        // The number of directories with performance loss.
        public Int64 DirsWithPerfLoss = 0;
        // The total number of low performance files & directories.
        public Int64 llNumofLowPerfFs = 0;
        // The total number of files & directories.
        public Int64 llNumofFs = 0;
        // The total size of low performance files & directories, in KB.
        public Int64 llLowPerfFsSize = 0;
        // The percentage of volume not optimized before built-in perf actions.
        public UInt32 nPreNonOptAreaPercentage = 0;
        // The percentage of volume not optimized.
        public UInt32 nNonOptAreaPercentage = 0;
        //  The estimated percentage of volume optimized by built-in perf actikons.
        public UInt32 nEstOptAreaPercentage = 0;
        // The size of the largest scattered block of not optimized area of the volume, in KB.
        public Int64 llLargestFsExtents = 0;  
    }


    
    /// <summary>
    /// Represents the performance related data of a volume before and after defrag
    /// </summary>
    public class PR_FILE_RECORD
    {
        // unique name for the volume guid or drive letter
        public string VolumeName;
        // total fragmented file fragment count before defrag 
        public UInt64 TotalFragmentedFiles = 0;
        // total excess file fragment count before defrag 
        public UInt64 TotalExcessFragments = 0;
        // total fragmented file fragment count after defrag 
        public UInt64 TotalFragmentedFiles1 = 0;
        // total excess file fragment count after defrag 
        public UInt64 TotalExcessFragments1 = 0;
        // The shortest-to-read fragment in MFT before defrag
        public UInt64 MFTFragments = 0;
        // the MFT usage in main memory
        public UInt64 MFTUsage = 0;
        // The shortest - to - read fragment in Pf before defrag
        public UInt64 PageFileFragments = 0;
        // Pf usage in main memory before defrag
        public UInt64 PFUsagePeakPercent = 0;
        // memory committed in the system before defrag
        public UInt64 MemoryCommittedBytesInUsePercent = 0;
        public UInt64 LowPerformingFragments = 0;
        // the free space occupied in disk percentage before defrag
        public UInt32 FreeSpacePer = 0;
        // the free space occupied in disk before defrag
        public UInt64 FreeSpace = 0;
        // The size of low performing files, in KB.
        public UInt64 llLowPerfFsSize = 0;

        // The shortest-to-read fragment in MFT after defrag
        public UInt64 MFTFragments1 = 0;
        // the MFT usage in main memory
        public UInt64 MFTUsage1 = 0;
        // The shortest - to - read fragment in Pf after defrag
        public UInt64 PageFileFragments1 = 0;
        // Pf usage in main memory after defrag
        public UInt64 PFUsagePeakPercent1 = 0;
        // memory committed in the system after defrag
        public UInt64 MemoryCommittedBytesInUsePercent1 = 0;
        public UInt64 LowPerformingFragments1 = 0;
        // the free space occupied in disk percentage after defrag
        public UInt32 FreeSpacePer1 = 0;
        // the free space occupied in disk after defrag
        public UInt64 FreeSpace1 = 0;
        // The size of low performing files, in KB.
        public UInt64 llLowPerfFsSize1 = 0;

        public VOL_FRAG_DATA VolumeFragmentData = null;

        /// <summary>
        /// The suffix 1 marks the after-defrag measurement. CalculatePrAccessTime reads these
        /// fields to build its times.
        /// </summary>
        public UInt64 FileReadTimeContiguous = 0;
        public UInt64 FileReadTimeFragmented = 0;
        public UInt64 FileReadTimeOptimize = 0;

        public UInt64 FileReadTimeContiguous1 = 0;
        public UInt64 FileReadTimeFragmented1 = 0;
        public UInt64 FileReadTimeOptimize1 = 0;


        // volume total size
        public UInt64 VolumeSize = 0;
        // time stamp 
        public DateTime UpdateDateTime;

        public PR_FILE_RECORD()
        {
            // Created here so the parser can set its fields without a null check.
            VolumeFragmentData = new VOL_FRAG_DATA();
        }
    }
        
       
    /// <summary>
    /// class PerfRelDataManager
    /// </summary>
    public class PerfRelDataManager
    {
        /// <summary>
        /// Request and response command ids. getPerfRelData ignores every UI update except the
        /// response.
        /// </summary>
        private const UInt32 CMD_PERF_REL_DATA_REQUEST = 9530;
        private const UInt32 CMD_PERF_REL_DATA_RESPONSE = 9531;

        private static PerfRelDataManager _perfRelDataManager = null;

        /// <summary>
        /// Keyed by unescaped volume name. Holds the latest record for each volume.
        /// </summary>
        public Dictionary<string, PR_FILE_RECORD> perfRelvolumeData = new Dictionary<string, PR_FILE_RECORD>();


        
        // event
        /// <summary>
        /// Event fires when new Performance Releated Data for a volume is updated
        /// </summary>
        public static event UIVolumeUpdateEventHandler OnUpdatedPerfRelVolumeData;

        /// <summary>
        /// Initializes a new instance of the <see cref="PerfRelDataManager"/> class.
        /// </summary>
        private PerfRelDataManager()
        {
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(this.getPerfRelData);
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <returns></returns>
        public static PerfRelDataManager GetInstance()
        {
            if (_perfRelDataManager == null)
            {
                _perfRelDataManager = new PerfRelDataManager();
            }

            return _perfRelDataManager;
        }

        /// <summary>
        /// Called when [updated perf rel volume data changed].
        /// </summary>
        /// <param name="VolumeGuid">The volume GUID.</param>
        /// <returns></returns>
        private static bool OnUpdatedPerfRelVolumeDataChanged(string VolumeGuid)
        {
            if (OnUpdatedPerfRelVolumeData != null)
            {
                OnUpdatedPerfRelVolumeData(null, new VolumeEventArgs(VolumeGuid));
            }
            return true;
        }
                
        /// <summary>
        /// Gets the performance related data.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The Diskeeper.Core.DkUIEventArgs event.</param>
        protected void getPerfRelData(object sender, Diskeeper.Core.DkUIEventArgs e)
        {
            //only handle responese of command
            if (e.CmdId != CMD_PERF_REL_DATA_RESPONSE)
            {
                return;
            }

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, DTDs and external entities in the service XML are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(e.CmdXml);

            // A response with no PerfRelData nodes changes nothing and raises no event.
            XmlNodeList perfdataList = xmlDoc.SelectNodes("//PerfRelData");
            if (perfdataList.Count == 0)
            {
                return;
            }

            for (int j = 0; j < perfdataList.Count; j++)
            {
                XmlNode singleNode = perfdataList[j];

                PR_FILE_RECORD perfData = new PR_FILE_RECORD();
                
                // Keys are the unescaped names. Lookups in this class's methods must use the same
                // form.
                perfData.VolumeName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(singleNode, "VolumeName"));
                perfData.TotalFragmentedFiles = XmlHelper.GetXmlUInt64Value(singleNode, "TotalFragmentedFiles");
                perfData.TotalExcessFragments = XmlHelper.GetXmlUInt64Value(singleNode, "TotalExcessFragments");

                perfData.MFTFragments = XmlHelper.GetXmlUInt64Value(singleNode, "MFTFragments");
                perfData.PageFileFragments = XmlHelper.GetXmlUInt64Value(singleNode, "PageFileFragments");
                perfData.PFUsagePeakPercent = XmlHelper.GetXmlUInt64Value(singleNode, "PFUsagePeakPercent");
                perfData.MemoryCommittedBytesInUsePercent = XmlHelper.GetXmlUInt64Value(singleNode, "MemoryCommittedBytesInUsePercent");
                perfData.LowPerformingFragments = XmlHelper.GetXmlUInt64Value(singleNode, "LowPerformingFragments");
                perfData.FreeSpacePer = XmlHelper.GetXmlUInt32Value(singleNode, "FreeSpacePer");
                perfData.FreeSpace = XmlHelper.GetXmlUInt64Value(singleNode, "FreeSpace");
                perfData.llLowPerfFsSize = XmlHelper.GetXmlUInt64Value(singleNode, "llLowPerfFsSize");
                //  Add after defrag file record
                perfData.TotalFragmentedFiles1 = XmlHelper.GetXmlUInt64Value(singleNode, "TotalFragmentedFiles1");
                perfData.TotalExcessFragments1 = XmlHelper.GetXmlUInt64Value(singleNode, "TotalExcessFragments1");
                perfData.MFTFragments1 = XmlHelper.GetXmlUInt64Value(singleNode, "MFTFragments1");
                perfData.PageFileFragments1 = XmlHelper.GetXmlUInt64Value(singleNode, "PageFileFragments1");
                perfData.PFUsagePeakPercent1 = XmlHelper.GetXmlUInt64Value(singleNode, "PFUsagePeakPercent1");
                perfData.MemoryCommittedBytesInUsePercent1 = XmlHelper.GetXmlUInt64Value(singleNode, "MemoryCommittedBytesInUsePercent1");
                perfData.LowPerformingFragments1 = XmlHelper.GetXmlUInt64Value(singleNode, "LowPerformingFragments1");
                perfData.FreeSpacePer1 = XmlHelper.GetXmlUInt32Value(singleNode, "FreeSpacePer1");
                perfData.FreeSpace1 = XmlHelper.GetXmlUInt64Value(singleNode, "FreeSpace1");
                perfData.llLowPerfFsSize1 = XmlHelper.GetXmlUInt64Value(singleNode, "llLowPerfFsSize1");

                perfData.FileReadTimeContiguous = XmlHelper.GetXmlUInt64Value(singleNode, "FileReadTimeContiguous");
                perfData.FileReadTimeFragmented = XmlHelper.GetXmlUInt64Value(singleNode, "FileReadTimeFragmented");
                perfData.FileReadTimeOptimize = XmlHelper.GetXmlUInt64Value(singleNode, "FileReadTimeOptimize");

                perfData.FileReadTimeContiguous1 = XmlHelper.GetXmlUInt64Value(singleNode, "FileReadTimeContiguous1");
                perfData.FileReadTimeFragmented1 = XmlHelper.GetXmlUInt64Value(singleNode, "FileReadTimeFragmented1");
                perfData.FileReadTimeOptimize1 = XmlHelper.GetXmlUInt64Value(singleNode, "FileReadTimeOptimize1");

                // vol frag data
                perfData.VolumeFragmentData.VolumeSize = XmlHelper.GetXmlUInt64Value(singleNode, "VolumeSize");
                perfData.VolumeFragmentData.UsedSpace = XmlHelper.GetXmlUInt64Value(singleNode, "UsedSpace");
                perfData.VolumeFragmentData.FreeSpace = XmlHelper.GetXmlUInt64Value(singleNode, "FreeSpace");
                perfData.VolumeFragmentData.PercentFreeSpace = XmlHelper.GetXmlUIntValue(singleNode, "PercentFreeSpace");
                perfData.VolumeFragmentData.ClusterSize = XmlHelper.GetXmlUInt32Value(singleNode, "ClusterSize");
                perfData.VolumeFragmentData.PercentFreeSpace = XmlHelper.GetXmlUIntValue(singleNode, "PercentFreeSpace");
                perfData.VolumeFragmentData.VolumeFragmentation = XmlHelper.GetXmlUIntValue(singleNode, "VolumeFragmentation");
                perfData.VolumeFragmentData.DataFragmentation = XmlHelper.GetXmlUIntValue(singleNode, "DataFragmentation");
                perfData.VolumeFragmentData.AverageFileSize = XmlHelper.GetXmlUInt64Value(singleNode, "AverageFileSize");
                perfData.VolumeFragmentData.TotalFragmentedFiles = XmlHelper.GetXmlUInt64Value(singleNode, "TotalFragmentedFiles");
                perfData.VolumeFragmentData.TotalExcessFragments = XmlHelper.GetXmlUInt64Value(singleNode, "TotalExcessFragments");
                perfData.VolumeFragmentData.AverageFragmentsPerFile = XmlHelper.GetXmlUInt64Value(singleNode, "AverageFragmentsPerFile");
                perfData.VolumeFragmentData.PagingFileSize = XmlHelper.GetXmlUInt64Value(singleNode, "PagingFileSize");
                perfData.VolumeFragmentData.TotalFragments = XmlHelper.GetXmlUInt64Value(singleNode, "TotalFragments");
                perfData.VolumeFragmentData.TotalDirectories = XmlHelper.GetXmlUInt64Value(singleNode, "TotalDirectories");
                perfData.VolumeFragmentData.FragmentedDirectories = XmlHelper.GetXmlUInt64Value(singleNode, "FragmentedDirectories");
                perfData.VolumeFragmentData.ExcessDirectoryFragments = XmlHelper.GetXmlUInt64Value(singleNode, "ExcessDirectoryFragments");
                perfData.VolumeFragmentData.TotalMFT_Size = XmlHelper.GetXmlUInt64Value(singleNode, "TotalMFT_Size");
                perfData.VolumeFragmentData.MFT_RecordsInUse = XmlHelper.GetXmlUInt64Value(singleNode, "MFT_RecordsInUse");
                perfData.VolumeFragmentData.TotalMFT_Fragments = XmlHelper.GetXmlUIntValue(singleNode, "TotalMFT_Fragments");
                perfData.VolumeFragmentData.PercentMFT_inUse = XmlHelper.GetXmlUIntValue(singleNode, "PercentMFT_inUse");

                perfData.VolumeFragmentData.FilesWithPerfLoss = XmlHelper.GetXmlUInt64Value(singleNode, "FilesWithPerfLoss");
                // Read as an unsigned 64-bit value and narrowed to Int32 before the enum cast. In
                // an unchecked context, larger values keep only the low 32 bits.
                perfData.VolumeFragmentData.DefragMethod = (DEFRAG_OPTION_VALUE)(Int32)XmlHelper.GetXmlUInt64Value(singleNode, "DefragMethod");

                perfData.VolumeFragmentData.LowPerfFilesSize = XmlHelper.GetXmlInt64Value(singleNode, "LowPerfFilesSize");
                perfData.VolumeFragmentData.LowPerfDirectoriesSize = XmlHelper.GetXmlInt64Value(singleNode, "LowPerfDirectoriesSize");
                perfData.VolumeFragmentData.DirsWithPerfLoss = XmlHelper.GetXmlInt64Value(singleNode, "DirsWithPerfLoss");
                perfData.VolumeFragmentData.llNumofLowPerfFs = XmlHelper.GetXmlInt64Value(singleNode, "llNumofLowPerfFs");
                perfData.VolumeFragmentData.llNumofFs = XmlHelper.GetXmlInt64Value(singleNode, "llNumofFs");
                perfData.VolumeFragmentData.llLowPerfFsSize = XmlHelper.GetXmlInt64Value(singleNode, "llLowPerfFsSize");

                perfData.VolumeFragmentData.nPreNonOptAreaPercentage = XmlHelper.GetXmlUIntValue(singleNode, "nPreNonOptAreaPercentage");
                perfData.VolumeFragmentData.nNonOptAreaPercentage = XmlHelper.GetXmlUIntValue(singleNode, "nNonOptAreaPercentage");
                perfData.VolumeFragmentData.nEstOptAreaPercentage = XmlHelper.GetXmlUIntValue(singleNode, "nEstOptAreaPercentage");
                perfData.VolumeFragmentData.llLargestFsExtents = XmlHelper.GetXmlInt64Value(singleNode, "llLargestFsExtents");
                perfData.VolumeSize = XmlHelper.GetXmlUInt64Value(singleNode, "VolumeSize");
                             
                int year = XmlHelper.GetXmlIntValue(singleNode, "TimeStampYear");
                int month = XmlHelper.GetXmlIntValue(singleNode, "TimeStampMonth");
                int day = XmlHelper.GetXmlIntValue(singleNode, "TimeStampDay");
                int hour = XmlHelper.GetXmlIntValue(singleNode, "TimeStampHour");
                int minute = XmlHelper.GetXmlIntValue(singleNode, "TimeStampMinute");
                int second = XmlHelper.GetXmlIntValue(singleNode, "TimeStampSecond");
                // Nodes without a volume name are dropped, with no cache entry and no event.
                if (perfData.VolumeName != "")
                {
                    // A year of 0 or less leaves UpdateDateTime at its default. Other parts out of
                    // range make the constructor throw, which ends the loop.
                    if (year > 0)
                    {
                        perfData.UpdateDateTime = new DateTime(year, month, day, hour, minute, second);
                    }

                    // A new record for a known volume replaces the old one whole. No fields are
                    // merged.
                    if (perfRelvolumeData.ContainsKey(perfData.VolumeName))
                    {
                        perfRelvolumeData[perfData.VolumeName] = perfData;
                    }
                    else
                    {
                        perfRelvolumeData.Add(perfData.VolumeName, perfData);
                    }

                    // Raised after the dictionary holds the new record, once per volume node, so a
                    // multi-volume response fires several events.
                    OnUpdatedPerfRelVolumeDataChanged(perfData.VolumeName);
                }
            }
        }

        /// <summary>
        /// Requests perf Rel volumes data.
        /// </summary>
        /// <param name="strVolLst">The STR vol LST.</param>
        public void RequestPerfRelVolumesData(string strVolLst)
        {
            // Answers are expected as CMD_PERF_REL_DATA_RESPONSE and are handled by
            // getPerfRelData.
            RpcCommMgr.GetInstance().DKRpcSendMultiVolumeCommand(CMD_PERF_REL_DATA_REQUEST,strVolLst);
        }

        /// <summary>
        /// Deletes the perf Rel volumes data.
        /// </summary>
        /// <param name="volGuid">The vol GUID.</param>
        /// <param name="SsdStat">if set to <c>true</c> [SSD stat].</param>
        public void DeletePerfRelVolumesData(string volGuid,bool SsdStat)
        {
            // Dictionary.Remove does nothing for an unknown key, so the service update is sent
            // either way.
            perfRelvolumeData.Remove(volGuid);
            RpcCommMgr.GetInstance().DKRpcUpdateVolumeState(volGuid,SsdStat);
        }

        /// <summary>
        /// Fills read times and improvement percentages for one volume. Returns false, with all
        /// outputs 0, when the volume has no record. The first pair uses fragmented-file times and
        /// the All pair uses contiguous plus fragmented times.
        /// </summary>
        public bool CalculatePrAccessTime(string strVolumeGuid,bool Datatype, out UInt64 curReadTime, out UInt64 optReadTime, 
            out UInt64 curReadAllTime, out UInt64 optReadAllTime, out UInt32 improvement, out UInt32 improvementAll)
        {
            curReadTime = 0;
            optReadTime = 0;
            curReadAllTime = 0;
            optReadAllTime = 0;
            improvement = 0;
            improvementAll = 0;

            UInt64 fragfilereadTime = 0;
            UInt64 displayAllReadSize = 0;
            
            if (!perfRelvolumeData.ContainsKey(strVolumeGuid))
            {
                return false;
            }
            PR_FILE_RECORD perfdata = perfRelvolumeData[strVolumeGuid];
            // A zero FileReadTimeOptimize1 marks a record without an after-defrag measurement.
            // This, not the value passed in, decides which branches run below.
            if (perfdata.FileReadTimeOptimize1 <= 0)
            {
                Datatype = true;
            }
            else
            {
                Datatype = false;
            }
            ///// Measure test and new measure show separately
            if (Datatype)
            {
                curReadTime = perfdata.FileReadTimeFragmented;
                fragfilereadTime = 0;
            }
            else
            {
                // After a second measurement, the current time is the after-defrag total less the
                // first contiguous time, e.g. 300 + 500 - 600 = 200. The check keeps the unsigned
                // subtraction from wrapping and leaves the value at 0 otherwise.
                if (perfdata.FileReadTimeFragmented1 + perfdata.FileReadTimeContiguous1 > perfdata.FileReadTimeContiguous)
                {
                    curReadTime = perfdata.FileReadTimeFragmented1 + perfdata.FileReadTimeContiguous1 - perfdata.FileReadTimeContiguous;
                }
                fragfilereadTime = perfdata.FileReadTimeFragmented;
            }
            optReadTime = perfdata.FileReadTimeOptimize - perfdata.FileReadTimeContiguous;
             
            if (Datatype)
            {
                
                // First measurement only: the total is contiguous plus fragmented read time, with
                // no before-defrag baseline.
                curReadAllTime = perfdata.FileReadTimeContiguous + perfdata.FileReadTimeFragmented;
                displayAllReadSize = 0;
            }
            else
            {
                // After defrag, the second totals are compared against the first totals as the
                // baseline.
                curReadAllTime = perfdata.FileReadTimeContiguous1 + perfdata.FileReadTimeFragmented1;
                displayAllReadSize = perfdata.FileReadTimeContiguous + perfdata.FileReadTimeFragmented;
            }
            optReadAllTime = perfdata.FileReadTimeOptimize;

            //when Opt time > Cur Time , the graph will display wrong image.
            if( optReadTime > curReadTime )
            {
                optReadTime = 0;
                curReadTime = 0;
            }
             
            // The same rule applies to the all-files times.
            if( optReadAllTime > curReadAllTime )
            {
                optReadAllTime = 0;
                curReadAllTime = 0;
            }

            // A zero current time leaves the percentage at 0.
            if (curReadTime != 0)
            {
                improvement = GetImprovementPercent(curReadTime, optReadTime, fragfilereadTime);
            }
            if (curReadAllTime != 0)
            {
                improvementAll = GetImprovementPercent(curReadAllTime, optReadAllTime, displayAllReadSize);
            }
            return true;
        }
        /// <summary>
        /// Returns the percentage gained, from 0 to 100. When a before-defrag time is given and is
        /// larger than the current time, the gain is measured against it: before 800 and current
        /// 600 give (200 * 100) / 800 = 25. With no before time, the gain is current versus
        /// optimum: current 400 and optimum 100 give 75. Any other case gives 0.
        /// </summary>
        private UInt32 GetImprovementPercent(UInt64 CurrentReadTime, UInt64 OptimumReadTime, UInt64 BeforeDefragReadTime)
        {
            UInt64 lImprovePercent;

            if (BeforeDefragReadTime > CurrentReadTime) 
            {
                lImprovePercent = ((BeforeDefragReadTime - CurrentReadTime) * 100) / BeforeDefragReadTime;
            }
            else 
            {
                if (BeforeDefragReadTime == 0) 
                { // Pass1 not executed, just pass2
                    if (CurrentReadTime > 0 && CurrentReadTime > OptimumReadTime)
                        lImprovePercent = ((CurrentReadTime - OptimumReadTime) * 100) / CurrentReadTime;
                    else
                        lImprovePercent = 0;
                } 
                else
                    lImprovePercent = 0;
            }

        return (UInt32)(lImprovePercent);
        }

    
        /// <summary>
        /// Returns the optimized area before and after, as percentages. Each is 100 minus a
        /// non-optimized percentage that is clamped to 100 so the subtraction cannot wrap. Returns
        /// false, with both outputs 0, when the volume has no record.
        /// </summary>
        public bool CalculateSsdOptimization(string strVolumeGuid,bool Datatype,out UInt64 uiBefore, out UInt64 uiAfter)
        {
            uiBefore = 0;
            uiAfter = 0;
            
            if (!perfRelvolumeData.ContainsKey(strVolumeGuid))
            {
                return false;
            }
            
            PR_FILE_RECORD perfdata = perfRelvolumeData[strVolumeGuid];

            if (Datatype)
            {
                UInt32 beforepercent = perfdata.VolumeFragmentData.nNonOptAreaPercentage;
                if (beforepercent > 100)
                {
                    beforepercent = 100;
                }

                UInt32 areaBefore = 100 - beforepercent;

                UInt32 afterEstPercent = perfdata.VolumeFragmentData.nEstOptAreaPercentage;
                if (afterEstPercent > 100)
                {
                    afterEstPercent = 100;
                }

                UInt32 afterpercent = perfdata.VolumeFragmentData.nNonOptAreaPercentage;
                if (afterpercent > 100)
                {
                    afterpercent = 100;
                }
                // Unsigned arithmetic cancels here: areaAfter below always equals 100 minus the
                // clamped nNonOptAreaPercentage, whatever the estimate.
                afterpercent = afterpercent - afterEstPercent;

                UInt32 areaAfter = 100 - afterpercent - afterEstPercent;

                uiBefore = areaBefore;
                // This is the current optimized area plus the estimated gain, capped at 100.
                // Non-optimized 30 and estimate 20 give 70 before and 90 after. An estimate of 50
                // gives 100.
                uiAfter = areaAfter + afterEstPercent;
                if (uiAfter > 100)
                {
                    uiAfter = 100;
                }
            }
            else
            {
                // Measured case: before uses the percentage recorded ahead of the built-in actions
                // and after uses the present one. Values of 40 and 10 give 60 and 90.
                UInt32 beforepercent = perfdata.VolumeFragmentData.nPreNonOptAreaPercentage;
                if (beforepercent > 100)
                {
                    beforepercent = 100;
                }

                UInt32 areaBefore = 100 - beforepercent;

                UInt32 afterpercent = perfdata.VolumeFragmentData.nNonOptAreaPercentage;
                if (afterpercent > 100)
                {
                    afterpercent = 100;
                }


                UInt32 areaAfter = 100 - afterpercent;

                uiBefore = areaBefore;
                uiAfter = areaAfter;
            }
            
            return true; 
        }

    }
}
