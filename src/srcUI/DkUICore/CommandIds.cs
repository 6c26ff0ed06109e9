/*
 * Numbers the messages between the UI and the service in blocks of a thousand: engine commands and
 * notifications from 1001, settings and report commands from 2001, activation from 3001 and
 * service-to-UI items from 4001. No value appears in two blocks, so a uint command id matches one
 * member at most.
 */
namespace Diskeeper.Core
{
    /// <summary>
    /// Engine commands and the engine's notifications.
    /// </summary>
    public enum XmlCmdId
    {
        /// <summary>
        /// Commands to the engine run from 1001 to 1006; the engine's notifications start at 1101,
        /// and the gap keeps the two sets apart.
        /// </summary>
        DISKEEPER_CMD_DEFRAG = 1001,
        DISKEEPER_CMD_STOP = 1002,
        DISKEEPER_CMD_PAUSE = 1003,
        DISKEEPER_CMD_CONTINUE = 1004,
        DISKEEPER_CMD_START_RECLAM = 1005,
        DISKEEPER_CMD_ENGINES = 1006,

        DISKEEPER_CMD_ENGINE_NOTIFY = 1101,
        DISKEEPER_CMD_BEGIN_SCAN = 1102,
        DISKEEPER_CMD_ENGINE_PROGRESS_NOTIFY = 1103,
        DISKEEPER_CMD_DISPLAY_UPDATE = 1104,
        DISKEEPER_CMD_ANALYSIS_REPORT_COMPLETE = 1105,
        DISKEEPER_CMD_MOST_FRAGMENTED_FILE_LIST_AVAILABLE_NOTIFY = 1106,
        DISKEEPER_CMD_END_SCAN = 1107,
        DISKEEPER_CMD_ABORTED = 1108,
        DISKEEPER_CMD_PAUSED = 1109,
        DISKEEPER_CMD_CONTINUED = 1110,
        DISKEEPER_CMD_RECLAM_NOTIFY = 1111,
        DISKEEPER_CMD_TVE_PROGRESS_NOTIFY = 1112,
        DISKEEPER_CMD_APP_ENGINE_QUEUE_FAIL = 1113,
        DISKEEPER_CMD_ENGINE_TYPE = 1114,
        DISKEEPER_CMD_RW_NOTIFY = 1115,
        DISKEEPER_CMD_VOLUME_RW_NOTIFY = 1116,
        DISKEEPER_CMD_RFF_NOTIFY = 1117
    }

    /// <summary>
    /// UI commands of the settings, reports and registry, and their replies.
    /// </summary>
    public enum DKUICOMMAND
    {
        /// <summary>
        /// From 2001 to 2006 each request is odd and its reply is the next even number; 2007 and
        /// 2008 have no reply member.
        /// </summary>
        CMD_FETCH_PROXY_DATA = 2001,
        CMD_FETCH_PROXY_DATA_RESPONSE = 2002,
        CMD_GET_ACTIVE_PERFREPORT = 2003,
        CMD_GET_ACTIVE_PERFREPORT_RESPONSE = 2004,
        CMD_GET_EXPIRED_PERFREPORT = 2005,
        CMD_GET_EXPIRED_PERFREPORT_RESPONSE = 2006,
        CMD_FETCH_STATS_HANDLEFRAG = 2007,
        CMD_GET_REGISTRYDATA = 2008
    }

    /// <summary>
    /// Activation commands and their replies.
    /// </summary>
    public enum RpcServerUiCommands
    {
        /// <summary>
        /// Only the status and string requests have an id of their own; 3005 to 3007 are
        /// completions with no request member here.
        /// </summary>
        kUiCmd_GetActivationStatus = 3001,
        kUiCmd_GetActivationStatusCompleted = 3002,
        kUiCmd_GetActivationString = 3003,
        kUiCmd_GetActivationStringCompleted = 3004,
        kUiCmd_SubmitActivationCodeCompleted = 3005,
        kUiCmd_SetActivationUserResponseCompleted = 3006,
        kUiCmd_SubmitManualActivationCompleted = 3007
    }
}

namespace Dkcom
{
    /// <summary>
    /// These are uint constants rather than an enum, so they compare with a uint command id without
    /// a cast.
    /// </summary>
    public static class ServiceToUICmdId
    {
        public const uint SERVICE_GET_EXCLUDED_ITEMS = 4001;
        public const uint SERVICE_REPORT_EXCLUDED_ITEMS = 4002;
        public const uint SERVICE_REPORT_DIR_CONTENT = 4003;
        public const uint SERVICE_REPORT_IFAAST_DATA = 4004;
        public const uint SERVICE_START_IFAAST = 4005;
        public const uint SERVICE_STOP_IFAAST = 4006;
        public const uint SERVICE_REPORT_GOOD_JOB_HISTORY_DATA = 4007;
        public const uint SERVICE_REPORT_GRAPH_DATA = 4008;
    }
}
