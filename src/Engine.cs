/*
 * Declares plain data-holder classes with public fields and no logic. They carry volume analysis
 * figures, defragmentation status, per-volume statistics, file lists, engine start and end
 * notices, reclaiming progress and error reports as whole objects. Only DISPLAY_DATA, STATUS_DATA,
 * MostRecFragFileList and MostFramentedFile have constructors, and each one only allocates its
 * nested object or list so that member is non-null right after construction. No field is validated
 * or kept consistent with another; for example nothing ties UsedSpace plus FreeSpace to DiskSize,
 * so whoever fills an instance owns those rules.
 */
using System;
using System.Collections.Generic;

namespace IxtaNex
{
    /// <summary>
    /// Every field is independent: each Int64 defaults to 0, strings to null and bools to false
    /// until a producer assigns them, so a fresh instance reads as an all-zero volume rather than
    /// failing.
    /// </summary>
    public class TEXT_DATA
    {
        public string cVolumeName;
        public string cVolumeLabel;
        public string cDrive;
        public string cFileSystem;

        public Int64 DiskSize;

        //summary
        public Int64 BytesPerCluster;
        public Int64 UsedSpace;
        public Int64 FreeSpace;
        public Int64 FreeSpacePercent;
        public Int64 TotalDirectories;
        public Int64 TotalFiles;
        public Int64 AvgFileSize;

        //Free Space
        public Int64 NumFraggedFiles;
        public Int64 NumExcessFrags;
        public Int64 FragmentedDirectories;
        public Int64 ExcessDirFrags;

        //File Fragmentation
        public Int64 PercentDiskFragged;
        public Int64 LowPerfFilesSize;

        //Directory Fragmentation
        public Int64 LowPerfDirectoriesSize;

        //Average frag per file
        public Int64 AvgFragsPerFile;

        //Free Space Fragmentation Index
        public Int64 FreeSpaceFragPercent;

        //MFT Fragmentation
        public Int64 MFTBytes;
        public Int64 InUseMFTRecords;
        public Int64 TotalMFTRecords;
        public Int64 MFTFragments;
        public Int64 MftZoneEnd;
        public Int64 MftZoneStart;

        //Pagefile Fragmentation
        public Int64 PagefileBytes;
        public Int64 PagefileFrags;

        public Int64 llFragFilesHavingPerformanceLoss;
        public Int64 llFragDirsHavingPerformanceLoss;

        public ulong ulDefragmentationMethod;

        public bool bPreDefragAnalysisDone;

        public bool MFTFragmented;
        public bool MFTDefragSuccessful;
        public Int64 llNumofLowPerfFs;
        public Int64 llNumofFs;

        public UInt32 nPreNonOptAreaPercentage;
        public UInt32 nNonOptAreaPercentage;
        public UInt32 nEstOptAreaPercentage;

        public Int64 llLowPerfFrags;
        public Int64 llLowPerfFsSize;
        public Int64 llLargestFsExtents;
        public Int64 cLowPerfFlsAndDir;
        public Int64 cExcessFrags;
        public Int64 cLowPerfFrags;
    };

    /// <summary>
    /// The constructor guarantees TextData is set, but LineArray and cVolumeName stay null until
    /// assigned, so readers must check them.
    /// </summary>
    public class DISPLAY_DATA
    {
        public DISPLAY_DATA()
        {
            TextData = new TEXT_DATA();
        }

        public String cVolumeName;
        public Int32 cbSize;
        public TEXT_DATA TextData;
        public Int32 dwAnalyzeNumLines;
        public Int32 dwAnalyzeClusterFactor;
        public Int32 dwDefragNumLines;
        public Int32 dwDefragClusterFactor;
        public byte[] LineArray;

    };

    public class FILEMOVE
    {
        public UInt32 DfragPhase;
        public String wcFilePath;
        public UInt64 ullFileSize;
        public UInt64 ullFileSizeMoved;
        public UInt32 ExternalResUsage;
        public UInt64 ExternalResUsageTime;
    };

    /// <summary>
    /// The constructor creates FileMove so callers can set its fields directly without a null
    /// check.
    /// </summary>
    public class STATUS_DATA
    {
        public STATUS_DATA()
        {
            FileMove = new FILEMOVE();
        }

        public String cVolumeName;

        public Int32 dwPercentDone;
        public Int32 dwEngineState;
        public FILEMOVE FileMove;

    };

    //StatsOverview
    public class VOLUME_RW_SUMMARY
    {
        public string VolumeID;

        public UInt64 RWCumulativeFragsPrevented;
        public UInt64 PRCumulativeFragsEliminated;
        public UInt64 PRCumulativeFragsEliminatedByJIT;
        public UInt32 PctReadTimeImprovement;
        public UInt64 PRCumulativeFragsUnhandledByJIT;
    }

    public class MostRecentlyFraggedFile
    {
        public string FileName;
        public ulong FileSize;
        public ulong FragmentsEliminated;
    }

    /// <summary>
    /// The constructor starts m_FraggedFileList empty, so a volume with no entries yields a
    /// zero-count list instead of null.
    /// </summary>
    public class MostRecFragFileList
    {
        public MostRecFragFileList()
        {
            m_FraggedFileList = new List<MostRecentlyFraggedFile>();
        }
        public string VolumeName;
        public List<MostRecentlyFraggedFile> m_FraggedFileList;

    }

    //FilesWithExcessiveFragments
    public class MostFragged
    {
        public string FileName;
        public UInt64 fileSizeInBytes;
        public UInt64 excessFragments;
    }


    /// <summary>
    /// Same pattern as MostRecFragFileList: FraggedFileList is created empty in the constructor and
    /// filled by whoever builds the instance.
    /// </summary>
    public class MostFramentedFile
    {
        public MostFramentedFile()
        {
            FraggedFileList = new List<MostFragged>();
        }
        public string VolumeName;
        public List<MostFragged> FraggedFileList;
    }

    public class EngineStartData
    {
        public String cVolumeName;
        public String cFileSystem;
        public UInt32 dwAnalyzeOrDefrag;
    };

    /// <summary>
    /// Carries the same three fields as EngineStartData plus dwState; the two are separate classes,
    /// so one cannot be passed where the other is expected.
    /// </summary>
    public class EndScanData
    {
        public String cVolumeName;
        public String cFileSystem;
        public UInt32 dwAnalyzeOrDefrag;
        public UInt32 dwState;
    };

    public class SpaceReclaimingData
    {
        public String cVolumeName;
        public UInt32 uPercentReclaiming;
        public UInt64 llClusterProcessed;
    };

    public class ENGINE_TYPE_DATA
    {
        public String cVolumeName;
        public EngineType enumEngineType;
    }

    public class TveData
    {
        public String cVolumeName;
        public UInt64 ullFragsEliminated;
        public UInt64 ullTotalFilesMoved;
        public UInt64 ullFragFilesMoved;
        public UInt64 ullContigousFilesMoved;
        public UInt64 ullFileSkipped;
        public UInt64 ullFilesPartiallyDefragged;
    }

    public class ERROR_DATA
    {
        public String cVolumeName;
        public UInt32 dwErrorCode;
        public String cErrorText;

    }
}
