/*
 * Plain holders with public fields for cache and drive I/O counts, workload capacity, and per-hour
 * read and write totals. ImDayData groups ImHourData records for one day under a day number.
 * Nothing here fills or reads these holders.
 */
using System.Collections.Generic;

namespace IxtaNex
{
    public class IMSysReadActData
    {
        #region public members
        public ulong numIOsFromCache;
        public ulong numIOsFromDrive;
        #endregion
        /// <summary>
        /// Sets both counters to 0 explicitly, which is the same value the ulong default already
        /// gives.
        /// </summary>
        public IMSysReadActData()
        {
            this.numIOsFromCache = 0;
            this.numIOsFromDrive = 0;
         }

    }

    public class IMWorkloadCap
    {
        #region public members
        /// <summary>
        /// Left unassigned by the empty constructor, so it starts at the ulong default of 0.
        /// </summary>
        public ulong inceasedCap;

        #endregion
        public IMWorkloadCap()
        {
        }
    }

    public class ImHourData
    {
        #region public members
        public ulong writeSize;
        public ulong writeCount;
        public ulong readSize;
        public ulong readCount;
        public ulong cacheWriteSize;
        public ulong cacheWriteCount;
        public ulong cacheReadSize;
        public ulong cacheReadCount;
        public uint hour;
        #endregion
        /// <summary>
        /// Starts every size, count and the hour number at 0.
        /// </summary>
        public ImHourData()
        {
            this.writeSize = 0;
            this.writeCount = 0;
            this.readSize = 0;
            this.readCount = 0;
            this.cacheWriteSize = 0;
            this.cacheWriteCount = 0;
            this.cacheReadSize = 0;
            this.cacheReadCount = 0;
            this.hour = 0;
        }
    }

    public class ImDayData
    {
        #region public members
        /// <summary>
        /// Created along with the object, so callers can Add to it without first checking for null.
        /// </summary>
        public List<ImHourData> imHourDataList = new List<ImHourData>();
        public uint dayTh;
        #endregion
    }


}
