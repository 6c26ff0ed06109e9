/*
 * Keeps the UI's copy of product activation state in step with a background service. Public
 * Request and Send methods forward commands through the RpcCommMgr singleton, and the answers come
 * back later through RpcCommMgr.UIUpdate. Five handlers, hooked up in the private constructor,
 * each pick out one completion command, parse its XML reply into public fields and raise a
 * matching static event. Subscribers then read those fields, or the GetProductStatus and
 * GetManualActivationStatus mappings, from the shared instance returned by GetInstance.
 */
using System;
using System.Xml;
using System.ServiceProcess;
using Diskeeper.Core;

namespace IxtaNex
{
    public class ActivationManager
    {
        /// <summary>
        /// Upper bound for ActivationHoursLeft, 365 days times 24 hours; larger reported values are
        /// reset to zero.
        /// </summary>
        private const UInt32 kiHoursInYear = 8760;
        /// <summary>
        /// Status codes compared against StatusCode values from the service replies; only the two
        /// status mappings at the end of the class read them.
        /// </summary>
        private const UInt32 kiSuccess = 0;
        private const UInt32 kiAlreadyActivated = 0xFF000015;
        private const UInt32 kiProProductKeyOnly = 0xFF00001C;
        private const UInt32 kiWrongLength = 0xFF000029;
        private const UInt32 kiWrongCharacters = 0xFF00001E;
        private const UInt32 kiWrongProduct = 0xFF00001D;
        private const UInt32 kiInvalidData = 0xFF000011;
        private const UInt32 kiLengthDataMismatch = 0xFF00002D;
        private const UInt32 kiTimestampError = 0xFF000028;
        private const UInt32 kiInvalidFormat = 0xFF000003;
        private const UInt32 kiInputTooShort = 0xFF000004;
        private const UInt32 kiActivationFailed = 0xFF00002C;
        private const UInt32 kiPartialSuccess = 0xFF00002E;

        /// <summary>
        /// Set by getActivationStatusData from the latest ActivationData reply; each keeps its
        /// default until the first such reply arrives.
        /// </summary>
        public bool IsActivationRequired = false;
        public UInt32 ActivationHoursLeft = 0;
        public string activationString = "";
        public bool bNotifyUser = false;
        public UInt32 featuresToActivate;
        public UInt32 attemptStatusCode = 0;
        public UInt32 manualActivationStatusCode = 0;
        /// <summary>
        /// DoActivateNow and HoursTillNextReminder are not assigned anywhere in this class;
        /// SendActivationUserResponse takes same-named parameters instead.
        /// </summary>
        public bool DoActivateNow = false;
        public UInt32 HoursTillNextReminder = 0;
        /// <summary>
        /// Filled from ProductStatus replies, separately from IsActivationRequired, and read by
        /// GetProductStatus.
        /// </summary>
        public bool IsProActivationRequired = false;
        public UInt32 statusCode = 0;
        /// <summary>
        /// The events are static while the data is per instance, so handlers receive a null sender
        /// and read results through GetInstance.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedActivationStatusData;
        public static event UpdateEventHandler OnUpdatedManualActivationStatusData;
        public static event UpdateEventHandler OnUpdatedActivationAttemptStatusData;
        public static event UpdateEventHandler OnUpdatedActivationStringData;
        public static event UpdateEventHandler OnUpdatedProductStatus;
        static ActivationManager _activationManager = null;

        #region SingletonImpl

