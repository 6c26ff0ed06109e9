using System;
using System.Text;
using System.Threading;
using System.ServiceProcess;

using Diskeeper.Core;
using System.Xml;

namespace IxtaNex
{
    /// <summary>
    /// Wraps a ServiceController for the named service and asks the service, through DK_NetAPI,
    /// whether a reboot is required.
    /// </summary>
    public class ServiceManager
    {
        /// <summary>
        /// Serves as the "no valid answer" status: it is the initial value, it is reset on each
        /// request, and it is set when the reply cannot be parsed.
        /// </summary>
        private const UInt32 DFAPI_E_COM = 0xA101F001;

        private string serviceName = "V-locity";
        private ServiceController controller = new ServiceController();
        private bool _rebootRequired;
        public bool RebootRequired
        {
            get { return _rebootRequired; }
        }

        /// <summary>
        /// Occurs when [on updated reboot data].
        /// </summary>
        public static event UIVolumeUpdateEventHandler OnUpdatedRebootData;

        /// <summary>
        /// volRebootRequired error code
        /// </summary>
        public UInt32 _rebootRequiredDataStatus = DFAPI_E_COM;

        /// <summary>
        /// volRebootRequired Lock
        /// </summary>
        public Object _rebootReqiredDataLock = new Object();


        public ServiceManager()
        {
            controller.ServiceName = serviceName;
        }

        private static ServiceManager _instance;

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <returns></returns>
        public static ServiceManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ServiceManager();
            }

            return _instance;
        }

        /// <summary>
        /// set service name
        /// </summary>
        /// <param name="ServiceName">name of the service</param>
        public void setServiceName(string ServiceName)
        {
            serviceName = ServiceName;
            controller.ServiceName = serviceName;
        }

        /// <summary>
        /// get the system service status
        /// </summary>
        /// <returns>the service status</returns>
        public ServiceControllerStatus getStatus()
        {
            // ServiceController caches Status, so Refresh is needed to read the current state.
            controller.Refresh();
            return controller.Status;
        }

        /// <summary>
        /// Determines whether [is running].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is running]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsRunning()
        {
            controller.Refresh();
            return (controller.Status == ServiceControllerStatus.Running) ;
        }


  /// <summary>
  /// Determines whether [is xp system].
  /// </summary>
  /// <returns>
  /// 	<c>true</c> if [is xp system]; otherwise, <c>false</c>.
  /// </returns>
  public bool isXpSystem()
    {
        // 5.1 or 5.2 is XP's version value.
        if ((Environment.OSVersion.Version.Major == 5))
        {
            // Major 5 with minor 1 or 2 counts as XP; for example, 5.2 gives true and 6.1 gives
            // false.
            if (Environment.OSVersion.Version.Minor == 1)
            {
                // Windows XP 32 bit version.
                return true;
            }
            else if (Environment.OSVersion.Version.Minor == 2)
            {
                // Windows XP 64 bit version.
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            return false;
        }

    }

        /// <summary>
        /// check service running or not
        /// </summary>
        /// <returns>if service is running</returns>
        public bool CheckServiceRun()
        {
            /// in XP environment,it must be run as standalone mode and all commands to service got masked
            if ( isXpSystem())
            {
                // On XP this reports success without querying or starting the service.
                return true;
            }

            TimeSpan timeout = TimeSpan.FromMilliseconds(30000);
            controller.Refresh();

            if (controller.Status == ServiceControllerStatus.Running)
            {
                return true;
            }
            else if (controller.Status == ServiceControllerStatus.Stopped)
            {
                    // Only a Stopped service is started; pending states go straight to the wait
                    // below.
                    controller.Start(); 
            }
            // start to wait until running
            try
            {
                // Waits at most 30 seconds; a timeout or an invalid operation during the wait
                // returns false.
                controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    // Adds a fixed 5-second pause after Running is reached.
                    Thread.Sleep(5000);
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                return false;
            }
            if (controller.Status == ServiceControllerStatus.Running)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called when [updated reboot data changed].
        /// </summary>
        /// <returns></returns>
        private static bool RebootRequiredDataChanged()
        {
            if (OnUpdatedRebootData != null)
            {
                OnUpdatedRebootData(null, new VolumeEventArgs(""));
            }
            return true;
        }

        /// <summary>
        /// get request reboot required flag by commandline
        /// </summary>
        /// <param name="status">status of the command</param>
        /// <param name="xmldata">response data</param>
        protected void getRebootRequiredData(Int32 status, object xmldata)
        {
            // The status is stored before any parsing. A nonzero status skips the reply, leaving
            // _rebootRequired at the false set by the request.
            _rebootRequiredDataStatus = (UInt32)status;
            if (status != 0)
            {
                RebootRequiredDataChanged();
                return;
            }

            LogHelper.Log("Before: ServiceManager.getRebootRequiredData(): _rebootReqiredDataLock");
            lock (_rebootReqiredDataLock)
            {
                System.Text.Encoding encode;

                encode = System.Text.Encoding.Unicode;
                // The reply must be a byte array in UTF-16 little-endian (Encoding.Unicode).
                string oldString = encode.GetString((Byte[])xmldata);
                if (oldString.Length == 0)
                {
                    LogHelper.Log("RebootRequiredData XML empty. Exiting _rebootReqiredDataLock");
                    RebootRequiredDataChanged();
                return;
                }
                string newString = oldString.Replace("\r\n", "");

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;

                try
                {
                    xmldoc.LoadXml(newString);
                }
                catch (Exception ex)
                {
                    LogHelper.Log(ex, "getRebootRequiredData-Xml Loading");
                    // A parse failure overrides a zero status, so readers can tell that the flag
                    // is not valid.
                    _rebootRequiredDataStatus = DFAPI_E_COM;
                    RebootRequiredDataChanged();
                    return;
                }

                XmlNode rebootRequiredNode = xmldoc.SelectSingleNode("//RebootRequired");
                // Boolean.Parse accepts only "true" or "false", ignoring case and surrounding
                // whitespace.
                _rebootRequired = Boolean.Parse(rebootRequiredNode.InnerText);
            }

            // The event is raised on every path, failures included; subscribers must check
            // _rebootRequiredDataStatus before trusting RebootRequired.
            RebootRequiredDataChanged();
        }

        /// <summary>
        /// request reboot required flag by commandline
        /// </summary>
        public void RequestRebootRequiredData()
        {
            UInt64 requestId;
            Int32 status;

            System.Text.StringBuilder verb = new System.Text.StringBuilder("IsRebootRequired");
            System.Text.StringBuilder server_name = new System.Text.StringBuilder("/localnet/DKService");

            // Reset before sending, so a request that fails or is never answered reads as status
            // DFAPI_E_COM with the flag false.
            _rebootRequiredDataStatus = DFAPI_E_COM;
            _rebootRequired = false;

            System.Text.Encoding encode;
            encode = System.Text.Encoding.Unicode;
            // The request body is empty, so l is 0.
            byte[] ba = encode.GetBytes("");
            UInt32 l = (UInt32)ba.Length;

            status = DK_NetAPI.SendRequest(server_name, verb, new System.Text.StringBuilder("text/xml"), l, ba, out requestId);
            if (status == 0)
            {
                CommManager commManager = CommManager.GetInstance();
                // The callback is registered only when the send succeeds; on failure the status is
                // only logged and no event is raised.
                commManager.AddCallBackFunc(requestId, this.getRebootRequiredData);
            }
            else
            {
                Diskeeper.Core.LogHelper.Log("RequestRebootRequiredData Status: " + Convert.ToString(status));
            }
        }
    }
}
