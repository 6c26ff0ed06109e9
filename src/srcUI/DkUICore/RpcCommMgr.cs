/*
 * Keeps one process-wide link to a service on the loopback port from the app settings, and turns
 * that link into events and commands. The first GetInstance builds the instance and, while still
 * holding its lock, raises a connecting message, makes one connection attempt and starts a
 * background reader thread that runs for the life of the process. The reader reads one frame at a
 * time and raises UIUpdate with the frame's id and its UTF-8 text. When the link ends, the reader
 * drops the stream, raises a disconnecting message and then retries about once a second. The
 * command methods build an XML body from name, value pairs and write one frame under _sendLock,
 * the lock that also guards every change to _stream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Diskeeper.Core.Interop;
using IxtaNex;

namespace Diskeeper.Core
{
    /// <summary>
    /// The UI's link to the local DKService: sends the managers' commands and raises UIUpdate,
    /// on the link's reader thread, for every message the service sends.
    /// </summary>
    public class RpcCommMgr
    {
        // Link state messages that RpcCommMgr raises itself
        private const uint LINK_CONNECTING = 9404;
        /// <summary>
        /// These ids reach listeners through UIUpdate exactly like the service's own messages,
        /// always with empty XML, so a listener can tell them apart only by id.
        /// </summary>
        private const uint LINK_DISCONNECTING = 9405;
        private const uint LINK_RECONNECTING = 9407;
        private const uint LINK_CONNECTED = 9410;

        /// <summary>
        /// This wait comes before each reconnect attempt, and attempts go on with no limit, so a
        /// service that stays down produces a reconnecting message about every second.
        /// </summary>
        private const int RECONNECT_DELAY_MS = 1000;

        private static RpcCommMgr _rpcCommMgr = null;
        /// <summary>
        /// This lock guards creation in GetInstance, so two threads calling it first at the same
        /// moment still get one instance and one reader thread.
        /// </summary>
        private static readonly object _instanceLock = new object();

        /// <summary>
        /// This lock is held for every change to _stream and for the whole of each frame write.
        /// Frames from different callers therefore never interleave, and the reader cannot clear
        /// the stream in the middle of a write.
        /// </summary>
        private readonly object _sendLock = new object();
        private readonly int _port;
        /// <summary>
        /// This is null while there is no link; only Connect sets it and only the reader clears it.
        /// </summary>
        private NetworkStream _stream;
        private Thread _reader;

        /// <summary>
        /// The event is static, so a listener can subscribe before any instance exists; a listener
        /// that subscribes after the first GetInstance misses the messages that Start raised.
        /// </summary>
        public static event UIUpdateEventHandler UIUpdate;

        /// <summary>
        /// Nothing in this class sets or reads this property; the class reports its state only
        /// through the link messages.
        /// </summary>
        public ServiceConnectionState ConnectionState { get; set; }

        private RpcCommMgr()
        {
            // The port is read once, so a later change to the setting has no effect on this
            // instance.
            _port = IxtaNex.Properties.Settings.Default.ServicePort;
        }

        public static RpcCommMgr GetInstance()
        {
            lock (_instanceLock)
            {
                if (_rpcCommMgr == null)
                {
                    // The instance is assigned before Start, so a listener that calls GetInstance
                    // from inside the first messages gets this instance back instead of building
                    // another; it runs on the same thread, and so inside the same lock.
                    _rpcCommMgr = new RpcCommMgr();
                    _rpcCommMgr.Start();
                }
            }

            return _rpcCommMgr;
        }

        private void Start()
        {
            // These first messages run on the caller's thread while _instanceLock is held; all
            // later ones run on the reader thread.
            RaiseUIUpdate(LINK_CONNECTING, "");
            // If this first attempt fails, no connected message is raised here; the reader then
            // finds _stream null and takes over the retries.
            if (Connect())
            {
                RaiseUIUpdate(LINK_CONNECTED, "");
            }

            // A background thread does not keep the process alive, and nothing in this class ever
            // stops it.
            _reader = new Thread(ReadLink) { Name = "RpcCommMgr", IsBackground = true };
            _reader.Start();
        }

        private bool Connect()
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, _port);
            }
            catch (SocketException ex)
            {
                // Only a SocketException is caught here; the client is closed and _stream keeps
                // its old value.
                LogHelper.Log(ex, "RpcCommMgr.Connect");
                client.Close();
                return false;
            }

            lock (_sendLock)
            {
                _stream = client.GetStream();
            }
            return true;
        }

        private void ReadLink()
        {
            while (true)
            {
                // The field is copied once per pass, so this pass reads from and closes one stream
                // even if _stream changes meanwhile.
                NetworkStream stream = _stream;
                if (stream == null)
                {
                    RaiseUIUpdate(LINK_RECONNECTING, "");
                    Thread.Sleep(RECONNECT_DELAY_MS);
                    if (Connect())
                    {
                        RaiseUIUpdate(LINK_CONNECTED, "");
                    }
                    continue;
                }

                uint cmdId;
                byte[] body;
                bool received;
                try
                {
                    // Read returns false when the other end closes the link, whether mid-frame or
                    // between frames; an IOException is logged and handled the same way.
                    received = RpcFrame.Read(stream, out cmdId, out body);
                }
                catch (IOException ex)
                {
                    LogHelper.Log(ex, "RpcCommMgr.ReadLink");
                    received = false;
                    cmdId = 0;
                    body = null;
                }

                if (received)
                {
                    // Listeners run here on the reader thread, so the next frame is not read until
                    // every listener has returned.
                    RaiseUIUpdate(cmdId, Encoding.UTF8.GetString(body));
                    continue;
                }

                // The field is cleared under the lock first, so any Send either finishes its write
                // before this point or finds null and drops its command. After a loss, listeners
                // see 9405, then 9407, then about a second later 9410 if the service answers, or
                // 9407 again if it does not.
                lock (_sendLock)
                {
                    _stream = null;
                }
                stream.Close();
                RaiseUIUpdate(LINK_DISCONNECTING, "");
            }
        }

        private void RaiseUIUpdate(uint cmdId, string cmdXml)
        {
            // The delegate is copied to a local so that a listener removed on another thread,
            // between the null check and the calls, cannot make it null here.
            UIUpdateEventHandler handlers = UIUpdate;
            if (handlers == null)
            {
                return;
            }

            DkUIEventArgs e = new DkUIEventArgs(cmdId, cmdXml);
            foreach (UIUpdateEventHandler handler in handlers.GetInvocationList())
            {
                // One listener's failure must not stop the others or the link
                try
                {
                    handler(this, e);
                }
                catch (Exception ex)
                {
                    // The exception is logged with the message id and swallowed, and the reader
                    // goes on to the next frame.
                    LogHelper.Log(ex, "RpcCommMgr.UIUpdate " + cmdId);
                }
            }
        }

        /// <summary>
        /// Nothing waits for an answer; any reply from the service can only come back later as a
        /// UIUpdate message on the reader thread.
        /// </summary>
        private void Send(uint cmdId, string argsXml)
        {
            lock (_sendLock)
            {
                if (_stream == null)
                {
                    // With no link, the command is logged and dropped rather than queued, so a
                    // command sent while reconnecting is lost.
                    LogHelper.Log("RpcCommMgr: no link to the service, command " + cmdId + " not sent");
                    return;
                }

                try
                {
                    // A failed write is logged but the stream is left in place; only the reader
                    // clears it, when its own read fails.
                    RpcFrame.Write(_stream, cmdId, Encoding.UTF8.GetBytes(argsXml));
                }
                catch (IOException ex)
                {
                    LogHelper.Log(ex, "RpcCommMgr.Send " + cmdId);
                }
            }
        }

        private void Send(RpcRequest request, params object[] namesAndValues)
        {
            // The request's enum value becomes the frame's command id; for example, StartAnalysis
            // sends 5001.
            Send((uint)request, Args(namesAndValues));
        }

        private static string Args(params object[] namesAndValues)
        {
            // With no pairs, this gives an Args element with no children, which is what
            // SendServiceCommand sends.
            return Element("Args", namesAndValues);
        }

        // <element><name>value</name>...</element>, from name, value pairs
        private static string Element(string element, params object[] namesAndValues)
        {
            // Even positions must hold string names, each followed by a value: a non-string name
            // throws InvalidCastException, and an odd count throws IndexOutOfRangeException at the
            // last name. For example, Element("Args", "Volume", "C:") gives <Args>, then the note
            // that XmlHelper.BuildNoteString makes for Volume and C:, then </Args>. The element
            // name itself is written as given.
            StringBuilder sb = new StringBuilder("<" + element + ">");
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                sb.Append(XmlHelper.BuildNoteString((string)namesAndValues[i], namesAndValues[i + 1]));
            }
            return sb.Append("</" + element + ">").ToString();
        }

        #region Commands

        /// <summary>
        /// Sends a caller-chosen id with an empty Args element, for commands that take no
        /// arguments.
        /// </summary>
        public void SendServiceCommand(uint cmdId)
        {
            Send(cmdId, Args());
        }

        /// <summary>
        /// Unlike the typed methods below, these take the id from the caller and send only the one
        /// named argument.
        /// </summary>
        public void DKRpcSendVolumeCommand(uint cmdId, string volume)
        {
            Send(cmdId, Args("Volume", volume));
        }

        public void DKRpcSendMultiVolumeCommand(uint cmdId, string volumes)
        {
            Send(cmdId, Args("Volumes", volumes));
        }

        public void StartAnalysis(string volume)
        {
            Send(RpcRequest.StartAnalysis, "Volume", volume);
        }

        public void SetDispDimensions(string volume, uint width, uint height)
        {
            Send(RpcRequest.SetDispDimensions, "Volume", volume, "Width", width, "Height", height);
        }

        public void RequestRegistryData(uint type, string path, string key)
        {
            Send(RpcRequest.RequestRegistryData, "type", type, "path", path, "key", key);
        }

        public void SaveRegistryData(uint type, string path, string key, uint dWord, string strvalue)
        {
            // All five values are sent whatever the type, each under its own name.
            Send(RpcRequest.SaveRegistryData, "type", type, "path", path, "key", key, "dWord", dWord, "strvalue", strvalue);
        }

        public void SaveProxyData(string address, string port, string userName, string password,
            bool requireAuthentication, bool useProxy, bool byPassLocal)
        {
            // Each value goes under the name written here; the bools are passed to BuildNoteString
            // as objects like every other value.
            Send(RpcRequest.SaveProxyData,
                "strAddress", address,
                "strPort", port,
                "strUserName", userName,
                "strPassword", password,
                "bRequireAuthentication", requireAuthentication,
                "bUseProxy", useProxy,
                "bByPassLocal", byPassLocal);
        }

        public void RequestHandleFragAverageTime(uint requestType)
        {
            Send(RpcRequest.RequestHandleFragAverageTime, "RequestType", requestType);
        }

        public void SendActivationCode(string activationCode)
        {
            Send(RpcRequest.SendActivationCode, "ActivationCode", activationCode);
        }

        public void SendActivationUserResponse(bool doActivateNow, int hoursTillNextReminder)
        {
            Send(RpcRequest.SendActivationUserResponse, "DoActivateNow", doActivateNow, "HoursTillNextReminder", hoursTillNextReminder);
        }

        public void SendCdKey(string cdKey)
        {
            Send(RpcRequest.SendCdKey, "CdKey", cdKey);
        }

        public void DkRpcSaveSchedule(string scheduleXml)
        {
            // The schedule XML is passed as one value, so how it appears inside the Schedule
            // element depends on XmlHelper.BuildNoteString.
            Send(RpcRequest.SaveSchedule, "Schedule", scheduleXml);
        }

        public void DKRpcUpdateVolumeState(string volume, bool isSsd)
        {
            Send(RpcRequest.UpdateVolumeState, "Volume", volume, "IsSSD", isSsd);
        }

        public void SaveExcludedItems(string items)
        {
            Send(RpcRequest.SaveExcludedItems, "Items", items);
        }

        public void RequestDirContent(string path)
        {
            Send(RpcRequest.RequestDirContent, "Path", path);
        }

        public void RequestIFAASTFile(string volumes)
        {
            Send(RpcRequest.RequestIFAASTFile, "Volumes", volumes);
        }

        public void SaveIFAASFile(string files)
        {
            Send(RpcRequest.SaveIFAASFile, "Files", files);
        }

        public void RequestJobLogData(string volumes, uint days, uint year, uint month, uint day)
        {
            Send(RpcRequest.RequestJobLogData, "Volumes", volumes, "Days", days, "Year", year, "Month", month, "Day", day);
        }

        public void RequestGraphData(string volume, uint viewBy, uint graphRange)
        {
            Send(RpcRequest.RequestGraphData, "Volume", volume, "ViewBy", viewBy, "GraphRange", graphRange);
        }

        public void RequestDashboardData(int dayType, UInt64 startGMTTime, UInt64 endGMTTime,
            int hourType, int startHour, int endHour, int peakType)
        {
            // The seven values are sent in this fixed order, and the two times go unchanged as
            // unsigned 64-bit numbers.
            Send(RpcRequest.RequestDashboardData,
                "DayType", dayType,
                "StartGMTTime", startGMTTime,
                "EndGMTTime", endGMTTime,
                "HourType", hourType,
                "StartHour", startHour,
                "EndHour", endHour,
                "PeakType", peakType);
        }

        public void RequestRWSystemSummary(uint days, uint flag)
        {
            Send(RpcRequest.RequestRWSystemSummary, "Days", days, "Flag", flag);
        }

        public void RequestRWVolumeSummary(string volumes, uint days)
        {
            Send(RpcRequest.RequestRWVolumeSummary, "Volumes", volumes, "Days", days);
        }

        public void RequestRecentlyFraggedFileList(string volumes)
        {
            Send(RpcRequest.RequestRecentlyFraggedFileList, "Volumes", volumes);
        }

        /// <summary>
        /// Sends the configuration as the groups that ConfigManager reads back, element by element.
        /// </summary>
        public void DKRpcSaveConfigurations(DKConfig config)
        {
            // The groups are joined in this order and, unlike the other commands, wrapped in
            // Configurations rather than Args. Flags become numbers here: AutoCheckWeekly true
            // gives AutoUpdateOption 1 and false gives 0, while EnablePromotion true gives
            // PromotionUserSelection 2 and false gives 1. bDkPerfOpOff is true when
            // CollectPerfDataNow is false.
            string groups =
                Element("UpdateConfig",
                    "AutoUpdateOption", config.AutoCheckWeekly ? 1 : 0) +
                Element("PromoConfig",
                    "PublicType", (int)config.PromotionType,
                    "PromotionUserSelection", config.EnablePromotion ? 2 : 1) +
                Element("LogOptions",
                    "bLogServiceStartStop", config.LogSvcStartStop,
                    "bLogDefragStartStop", config.LogDfrgStartStop,
                    "bLogDiskInformation", config.LogVolInfo,
                    "bLogFileInformation", config.LogFileInfo,
                    "bLogPageFileInformation", config.LogPageFileInfo,
                    "bLogDirectoryInformation", config.LogDirectoryInfo,
                    "bLogMFTInformation", config.LogMFTInfo,
                    "bLogOpsMngInformation", config.LogOpsManagerInfo) +
                Element("PowerOption",
                    "bPMNoBatteryOp", config.EnablePowerManagement) +
                Element("VSSOption",
                    "bVSSShowWarningMessage", config.ShowVSSOptionDialog,
                    "VSSManualDefragOption", config.VssOptionManual,
                    "VSSAutoDefragOption", config.VssOptionAuto) +
                Element("DataCollecion",
                    "bDkPerfOpOff", !config.CollectPerfDataNow,    // Reverse logic here
                    "bAutoSmartAnalysisEnabled", config.EnableDailyDataCollection,
                    "AllPRDataFilesSizeLimit", config.DataFileSizeMB) +
                Element("DefragOptions",
                    "AutoDefragOption", config.AutoDefragOption,
                    "Auto2DefragOption", config.Auto2DefragOption,
                    "ManualDefragOption", config.ManualDefragOption,
                    "TVEAutoDefragOption", config.TVEAutoDefragOption,
                    "TVEAuto2DefragOption", config.TVEAuto2DefragOption,
                    "TVEManualDefragOption", config.TVEManualDefragOption,
                    "TveDefragOption", config.TveDefragOption,
                    "TVEBeforeAndAfterAnalysis", config.TVEBeforeAndAfterAnalysis) +
                Element("NewVolOptions",
                    "IsEnableAutoDefrag", config.NewVolEnableAutoDefrag,
                    "IsEnableRightWrite", config.NewVolEnableIntelliwrite) +
                Element("DirConsolidate",
                    "EnableDirConsolidation", config.EnableDirConsolidation) +
                Element("Admin_Permission",
                    "AdminPermission", config.AdminPermissionEnable) +
                Element("GroupPolicy",
                    "IntelliMemoryIsGP", config.IntelliMemoryIsGP,
                    "FragEliminationIsGP", config.FragEliminationIsGP,
                    "SpaceReclamationIsGP", config.SpaceReclamationIsGP,
                    "SystemMonitorIsGP", config.SystemMonitorIsGP);

            // The body is sent through the raw Send so that its root element is Configurations.
            Send((uint)RpcRequest.SaveConfigurations, "<Configurations>" + groups + "</Configurations>");
        }

        #endregion

        /// <summary>
        /// Writes the password encrypted for this machine, base64, for the service to decrypt.
        /// </summary>
        public void EncryptPwd(StringBuilder encrypted, string password)
        {
            // LocalMachine scope with no extra entropy means any account on this machine can
            // unprotect the bytes, while another machine cannot.
            byte[] secret = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine);
            // The base64 text is appended to whatever the builder already holds; the builder is
            // not cleared first.
            encrypted.Append(Convert.ToBase64String(secret));
        }
    }
}
