using System;

namespace IxtaNex
{
    /// <summary>
    /// Defines the Telemetry Configuration
    /// </summary>
    public class TelemetryConfigData
    {
        /// <summary>
        /// Read from the MonLevel attribute of the first TelemetryMon element and written back to
        /// that attribute on save. Any unsigned 32-bit value is accepted, and nothing here checks
        /// its range.
        /// </summary>
        public UInt32 MonLevel;
    }

    /// <summary>
    /// Represents the CPU Usage by Hour for a given week
    /// </summary>
    public class CPU_Usage
    {
        public UInt32 Hour = 0;
        /// <summary>
        /// Parsed with the en-US culture, so the text always uses a period as the decimal
        /// separator, whatever the machine locale.
        /// </summary>
        public float Percentage = 0;
    }

    /// <summary>
    /// Represents the I/O Activity by Hour for a given week
    /// </summary>
    public class IO_Activity
    {
       
        public UInt32  Hour = 0;
        public UInt32   TotalNumberOfIOs = 0;
    }

    /// <summary>
    /// Represents the CPU Usage by V-locity for a given week
    /// </summary>
    public class PR_CPU_Usage
    {
        public string  Name;
        public float Percentage = 0;
        public string Description;
    }

    /// <summary>
    /// Represents the IO_Usage data for a give volume or disk
    /// </summary>
    public class IO_Usage
    {
        public string Name;
        public UInt64 CumulativeIOs = 0;
        public string Description;
    }  

    /// <summary>
    /// Represents the SplitIO_Usage data for a give volume or disk
    /// </summary>
    public class SplitIO_Usage
    {
        public string Name;
        public UInt64 SplitIOs = 0;
        public string Description;
    }

    /// <summary>
    /// REpresents the VolumeTrends data for a given volume
    /// </summary>
    public class VolumeTrends {
        public string Name;
        public UInt64 Size = 0;
        public string SizeUnits;
        public UInt64 UsedSpace = 0;
        public string  UsedSpaceUnits;
        public UInt32 DiskSizeGrowthLevel = 0;
        /// <summary>
        /// Stays 0 unless DiskSizeGrowthLevel is 1 or 2. For any other level the DaysToCapacity
        /// attribute is never read, so 0 also covers that case.
        /// </summary>
        public UInt32 DaysToCapacity = 0;
        public UInt32 SplitIO_GrowthLevel = 0;
        public UInt32 IO_ThroughputLevel = 0;
        public UInt32 IO_ThroughputSpike = 0;
    }

    /// <summary>
    /// Represents the TrendsAndAlerts CPU Usage data
    /// </summary>
    public class TrCPU_Usage
    {
        public string Name;
        public float PeakPercentage = 0;

    }

}
