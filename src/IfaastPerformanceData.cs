/*
 * Plain data holders for per-volume status and performance results, whose public fields are filled
 * in by callers. The nesting runs from IfaastPerformanceData to IFAAST_STATUS_DATA to
 * IFAAST_PERF_IMPROVEMENT_DATA, and each owner's constructor creates its nested object, so none of
 * these are null after construction.
 */
using System;
using System.Collections.Generic;

namespace IxtaNex
{
    public class IFAAST_PERF_IMPROVEMENT_DATA
    {
        public string VolumeID;
        public UInt32 dwError;
        public UInt32 dwKbpsMax;
        public UInt32 dwKbpsMin;
        public UInt32 dwGainMin;
        public UInt32 dwGainMax;
        public UInt32 dwGainAvg;
        public UInt32 dwActualGain;
    }

    public class IFAAST_STATUS_DATA
    {
        public string VolumeID;
        public UInt32 dwError;
        public UInt32 dwPercentDone;
        public bool bMeasured;                   
        public bool bIfaastOkay;
        private IFAAST_PERF_IMPROVEMENT_DATA IfaastPerfData;

        public IFAAST_STATUS_DATA()
        {
            IfaastPerfData = new IFAAST_PERF_IMPROVEMENT_DATA();
        }
    }

    public class IFAAST_SUPPORT_DATA
    {
        public string VolumeID;
        public UInt32 dwError;
        public bool bMeasured;                   
        public bool bIfaastOkay;
    }

    public class IFAAST_SUPPORT_LIST
    {
        public UInt32 dwError;
        public UInt32 dwEntries;
        private IFAAST_SUPPORT_DATA List;

        public IFAAST_SUPPORT_LIST()
        {
            // A single entry object, not a collection, is created whatever the value of dwEntries,
            // which starts at zero.
            List = new IFAAST_SUPPORT_DATA();
        }
    }

    public class IfaastPerformanceData
    {
        public bool mDataAvailable;
        public IFAAST_STATUS_DATA mIfaastData;
        public string mMostAccessThroughput;
        public string mLeastAccessedThroughput;
        public string mActualPerformanceGain;
        public string mPotentiallPerformanceGain;
        public string mAveragePerformanceGain;

        public IfaastPerformanceData()
        {
            // Only mIfaastData is allocated here; the five string fields start as null and
            // mDataAvailable as false until a caller sets them.
            mIfaastData = new IFAAST_STATUS_DATA();
        }
    }
}
