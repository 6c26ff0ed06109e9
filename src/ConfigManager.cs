/*
 * Keeps one shared DKConfig copy of service settings in step with a service reached through
 * RpcCommMgr. The private constructor hooks getData to RpcCommMgr.UIUpdate, so incoming messages
 * are handled only after GetInstance has been called once. getData maps four command ids onto
 * RpcCommMgr's connection state. It parses the XML of eleven other ids into DKConfigData and
 * raises OnUpdatedData after the group-policy message. RequestData sends the request commands, and
 * SaveData or SendData sends the whole DKConfigData object back in one call.
 */
using System;
using Diskeeper.Core;
using Diskeeper.Core.Interop;
using System.IO;
using System.Xml;

namespace IxtaNex
{
    public class ConfigManager
    {
        ///////////////////////////////////
        // member variables
        ///////////////////////////////////
        private static ConfigManager _configManager = null;

        /// <summary>
        /// getData writes into this object in place as messages arrive, and SendData sends the same
        /// object, so edits a caller makes here are exactly what gets saved.
        /// </summary>
        public DKConfig DKConfigData = new DKConfig();

        ///////////////////////////////////
        // constructors / destructors
        ///////////////////////////////////
        private ConfigManager()
        {
            // UIUpdate is static on RpcCommMgr and nothing here unsubscribes. Because the
            // constructor is private, it runs once per singleton, so the handler is added once.
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getData);
        }

        /// <summary>
        /// Static, so listeners can subscribe without an instance; it is raised with a null sender
        /// and an empty EventArgs.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedData;

        ///////////////////////////////////
        // methods
        ///////////////////////////////////
        public void SaveData()
        {
            // Same as SendData: the whole DKConfigData object is sent, not only the changed
            // fields.
            SendData();
        }

        public static ConfigManager GetInstance()
        {
            // There is no locking here; the first call creates the instance and later calls return
            // that same object.
            if (_configManager == null)
            {
                _configManager = new ConfigManager();
            }

            return _configManager;
        }

        private static bool DataChanged()
        {
            // The event is null when nobody has subscribed; this check avoids invoking a null
            // delegate.
            if (OnUpdatedData != null)
            {
                OnUpdatedData(null, new EventArgs());
            }
            // Returns true on every path.
            return true;
        }

