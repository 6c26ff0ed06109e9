/*
 * Holds one hour of I/O, memory, throughput and caching counters as public fields, with read-only
 * properties that scale some of them into larger units. Each property converts to double before
 * dividing, so fractions are kept rather than truncated.
 */
using System;
using Diskeeper.Core;

namespace IxtaNex
{
    public class HourlyData
    {
        ///////////////////////////////////////////////////////////////////////////////
        // Sum of I/O's eliminated due to caching and defragmentation
        ///////////////////////////////////////////////////////////////////////////////
        public UInt64 IOEliminatedTotal = 0;
        public Int32 readIOEliminatedPercent = 0;
        public UInt64 ioEliminatedRead = 0;
        public Int32 writeIOEliminatedPercent = 0;
        public UInt64 ioEliminatedWrite = 0;

        ////////////////////////////////////
        // Memory available and used
        ////////////////////////////////////
        public UInt64 availMemAvg = 0;
        /// <summary>
        /// Divides by 1024, so an availMemAvg of 3072 gives 3.0; UsedMemGB does the same for
        /// usedMemAvg.
        /// </summary>
        public double AvailMemGB { get { return availMemAvg / (1024.0); } }
        public UInt64 usedMemAvg = 0; // 8 byte align
        public double UsedMemGB { get { return usedMemAvg / (1024.0); } }
        public int percentIOReads = 0;
        public UInt64 fragPreventedbyIntelliWrite = 0;
        public double ioResponseTime = 0.0;

        ////////////////////////////////////
        // Throughput
        ////////////////////////////////////
        public UInt64 throughputTotal = 0;
        /// <summary>
        /// Divides by 2^30, so 1073741824 gives 1.0 and 536870912 gives 0.5; CacheHitIOSizeGB
        /// scales the same way.
        /// </summary>
        public double ThroughputTotalGB { get { return (double)throughputTotal / (1024.0 * 1024.0 * 1024.0); } }
        public UInt64 throughputPerSec = 0;
        /// <summary>
        /// Divides by 2^20, so a throughputPerSec of 5242880 gives 5.0.
        /// </summary>
        public double ThroughputMBPerSec
        {
            get
            {
                // This is an approximation of the number of megabytes per second - Division done first to avoid overflow
                double MBPerSec = (double)throughputPerSec / (1024.0 * 1024.0);
                return MBPerSec;
            }
        }

        public UInt64 cacheHitIOCount = 0;
        ////////////////////////////////////
        // Cache hit reads
        ////////////////////////////////////
        public UInt64 cacheHitIOSize = 0;
        public double CacheHitIOSizeGB { get { return (double)cacheHitIOSize / (1024.0 * 1024.0 * 1024.0); } }

        ////////////////////////////////////
        // (I/Os per second) * (I/Os Saved)
        ////////////////////////////////////
        public double iops = 0.0;
        public UInt64 iosSavedUSec = 0;
        /// <summary>
        /// Converts microseconds to seconds, so 2500000 gives 2.5.
        /// </summary>
        public double IOSavedSec { get { return (double)iosSavedUSec / 1000000.0; } }
    }
}
