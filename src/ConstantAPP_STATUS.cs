/*
 * Holds the program's numeric status codes as unsigned 32-bit constants, which callers compare
 * results against. Success is zero. The other codes fall into two groups, one below Int32.MaxValue
 * and one above it.
 */
namespace IxtaNex
{
    /// <summary>
    /// Because the members are public const values, they are compiled into every caller. Changing a
    /// value means every assembly that uses it must be rebuilt.
    /// </summary>
    public static class ConstantAPP_STATUS
    {        
        public const uint _STATUS_SUCCESS = 0;
        public const uint _STATUS_DELAY_TASK = 553713665;
        public const uint _STATUS_EXCLUDED = 553713669;
        public const uint _STATUS_ALREADY_EXISTS = 553713847;
        public const uint _STATUS_MORE_DATA = 553713898;
        public const uint _STATUS_WAIT_TIMEOUT = 553713922;
        public const uint _STATUS_NOT_FOUND = 553714832;
        public const uint _STATUS_CANCELLED = 553775106;
        public const uint _STATUS_FEATURE_DISABLED = 553775107; // Added for DDInfo
        /// <summary>
        /// _STATUS_ERROR and most of the codes after it are larger than Int32.MaxValue. Comparing
        /// them with a signed int result therefore needs an unchecked cast to uint.
        /// </summary>
        public const uint _STATUS_ERROR = 2701197312;
        public const uint _STATUS_INVALID_HANDLE = 2701197318;
        public const uint _STATUS_NOT_ENOUGH_MEMORY = 2701197320;
        public const uint _STATUS_INVALID_ACCESS = 2701197324;
        public const uint _STATUS_WRITE_FAULT = 2701197341;
        public const uint _STATUS_NOT_SUPPORTED = 2701197362;
        public const uint _STATUS_INVALID_PARAMETER = 2701197399;
        public const uint _STATUS_NOT_ENOUGH_FREESPACE = 2701197424;
        public const uint _STATUS_INSUFFICIENT_BUFFER = 2701197434;
        public const uint _STATUS_WAIT_ABANDONED = 2701198047;
        public const uint _STATUS_CONNECTION_CLOSED = 2701198538;
        /// <summary>
        /// This has the same value as _STATUS_INVALID_STATE below. The two cannot both be case
        /// labels in one switch, and a test for either one also matches the other.
        /// </summary>
        public const uint _STATUS_INVALID_THREAD_STATE = 2701258753;
        public const uint _STATUS_NETWORK_UNREACHABLE = 2701198543; // Filed for DKM-494
        public const uint _STATUS_MODULE_UNREACHABLE = 2701198544; // Filed for DKM-494
        public const uint _STATUS_SERVICE_UNREACHABLE = 2701198555;//Filed for DKM-518
        public const uint _STATUS_DRIVER_REQUIRED = 2701197900;//filed for DKM-665
        public const uint _STATUS_DATABASE_INCONSISTENT = 2701198812;
        public const uint _STATUS_VERSION_MISMATCH = 2701198813;
        public const uint _STATUS_DISK_QUOTA_EXCEEDED = 2701198607;
        public const uint _STATUS_DEVICE_RESOURCE_BUSY = 2701197328;
        
        /// <summary>
        /// The _SK_ERR_ codes run one apart, from 2701199313 to 2701199323, in declaration order. A
        /// range check over those two bounds covers all eleven.
        /// </summary>
        public const uint _STATUS_SK_ERR_NOT_READY  = 2701199313 ;
        public const uint _STATUS_SK_ERR_BAD_OPCODE = 2701199314 ;
        public const uint _STATUS_SK_ERR_BAD_FIELD = 2701199315 ;
        public const uint _STATUS_SK_ERR_BAD_PARAM = 2701199316 ;
        public const uint _STATUS_SK_ERR_BAD_RESP = 2701199317 ;
        public const uint _STATUS_SK_ERR_NO_MEDIUM = 2701199318 ;
        public const uint _STATUS_SK_ERR_BECOMING_READY = 2701199319 ;
        public const uint _STATUS_SK_ERR_TRY_AGAIN = 2701199320 ;
        public const uint _STATUS_SK_ERR_MEDIUM_HARDWARE = 2701199321 ;
        public const uint _STATUS_SK_ERR_UNKNOWN = 2701199322 ;
        public const uint _STATUS_SK_ERR_ABORTED_COMMAND = 2701199323 ;

        public const uint _STATUS_ERR_LOG_INCONSISTENT       =  2701203926; // added for DKM-1134 TVE Inconsistent log
        /// <summary>
        /// This equals _STATUS_INVALID_THREAD_STATE, so mapping the value back to a name cannot
        /// tell the two apart.
        /// </summary>
        public const uint _STATUS_INVALID_STATE              = 2701258753;
    }
}
