/*
 * Error codes held as unsigned 32-bit constants. E_SUCCESS is 0, and the other codes run one apart
 * from 0xFF801001 to 0xFF80102E, one per name in declaration order. All of them except E_SUCCESS
 * exceed Int32.MaxValue, so a signed result must be cast before comparing.
 */
namespace IxtaNex
{
    /// <summary>
    /// The class is internal, and as const values the codes are copied into each place that uses
    /// them.
    /// </summary>
    static class TABERRORS
    {
        public const uint E_SUCCESS = 0;
        /// <summary>
        /// Because the codes step by one, subtracting 0xFF801000 gives a code's position in this
        /// list. For example, E_NOT_FOUND is 0xFF80100E, the 14th.
        /// </summary>
        public const uint E_BAD_SLF_FORMAT = 0xFF801001;
        public const uint E_BAD_SLF_VERSION = 0xFF801002;
        public const uint E_BAD_SIGNATURE_LEN = 0xFF801003;
        public const uint E_BAD_SIGNATURE = 0xFF801004;
        public const uint E_TIME_VALIDATION_FAILED = 0xFF801005;
        public const uint E_NO_MORE_LICENSE_AVAILABLE = 0xFF801006;
        public const uint E_INVALID_EXE_FORMAT = 0xFF801007;
        public const uint E_FILE_NOT_SIGNED = 0xFF801008;
        public const uint E_FILE_HAS_NO_SIGNATURE_SECTION = 0xFF801009;
        public const uint E_NOT_IMPLEMENTED = 0xFF80100A;
        public const uint E_STRUCT_SIZE_MISMATCH = 0xFF80100B;
        public const uint E_NO_USER_FOUND = 0xFF80100C;
        public const uint E_ACCESS_DENIED = 0xFF80100D;
        /// <summary>
        /// E_NOT_FOUND, E_INVALID_PARAMETER and E_MORE_DATA share names with _STATUS_ codes in
        /// ConstantAPP_STATUS but have different values. A code from one set never equals its
        /// namesake in the other.
        /// </summary>
        public const uint E_NOT_FOUND = 0xFF80100E;
        public const uint E_INVALID_PARAMETER = 0xFF80100F;
        public const uint E_PASSWORD_MISMATCH = 0xFF801010;
        public const uint E_INVALID_VERSION = 0xFF801011;
        public const uint E_INVALID_PRODUCT_TYPE = 0xFF801012;
        public const uint E_INVALID_LICENSE_ID = 0xFF801013;
        public const uint E_INVALID_PRODUCT_CODE = 0xFF801014;
        public const uint E_SLF_EXIST = 0xFF801015;
        public const uint E_BAD_LMF_VERSION = 0xFF801016;
        public const uint E_BAD_LMF_FORMAT = 0xFF801017;
        public const uint E_MULTIPLE_INSTANCE_NOT_SUPPORTED = 0xFF801018;
        public const uint E_FEATURE_NOT_SUPPORTED = 0xFF801019;
        public const uint E_BAD_NLF_VERSION = 0xFF80101A;
        public const uint E_BAD_NLF_FORMAT = 0xFF80101B;
        public const uint E_BAD_PAC_FORMAT = 0xFF80101C;
        public const uint E_PAC_VERIFICATION = 0xFF80101D;
        public const uint E_MORE_DATA = 0xFF80101E;
        public const uint E_TOO_MANY_PRODUCTS = 0xFF80101F;
        public const uint E_INVALID_PRODUCT = 0xFF801020;
        public const uint E_PROV_SUPPORT_NOT_AVAILABLE = 0xFF801021;
        public const uint E_INVALID_ENUM = 0xFF801022;
        public const uint E_NO_MEMORY = 0xFF801023;
        public const uint E_LOCK_FAILED = 0xFF801024;
        public const uint E_LMF_EXIST = 0xFF801025;
        public const uint E_INVALID_NODE = 0xFF801026;
        public const uint E_ERROR_GETTIING_ID = 0xFF801027;
        public const uint E_ACTIVATION_VERIFICATION_FAILED = 0xFF801028;
        public const uint E_BAD_DK32_FORMAT = 0xFF801029;
        public const uint E_INTERNET_CONNECT_FAILURE = 0xFF80102A;
        public const uint E_ESM_WS_ERROR = 0xFF80102B;
        public const uint E_ACTIVTATION_FAILED = 0xFF80102C;
        public const uint E_WRONG_DATA_FORMAT = 0xFF80102D;
        public const uint E_ACT_PARTIAL_SUCCESS = 0xFF80102E;   // New Error code in Activation API
    };
}
