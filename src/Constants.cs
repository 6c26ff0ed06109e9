/*
 * Groups constants for product titles, license type codes, feature option bit flags, guest kinds,
 * profile states, recommendation levels and engine limits. It also holds small classes for defrag
 * states, SSD flag bits and map color indexes. Nothing here computes anything: callers compare
 * values or combine the UInt32 flags with bitwise operators. The two option flag sets reuse the
 * same bit positions, so a flag only has meaning against the option word it belongs to.
 * ConstantMapColor is the only public class here; the others are internal to the assembly.
 */
using System;


namespace IxtaNex
{
    /// <summary>
    /// Declared without an access modifier, so it is internal and visible only inside this
    /// assembly.
    /// </summary>
    static class Constants
    {
        #region Product titles

        /// <summary>
        /// Title codes run from 1 to 14 with no gaps, so a range check of 1 to 14 covers every
        /// title declared here.
        /// </summary>
        public const Int32 DK_ADMIN = 1;
        public const Int32 DK_LITE_PRODUCT_NAME = 2;
        public const Int32 ZALVODOR_HOME = 3;
        public const Int32 ZALVODOR_PRO = 4;
        public const Int32 ZALVODOR_WEBSERVER = 5;
        public const Int32 ZALVODOR_STDSERVER = 6;
        public const Int32 ZALVODOR_ENTERPRISE = 7;
        public const Int32 ZALVODOR_DCSERVER = 8;
        public const Int32 ZALVODOR_PRO_PREMIER = 9;
        public const Int32 ZALVODOR_HOMESERVER = 10;
        public const Int32 ZALVODOR_OEM = 11;
        public const Int32 VIRTUAL_TITLE = 12;//added for virtualization
        public const Int32 VLOCITY_SERVER_TITLE = 13;//added for virtualization
        public const Int32 VLOCITY_ENDPOINT = 14;//added for virtualization

        // Product Status Constants
        public const Int32 PRODUCT_TYPECODE_LITE = 5;
        /// <summary>
        /// Type codes count down through the declarations: full is 1, lite is 5, and the three
        /// trial lengths sit between them.
        /// </summary>
        public const Int32 PRODUCT_TYPECODE_TRIALWARE45DAY = 4;
        public const Int32 PRODUCT_TYPECODE_TRIALWARE30DAY = 3;
        public const Int32 PRODUCT_TYPECODE_TRIALWARE15DAY = 2;
        public const Int32 PRODUCT_TYPECODE_FULL = 1;

        #endregion


        // To check tve engine exclude size 
        // Performance uses TVE (and definitely Cypress) but has no valid
        // DDefragOptions setting, so in this case test the registry instead
        // of DDefragOptions
        public const Int32 TVEEX_LOW_LIMIT = 1024;


