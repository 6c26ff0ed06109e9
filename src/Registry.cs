using System;
using System.Xml;
using System.Collections.Generic;

using Diskeeper.Core;
namespace IxtaNex
{
    /// <summary>
    /// Fetches and stores one registry value at a time through RpcCommMgr. A CMD_GET_REGISTRYDATA
    /// reply reaches getRegistryData via UIUpdate. That handler sets registryKey and one value
    /// field, then raises the string event for REG_SZ or the DWord event for REG_DWORD and
    /// REG_QWORD. Each reply overwrites the previous one, so listeners should read the fields while
    /// handling the event. SaveRegistryData only forwards the values and changes nothing locally.
    /// </summary>
    public class RegistryManager
    {
        private static RegistryManager _registryManager = null;

        private static UpdateEventHandler StringDataChangedEvent;
        public static event UpdateEventHandler OnUpdatedRegistryStringData
        {
            add { StringDataChangedEvent = (UpdateEventHandler)System.Delegate.Combine(StringDataChangedEvent, value); }
            remove { StringDataChangedEvent = (UpdateEventHandler)System.Delegate.Remove(StringDataChangedEvent, value); }
        }
        private static UpdateEventHandler DWordDataChangedEvent;
        public static event UpdateEventHandler OnUpdatedRegistryDWordData
        {
            add { DWordDataChangedEvent = (UpdateEventHandler)System.Delegate.Combine(DWordDataChangedEvent, value); }
            remove { DWordDataChangedEvent = (UpdateEventHandler)System.Delegate.Remove(DWordDataChangedEvent, value); }
        }

        private Dictionary<string, object> registryValue	= new Dictionary<string, object>();
        /// <summary>
        /// Value from the latest REG_SZ reply, unescaped.
        /// </summary>
        public string registryValueString = "";
        /// <summary>
        /// Shared by REG_DWORD and REG_QWORD replies; the later reply of either type overwrites it.
        /// </summary>
        public ulong registryValueWord = 0;
        public string registryKey		= "";

        private RegistryManager()
        {
            //////////////////////////////////////////////////////////////////////////
            /// subscribe to interested events
            //////////////////////////////////////////////////////////////////////////
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getRegistryData);
        }

        public static RegistryManager GetInstance()
        {
            if (_registryManager == null)
            {
                _registryManager = new RegistryManager();
            }

            return _registryManager;
        }

        private static bool StringDataChanged()
        {
            if (StringDataChangedEvent != null)
            {
                StringDataChangedEvent(null, new System.EventArgs());
            }

            return true;
        }

        private static bool DWordDataChanged()
        {
            if (DWordDataChangedEvent != null)
            {
                DWordDataChangedEvent(null, new System.EventArgs());
            }

            return true;
        }

        /// <summary>
        /// Reads the first RegistryValue element at any depth. If there is none, the handler
        /// returns without raising any event.
        /// </summary>
        protected void getRegistryData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (uint)DKUICOMMAND.CMD_GET_REGISTRYDATA)
                return;

            XmlDocument RegistryDataDoc = new XmlDocument();
            RegistryDataDoc.XmlResolver = null;
            RegistryDataDoc.LoadXml(e.CmdXml);

            XmlNodeList selectedRegistryDataNodeList = RegistryDataDoc.SelectNodes("//RegistryValue");
            if (selectedRegistryDataNodeList.Count == 0)
                return;
            
            XmlNode hNode = selectedRegistryDataNodeList[0];

            int nKeyType = XmlHelper.GetXmlIntValue(hNode, "type");
            // The key is stored before the type switch, so even a type with no matching case
            // updates registryKey but raises nothing.
            registryKey = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(hNode, "key"));
            switch (nKeyType)
            {
                case (int)NSRegistryType.REG_SZ:
                    registryValueString = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(hNode, "strvalue"));
                    StringDataChanged();
                    break;

                case (int)NSRegistryType.REG_DWORD:
                    registryValueWord = XmlHelper.GetXmlUInt64Value(hNode, "dWord");
                    DWordDataChanged();
                    break;

                // A QWORD is read from "qWord" yet raises the DWord event, so
                // OnUpdatedRegistryDWordData listeners receive both sizes.
                case (int)NSRegistryType.REG_QWORD:
                    registryValueWord = XmlHelper.GetXmlUInt64Value(hNode, "qWord");
                    DWordDataChanged();
                    break;

                default:
                    break;
            }
        }

        public void RequestRegistryData(uint type, string regPath, string regKey)
        {  
            RpcCommMgr.GetInstance().RequestRegistryData(type, regPath, regKey);
        }

        /// <summary>
        /// Takes one uint and one string for every type. Both are forwarded unchanged, and the
        /// reply, if any, arrives through getRegistryData.
        /// </summary>
        public void SaveRegistryData(uint type, string regPath, string regKey, uint dWord, string strvalue)
        {
            RpcCommMgr.GetInstance().SaveRegistryData(type, regPath, regKey, dWord, strvalue);
        }

    } //RegistryManager
}