        /// <summary>
        /// Subscribes each reply handler once. Since only GetInstance calls this, every UIUpdate
        /// reaches all five handlers a single time, and each handler ignores command ids other than
        /// its own.
        /// </summary>
        private ActivationManager()
        {
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getActivationStatusData);
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getActivationAttemptStatus);
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getManualActivationStatus);
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getActivationString);
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getProductStatus);
        }

        /// <summary>
        /// Creates the instance on first call; the handlers are subscribed only from then on, so
        /// replies raised earlier are not captured.
        /// </summary>
        public static ActivationManager GetInstance()
        {
            if (_activationManager == null)
            {
                _activationManager = new ActivationManager();
            }

            return _activationManager;
        }
        #endregion


        /// <summary>
        /// Raises the event only when something is subscribed; the return value is always true and
        /// unused here.
        /// </summary>
        private static bool ActivationStatusDataChanged()
        {
            if (OnUpdatedActivationStatusData != null)
                OnUpdatedActivationStatusData(null, new EventArgs());

            return true;
        }

        private static bool OnUpdatedActivationAttemptStatusDataChanged()
        {
            if (OnUpdatedActivationAttemptStatusData != null)
                OnUpdatedActivationAttemptStatusData(null, new EventArgs());

            return true;
        }

        private static bool OnUpdatedManualActivationStatusDataChanged()
        {
            if (OnUpdatedManualActivationStatusData != null)
                OnUpdatedManualActivationStatusData(null, new EventArgs());

            return true;
        }


        private static bool OnUpdatedActivationStringChanged()
        {
            if (OnUpdatedActivationStringData != null)
                OnUpdatedActivationStringData(null, new EventArgs());

            return true;
        }

        private static bool OnUpdatedProductStatusChanged()
        {
            if (OnUpdatedProductStatus != null)
                OnUpdatedProductStatus(null, new EventArgs());

            return true;
        }



        /// <summary>
        /// Reads only the first ActivationData element. A reply without one leaves every field
        /// unchanged and raises no event.
        /// </summary>
        protected void getActivationStatusData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (uint)RpcServerUiCommands.kUiCmd_GetActivationStatusCompleted)
                return;

            XmlDocument reply = new XmlDocument();
            // Clearing the resolver stops LoadXml from resolving external DTDs or entities named
            // in the service's reply.
            reply.XmlResolver = null;

            // Malformed XML makes LoadXml throw before any field is touched.
            reply.LoadXml(e.CmdXml);

            XmlNodeList nodes = reply.SelectNodes("//ActivationData");

            if (nodes.Count == 0)
                return;

            XmlNode node = nodes[0];

            IsActivationRequired = XmlHelper.GetXmlBoolValue(node, "IsActivationRequired");
            ActivationHoursLeft = XmlHelper.GetXmlUIntValue(node, "ActivationHoursLeft");
            bNotifyUser = XmlHelper.GetXmlBoolValue(node, "bNotifyUser");
            featuresToActivate = XmlHelper.GetXmlUInt32Value(node, "featuresToActivate");

            // Out-of-range counts collapse to zero: 9000 becomes 0, while 8760 is kept.
            if (ActivationHoursLeft > kiHoursInYear)
            {
                ActivationHoursLeft = 0;
            }

            ActivationStatusDataChanged();
        }

        /// <summary>
        /// The StatusCode stored here is the value that GetManualActivationStatus maps.
        /// </summary>
        protected void getManualActivationStatus(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (uint)RpcServerUiCommands.kUiCmd_SubmitManualActivationCompleted)
                return;

            XmlDocument reply = new XmlDocument();
            reply.XmlResolver = null;

            reply.LoadXml(e.CmdXml);

            XmlNodeList nodes = reply.SelectNodes("//AttemptStatus");

            if (nodes.Count == 0)
                return;

            XmlNode node = nodes[0];

            manualActivationStatusCode = XmlHelper.GetXmlUInt32Value(node, "StatusCode");

            OnUpdatedManualActivationStatusDataChanged();
        }



        /// <summary>
        /// Only sends the command; the answer comes back later through getActivationStatusData and
        /// OnUpdatedActivationStatusData.
        /// </summary>
        public void RequestActivationData()
        {
            RpcCommMgr.GetInstance().SendServiceCommand((uint)RpcServerUiCommands.kUiCmd_GetActivationStatus);
        }


        /// <summary>
        /// Reads the same AttemptStatus element as the manual path but stores it in
        /// attemptStatusCode, which no mapping in this class interprets.
        /// </summary>
        protected void getActivationAttemptStatus(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (uint)RpcServerUiCommands.kUiCmd_SetActivationUserResponseCompleted)
                return;

            XmlDocument reply = new XmlDocument();
            reply.XmlResolver = null;

            reply.LoadXml(e.CmdXml);

            XmlNodeList nodes = reply.SelectNodes("//AttemptStatus");

            if (nodes.Count == 0)
                return;

            XmlNode node = nodes[0];

            attemptStatusCode = XmlHelper.GetXmlUInt32Value(node, "StatusCode");

            OnUpdatedActivationAttemptStatusDataChanged();
        }

        protected void getActivationString(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (uint)RpcServerUiCommands.kUiCmd_GetActivationStringCompleted)
                return;

            XmlDocument reply = new XmlDocument();
            reply.XmlResolver = null;

            reply.LoadXml(e.CmdXml);

            XmlNodeList nodes = reply.SelectNodes("//ActivationStringData");

            if (nodes.Count == 0)
                return;

            XmlNode node = nodes[0];

            // The value is unescaped after reading, so XML escapes in it are turned back into
            // plain characters before storage.
            activationString = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(node, "ActivationString"));

            OnUpdatedActivationStringChanged();

        }

        /// <summary>
        /// Its StatusCode and IsActivationRequired go to statusCode and IsProActivationRequired,
        /// the inputs of GetProductStatus.
        /// </summary>
        protected void getProductStatus(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (uint)RpcServerUiCommands.kUiCmd_SubmitActivationCodeCompleted) 
                return;
            
            XmlDocument reply = new XmlDocument();
            reply.XmlResolver = null;

            reply.LoadXml(e.CmdXml);

            XmlNodeList nodes = reply.SelectNodes("//ProductStatus");

            if (nodes.Count == 0)
                return;

            XmlNode node = nodes[0];

            IsProActivationRequired = XmlHelper.GetXmlBoolValue(node,"IsActivationRequired");
            statusCode = XmlHelper.GetXmlUIntValue(node, "StatusCode");

            OnUpdatedProductStatusChanged();
        }



        /// <summary>
        /// Passes the code to RpcCommMgr as given, with no checks here.
        /// </summary>
        public void SendActivationCode(string activationCode)
        {
            RpcCommMgr.GetInstance().SendActivationCode(activationCode);
        }

        public void RequestActivationStringData()
        {
            RpcCommMgr.GetInstance().SendServiceCommand((uint)RpcServerUiCommands.kUiCmd_GetActivationString);
        }

        /// <summary>
        /// Activating now forces the reminder delay to zero: (true, 24) is sent as (true, 0), while
        /// (false, 24) goes out unchanged. The parameters shadow the same-named fields, which stay
        /// untouched.
        /// </summary>
        public void SendActivationUserResponse(bool DoActivateNow,int HoursTillNextReminder)
        {
            if (DoActivateNow)
                HoursTillNextReminder = 0;

            RpcCommMgr.GetInstance().SendActivationUserResponse(DoActivateNow, HoursTillNextReminder);
        }
               
        /// <summary>
        /// Passes the key to RpcCommMgr as given, with no checks here.
        /// </summary>
        public void SendCdKey(string CdKey)
        {
            RpcCommMgr.GetInstance().SendCdKey(CdKey);
        }

        /// <summary>
        /// Checks in order. kiSuccess gives Successfull whatever IsProActivationRequired says,
        /// kiAlreadyActivated gives Exist, the four key-format codes give InvalidKey, and any other
        /// code gives Unknown. statusCode starts at 0, so before any reply this returns
        /// Successfull.
        /// </summary>
        public ProductStatus GetProductStatus()
        {
            if (statusCode == kiSuccess && !IsProActivationRequired)
                return ProductStatus.Successfull;
            else 
                if (statusCode == kiAlreadyActivated)
                    return ProductStatus.Exist;
            else
                if (statusCode == kiSuccess && IsProActivationRequired)
                    return ProductStatus.Successfull;
            else 
                if(statusCode == kiProProductKeyOnly  ||
                   statusCode == kiWrongLength        || 
                   statusCode == kiWrongCharacters    ||
                   statusCode == kiWrongProduct)
                return ProductStatus.InvalidKey;

            return ProductStatus.Unknown;
        }

        /// <summary>
        /// 0 gives Successfull and the five input-error codes give InvalidDataInput.
        /// kiActivationFailed and kiPartialSuccess map to their own values. Any unrecognized code
        /// also falls back to InvalidDataInput; for example, 0xFF000015 returns InvalidDataInput.
        /// </summary>
        public ManualStatus GetManualActivationStatus()
        {

            if (manualActivationStatusCode == kiSuccess)
                return ManualStatus.Successfull;
            else
                if (manualActivationStatusCode == kiInvalidData ||
                    manualActivationStatusCode == kiLengthDataMismatch ||
                    manualActivationStatusCode == kiTimestampError ||
                    manualActivationStatusCode == kiInvalidFormat ||
                    manualActivationStatusCode == kiInputTooShort)
                    return ManualStatus.InvalidDataInput;
            else
                    if(manualActivationStatusCode == kiActivationFailed)
                  return ManualStatus.ActivationFailed;
            else
                if(manualActivationStatusCode == kiPartialSuccess)
                    return ManualStatus.PartialSuccess;

            return ManualStatus.InvalidDataInput;
        }
 
    }
}