        // option flags for DDefragOptions with license check
        // V4
        public const UInt32 batteryRunTimeExtOption = 0x00000001;
        /// <summary>
        /// Each constant in this first option set is a single bit. Flags are combined with | and
        /// tested with (options &amp; flag) != 0.
        /// </summary>
        public const UInt32 bootTimeOption = 0x00000002;
        /// <summary>
        /// disableBootTime is the complement of bootTimeOption, with every bit set except 0x2. So
        /// options &amp;= disableBootTime clears only that flag; for example, 0x7 &amp; 0xFFFFFFFD
        /// = 0x5.
        /// </summary>
        public const UInt32 disableBootTime = 0xFFFFFFFD;
        public const UInt32 bootTimeSchedule = 0x00000004;
        public const UInt32 displayUpdateOption = 0x00000008;
        public const UInt32 commandLine = 0x00000010;
        public const UInt32 prioritiesOption = 0x00000020;
        public const UInt32 largeDriveOption = 0x00000040;
        public const UInt32 defragMethodsOption = 0x00000080;
        public const UInt32 networkInterface = 0x00000100;
        public const UInt32 maxReliability = 0x00000200;
        public const UInt32 maxEfficiency = 0x00000400;
        public const UInt32 commandLineStart = 0x00000800;
        public const UInt32 schedulingEnabled = 0x00001000;
        public const UInt32 smartAnalysisOption = 0x00002000;
        public const UInt32 analyzeEnabled = 0x00004000;
        public const UInt32 defragEnabled = 0x00008000;
        public const UInt32 exclusionListOption = 0x00010000;
        public const UInt32 eventLoggingOption = 0x00020000;
        public const UInt32 performanceDataOption = 0x00040000;
        public const UInt32 showDisabledFeaturesFull = 0x00080000;
        public const UInt32 promoteDisabledFeatures = 0x00100000;
        public const UInt32 terminalServicesOption = 0x00200000;
        public const UInt32 fragShieldOption = 0x00400000;
        public const UInt32 ioSmartOption = 0x00800000;
        public const UInt32 secondaryScheduleOption = 0x01000000;
        public const UInt32 systemTrayControlOption = 0x02000000;
        public const UInt32 groupPolicyOption = 0x04000000;
        public const UInt32 oneTimeSchedulingOption = 0x08000000;
        public const UInt32 iFaastOption = 0x10000000;
        public const UInt32 AdminPermissionOption = 0x20000000;
        public const UInt32 CmdLineDefragOption = 0x40000000;
        /// <summary>
        /// This is the top bit, so the first set uses all 32 bits and must be UInt32 rather than
        /// Int32.
        /// </summary>
        public const UInt32 CmdLinePrintScheduleOption = 0x80000000;

        // option flags for DDefragOptions V5 
        public const UInt32 CmdLineSetScheduleOption = 0x00000001;
        /// <summary>
        /// The second set starts again at bit 0x1, so CmdLineSetScheduleOption has the same value
        /// as batteryRunTimeExtOption. Each must be tested against its own option word.
        /// </summary>
        public const UInt32 BootOptimizationOption = 0x00000002;
        public const UInt32 FsConsolidationOption = 0x00000004;
        public const UInt32 DispInvisiTaskOption = 0x00000008;
        public const UInt32 OperationsMngOption = 0x00000010;
        public const UInt32 LargeDriveEx = 0x00000020;
        public const UInt32 SSDDfrgOption = 0x00000040;
        public const UInt32 RightWriteOption = 0x00000080;
        public const UInt32 VMHostCapable = 0x00000100;
        public const UInt32 ZeroOutEnabled = 0x00000200;
        public const UInt32 CogniSANEnabled = 0x00000400;
        public const UInt32 DiskHealthOption = 0x00000800;
        // Guest constants
        public const Int32 UNKNOWN_GUEST = 0;
        /// <summary>
        /// Guest kinds are plain codes from 0 to 2, and 0 means the kind was not identified.
        /// </summary>
        public const Int32 HYPERV_GUEST = 1;
        public const Int32 ESX_GUEST = 2;
        //Virtualization
        public const string TRIAL_PROFILE_TYPE = "PrfType";
        public const string PROFILE_GRACE = "PrfGrace";
        public const string ZERO_OUT_ENABLED = "ZeroOutEnabled";

        // Existing Licensing constants but constants defined
        // in UILaunch are used so leave here
        // Profile state 
        public const Int32 ProfileUnknown = 0;
        /// <summary>
        /// Profile states have gaps: 0 to 3, then 18 and 53. They cannot index an array or be
        /// checked as one range.
        /// </summary>
        public const Int32 ProfileNotMandatory = 1;
        public const Int32 ProfileRequiredWithGrace = 2;
        public const Int32 ProfileRequiredNoGrace = 3;
        public const Int32 ProfileNotCompleted = 18;
        public const Int32 ProfileCompleted = 53;

        // pro update recomendation
        public const Int32 NoAction = 0;
        public const Int32 MildWarning = 1;
        public const Int32 WarningWithUpdate = 2;
        public const Int32 PiracyAction = 3;

