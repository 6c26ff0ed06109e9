/*
 * Data series codes from 1 to 15. DataTypeMax is 16, one past the last series, so a loop from 1 up
 * to but not including it visits every series.
 */
namespace IxtaNex
{
    public enum Dashboard24HrDataType
    { 
	    TotIOElimCount  = 1,
	    ReadIOElimPct,
	    ReadIOElimCount,
	    WriteIOElimPct,
	    WriteIOElimCount,	
	    AvgAvailMem,
	    AvgMemUsedByIM,
	    CacheHitIOSizeGB,
	    ReadWritePct,
	    IOResponseTime,
	    Throughput,
	    ThroughputMBps,
	    FragsPreventedByIW,
	    IOPS,
	    IOTimeSaved,
        DataTypeMax
    }
}
