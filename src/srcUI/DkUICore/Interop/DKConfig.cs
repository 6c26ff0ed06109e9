/*
 * Holds the service's configuration as public fields, grouped by setting. It has no constructor or
 * logic, so a new instance has every bool false, every number zero and PromotionType 0 until the
 * fields are set.
 */
namespace Diskeeper.Core.Interop
{
    /// <summary>
    /// Declares no members, so any value that PromotionType holds comes from a cast of an int.
    /// </summary>
    public enum PROMO_TYPE
    {
    }

    /// <summary>
    /// The service's configuration, as ConfigManager reads it group by group.
    /// </summary>
    public class DKConfig
    {
        // UpdateConfig
        public bool AutoCheckWeekly;

        // PromoConfig
        public PROMO_TYPE PromotionType;
        public bool EnablePromotion;

        // LogOptions
        public bool LogSvcStartStop;
        public bool LogDfrgStartStop;
        public bool LogVolInfo;
        public bool LogFileInfo;
        public bool LogPageFileInfo;
        public bool LogDirectoryInfo;
        public bool LogMFTInfo;
        public bool LogOpsManagerInfo;

        // PowerOption
        public bool EnablePowerManagement;

        // VSSOption
        public bool ShowVSSOptionDialog;
        /// <summary>
        /// The VSS, defrag and TVE options are ints rather than bools, so they can hold more than
        /// on and off; nothing here checks their range.
        /// </summary>
        public int VssOptionManual;
        public int VssOptionAuto;

        // DataCollecion
        public bool CollectPerfDataNow;
        public bool EnableDailyDataCollection;
        public int DataFileSizeMB;

        // DefragOptions
        public int AutoDefragOption;
        public int Auto2DefragOption;
        public int ManualDefragOption;
        public int TVEAutoDefragOption;
        public int TVEAuto2DefragOption;
        public int TVEManualDefragOption;
        public int TveDefragOption;
        public int TVEBeforeAndAfterAnalysis;

        // NewVolOptions
        public bool NewVolEnableAutoDefrag;
        public bool NewVolEnableIntelliwrite;

        // DirConsolidate
        public bool EnableDirConsolidation;

        // Admin_Permission
        public bool AdminPermissionEnable;

        // GroupPolicy
        public bool IntelliMemoryIsGP;
        public bool FragEliminationIsGP;
        public bool SpaceReclamationIsGP;
        public bool SystemMonitorIsGP;
    }
}