        #region Communication
        /// <summary>
        /// Handler for every UIUpdate message. Connection-state ids are applied first and return
        /// early. Then only the eleven config ids listed below are parsed, and all other ids are
        /// ignored.
        /// </summary>
        protected void getData(object sender, DkUIEventArgs e)
        {
            //check connection state
            if (e.CmdId == 9404)
            {
                // Ids 9404, 9407, 9405 and 9410 each set one connection state on the RpcCommMgr
                // singleton and stop; their payload is not parsed.
                RpcCommMgr.GetInstance().ConnectionState = ServiceConnectionState.Connecting;
                return;
            }
            if (e.CmdId == 9407)
            {
                RpcCommMgr.GetInstance().ConnectionState = ServiceConnectionState.Reconnecting;
                return;
            }
            if (e.CmdId == 9405)
            {
                RpcCommMgr.GetInstance().ConnectionState = ServiceConnectionState.Disconnecting;
                return;
            }
            if (e.CmdId == 9410)
            {
                RpcCommMgr.GetInstance().ConnectionState = ServiceConnectionState.Connected;
                return;
            }

            //now only intresting in config message
            XmlDocument xmlDoc;
            // Only ids in this list have their CmdXml loaded; any other id returns before anything
            // in DKConfigData changes.
            switch (e.CmdId)
            {
                case 9461:
                case 9564:
                case 8616:
                case 8533:
                case 9558:
                case 9475:
                case 8522:
                case 9548:
                case 9458:
                case 9483:
                case 8993:
                    xmlDoc = new XmlDocument();
                    // A null resolver stops LoadXml from fetching external DTDs or entities named
                    // in the message.
                    xmlDoc.XmlResolver = null;
                    // LoadXml throws XmlException on malformed or empty text, and nothing here
                    // catches it, so such a payload leaves DKConfigData as it was.
                    xmlDoc.LoadXml(e.CmdXml);
                    break;
                default:
                   return;
            }

            XmlNodeList list;
            // Each case takes the first element of its name found anywhere in the document with a
            // // search and reads integer children from it. Boolean fields are true only for the
            // exact value tested: AutoUpdateOption 1 gives true, while 0 or 2 gives false.
            switch (e.CmdId)
            {
                case 9461:
                    //UpdateConfig
                    list = xmlDoc.SelectNodes("//UpdateConfig");
                    DKConfigData.AutoCheckWeekly = (XmlHelper.GetXmlInt32Value(list[0], "AutoUpdateOption") == 1);
                    return;

                case 9564:
                    //PromoConfig
                    list = xmlDoc.SelectNodes("//PromoConfig");
                    DKConfigData.PromotionType = (PROMO_TYPE)XmlHelper.GetXmlInt32Value(list[0], "PublicType");
                    // This test is == 2, not == 1, so PromotionUserSelection 2 enables the field
                    // and 1 disables it. PublicType is cast straight to PROMO_TYPE, so any integer
                    // is stored as is.
                    DKConfigData.EnablePromotion = (XmlHelper.GetXmlInt32Value(list[0], "PromotionUserSelection") == 2);
                    return;

                case 8616:
                    //LogOptions
                    list = xmlDoc.SelectNodes("//LogOptions");
                    DKConfigData.LogSvcStartStop = (XmlHelper.GetXmlInt32Value(list[0], "bLogServiceStartStop") == 1);
                    DKConfigData.LogDfrgStartStop = (XmlHelper.GetXmlInt32Value(list[0], "bLogDefragStartStop") == 1);
                    DKConfigData.LogVolInfo = (XmlHelper.GetXmlInt32Value(list[0], "bLogDiskInformation") == 1);
                    DKConfigData.LogFileInfo = (XmlHelper.GetXmlInt32Value(list[0], "bLogFileInformation") == 1);
                    DKConfigData.LogPageFileInfo = (XmlHelper.GetXmlInt32Value(list[0], "bLogPageFileInformation") == 1);
                    DKConfigData.LogDirectoryInfo = (XmlHelper.GetXmlInt32Value(list[0], "bLogDirectoryInformation") == 1);
                    DKConfigData.LogMFTInfo = (XmlHelper.GetXmlInt32Value(list[0], "bLogMFTInformation") == 1);
                    DKConfigData.LogOpsManagerInfo = (XmlHelper.GetXmlInt32Value(list[0], "bLogOpsMngInformation") == 1);
                    return;

                case 8533:
                    //PowerOption
                    list = xmlDoc.SelectNodes("//PowerOption");
                    DKConfigData.EnablePowerManagement = (XmlHelper.GetXmlInt32Value(list[0], "bPMNoBatteryOp") == 1);
                    return;

                case 9558:
                    //VSSOption
                    list = xmlDoc.SelectNodes("//VSSOption");
                    DKConfigData.ShowVSSOptionDialog = (XmlHelper.GetXmlInt32Value(list[0], "bVSSShowWarningMessage") == 1);
                    DKConfigData.VssOptionManual = XmlHelper.GetXmlInt32Value(list[0], "VSSManualDefragOption");
                    DKConfigData.VssOptionAuto = XmlHelper.GetXmlInt32Value(list[0], "VSSAutoDefragOption");
                    return;

                case 9475:
                    //DataCollecion
                    list = xmlDoc.SelectNodes("//DataCollecion");
                    // bDkPerfOpOff 0 gives true here, and 1 gives false.
                    DKConfigData.CollectPerfDataNow = XmlHelper.GetXmlInt32Value(list[0], "bDkPerfOpOff") == 0;    // Reverse logic here
                    DKConfigData.EnableDailyDataCollection = (XmlHelper.GetXmlInt32Value(list[0], "bAutoSmartAnalysisEnabled") == 1);
                    DKConfigData.DataFileSizeMB = XmlHelper.GetXmlInt32Value(list[0], "AllPRDataFilesSizeLimit");
                    return;

                case 8522:
                    //DefragOptions
                    list = xmlDoc.SelectNodes("//DefragOptions");
                    // The defrag option fields are stored as raw integers, not turned into
                    // booleans.
                    DKConfigData.AutoDefragOption = XmlHelper.GetXmlInt32Value(list[0], "AutoDefragOption");
                    DKConfigData.Auto2DefragOption = XmlHelper.GetXmlInt32Value(list[0], "Auto2DefragOption");
                    DKConfigData.ManualDefragOption = XmlHelper.GetXmlInt32Value(list[0], "ManualDefragOption");
                    DKConfigData.TVEAutoDefragOption = XmlHelper.GetXmlInt32Value(list[0], "TVEAutoDefragOption");
                    DKConfigData.TVEAuto2DefragOption = XmlHelper.GetXmlInt32Value(list[0], "TVEAuto2DefragOption");
                    DKConfigData.TVEManualDefragOption = XmlHelper.GetXmlInt32Value(list[0], "TVEManualDefragOption");
                    DKConfigData.TveDefragOption = XmlHelper.GetXmlInt32Value(list[0], "TveDefragOption");
                    DKConfigData.TVEBeforeAndAfterAnalysis = XmlHelper.GetXmlInt32Value(list[0], "TVEBeforeAndAfterAnalysis");
                    return;

                case 9548:
                    //New Volumes
                    list = xmlDoc.SelectNodes("//NewVolOptions");
                    DKConfigData.NewVolEnableAutoDefrag = (XmlHelper.GetXmlInt32Value(list[0], "IsEnableAutoDefrag") == 1);
                    DKConfigData.NewVolEnableIntelliwrite = (XmlHelper.GetXmlInt32Value(list[0], "IsEnableRightWrite") == 1);
                    return;

                case 9458:
                    //Directory Consolidation
                    list = xmlDoc.SelectNodes("//DirConsolidate");
                    DKConfigData.EnableDirConsolidation = (XmlHelper.GetXmlInt32Value(list[0], "EnableDirConsolidation") == 1);
                    return;

                case 9483:
                    //Admin privilege checking
                    list = xmlDoc.SelectNodes("//Admin_Permission");
                    DKConfigData.AdminPermissionEnable = (XmlHelper.GetXmlInt32Value(list[0], "AdminPermission") == 1);
                    return;

                case 8993:
                    //Group Policy
                    list = xmlDoc.SelectNodes("//GroupPolicy");
                    DKConfigData.IntelliMemoryIsGP = (XmlHelper.GetXmlInt32Value(list[0], "IntelliMemoryIsGP") == 1);
                    DKConfigData.FragEliminationIsGP = (XmlHelper.GetXmlInt32Value(list[0], "FragEliminationIsGP") == 1);
                    DKConfigData.SpaceReclamationIsGP = (XmlHelper.GetXmlInt32Value(list[0], "SpaceReclamationIsGP") == 1);
                    DKConfigData.SystemMonitorIsGP = (XmlHelper.GetXmlInt32Value(list[0], "SystemMonitorIsGP") == 1);
                    // This branch uses break rather than return, so it continues to DataChanged
                    // below and listeners are notified after the group-policy fields are stored.
                    break;

                default:
                    return;
            }
            DataChanged();
        }