        /// <summary>
        /// TVE_LOW_LIMIT (60) and TVEEX_LOW_LIMIT (1024) are separate values, and neither is
        /// derived from the other.
        /// </summary>
        public const Int32 TVE_LOW_LIMIT = 60;

        // Added for virtualization
        public const Int32 PRODUCT_CODE_ZALVODOR = 1;
        /// <summary>
        /// Product codes are separate from the title codes above, so one cannot stand in for the
        /// other. For example, the endpoint title is 14 while its product code is 11.
        /// </summary>
        public const Int32 PRODUCT_CODE_VLOCITY_VM = 7;
        public const Int32 PRODUCT_CODE_VLOCITY_SERVER = 9;
        public const Int32 PRODUCT_CODE_VLOCITY_ENDPOINT = 11;


    }

    /// <summary>
    /// Defrag states form one unbroken run from 0 to 13. Each state is a single value, not a
    /// combinable flag.
    /// </summary>
    static class ConstantDEFRAGSTATE
    {
        public const int DEFRAG_STATE_NONE = 0;
        public const int DEFRAG_STATE_USER_STOPPED = 1;
        public const int DEFRAG_STATE_ANALYZING = 2;
        public const int DEFRAG_STATE_ANALYZED = 3;
        public const int DEFRAG_STATE_REANALYZING = 4;
        public const int DEFRAG_STATE_DEFRAGMENTING = 5;
        public const int DEFRAG_STATE_DEFRAGMENTED = 6;
        public const int DEFRAG_STATE_PREANALYZE = 7;
        public const int DEFRAG_STATE_PREDEFRAGMENT = 8;
        public const int DEFRAG_STATE_APM_SUSPEND = 9;
        public const int DEFRAG_STATE_SIZE_UNSUPPORTED = 10;
        public const int DEFRAG_STATE_ABORTED = 11;
        public const int DEFRAG_STATE_RECLAIMING = 12;
        public const int DEFRAG_STATE_RECLAIMED = 13;
    }

    static class ConstantsSSD
         {
             /// <summary>
             /// Each SSD flag has a mask equal to its bitwise complement, so flags &amp;=
             /// SSDOVERRIDEFLAGMASK clears bit 0x1 and keeps the rest. For example, 0x3 &amp;
             /// 0xFFFFFFFE = 0x2.
             /// </summary>
             public const uint SSDOVERRIDEFLAG       = 0x00000001;     // Forces the flags to be as they appear. 
             public const uint SSDOVERRIDEFLAGMASK   = 0xFFFFFFFE;

             /// <summary>
             /// This is bit 0x2, independent of the override bit, so both can be set at once as
             /// 0x3.
             /// </summary>
             public const uint SSDNATIVEFLAG         = 0x00000002;   // Indicates that Zalvodor detected an SSD disk.
             public const uint SSDNATIVEFLAGMASK     = 0xFFFFFFFD;
         } ;

    /// <summary>
    /// The byte codes 0 to 14 have no gaps, so they can index a 15-entry array by color code.
    /// </summary>
    public static class ConstantMapColor
    {
        public const byte SystemFileColor          = 0;
        public const byte PageFileColor            = 1;
        public const byte FragmentColor            = 2;
        public const byte UsedSpaceColor            = 3;
        public const byte FreeSpaceColor            = 4;
        public const byte DirectoryColor            = 5;
        public const byte MftZoneFreeSpaceColor     = 6;
        public const byte PerformanceColor          = 7;
        public const byte SystemFileColorFrag       = 8;
        public const byte SystemFileColorPerf       = 9;
        public const byte PageFileColorFrag         = 10;
        public const byte PageFileColorPerf         = 11;
        public const byte DirectoryColorFrag        = 12;
        public const byte DirectoryColorPerf        = 13;
        public const byte DirtyColor                = 14;
    } ;

}
