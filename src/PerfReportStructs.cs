/*
 * Plain data holders with public fields and no behaviour: per-volume fragment counters and
 * percentages, fragment-handling times and counts, and expired per-volume figures.
 */
using System;

namespace IxtaNex
{
    public class VOLUME_PERFREPORT_DATA
    {
        public string VolumeID;
        /// <summary>
        /// These three counters share names and the unsigned 64-bit type with the arguments of
        /// IntelliMemoryMgr's fragment methods.
        /// </summary>
        public UInt64 RWCumulativeFragsPrevented;
        public UInt64 PRCumulativeFragsEliminated;
        public UInt64 PRCumulativeFragsEliminatedByJIT;
        public UInt32 PctReadTimeImprovement;
        public UInt64 IOsSaved;
    }

    public class HANDLE_FRAG_AVERAGE_TIME
    {
        public UInt64 FragHandleTimeJIT;
        public UInt64 FragsHandled;
        public UInt64 FragHandleTimeLegacy;
        public UInt64 FragsEliminatedLegacy;
    }

    public class VOLUME_PERFREPORT_EXPIRED_DATA
    {
        public String VolumeID;
        public UInt64 FileWithPerfLoss;
        public UInt64 TotalExcessFragments;
        public UInt32 PctFileFragmentation;
        public UInt32 PctLowPerfFS;
    }
}