        /// <summary>
        /// Sends eleven request commands in a fixed order and waits for none of them. DKConfigData
        /// changes only later, when getData handles incoming messages.
        /// </summary>
        public void RequestData()
        {
            //Updates
            RpcCommMgr.GetInstance().SendServiceCommand(9468);
            //Promotions
            RpcCommMgr.GetInstance().SendServiceCommand(9566);
            //Logging
            RpcCommMgr.GetInstance().SendServiceCommand(8615);
            //Power 
            RpcCommMgr.GetInstance().SendServiceCommand(8531);
            //VSS
            RpcCommMgr.GetInstance().SendServiceCommand(9557);
            //Data Collection
            RpcCommMgr.GetInstance().SendServiceCommand(9473);
            //DefragOptions
            RpcCommMgr.GetInstance().SendServiceCommand(8521);
            //New Volume options
            RpcCommMgr.GetInstance().SendServiceCommand(9547);
            //Directory Consolidation
            RpcCommMgr.GetInstance().SendServiceCommand(9500);
            //Admin privilege checking option
            RpcCommMgr.GetInstance().SendServiceCommand(9504);
            //Group Policy
            RpcCommMgr.GetInstance().SendServiceCommand(8994);
        }

        public void SendData()
        {
            // Sends the entire settings object through the RpcCommMgr singleton.
            RpcCommMgr.GetInstance().DKRpcSaveConfigurations(DKConfigData);
        }
        #endregion
    }
}
