/*
 * Defrag method values. 2 is unused, and DEFRAG_PERF is a separate high bit at 0x10000.
 */
namespace IxtaNex
{
    public enum DEFRAG_OPTION_VALUE
    {
        DEFRAG_MAX_DP  = 0,
        DEFRAG_QUICK = 1,
	    DEFRAG_IMPROVED_FS = 3,
        AUTO_DEFRAG_OPTIMIZED = 4,
	    AUTO_DEFRAG_THOROUGH = 5,
	    DEFRAG_PERF = 0x00010000
    }
}
