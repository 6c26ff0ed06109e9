/*
 * Carries the service's proxy settings into the UI and sends edited settings back. RequestData
 * only sends a fetch command. The reply comes through RpcCommMgr.UIUpdate to getProxyData, which
 * overwrites the single ProxySettings object in place and raises OnUpdatedProxyData. Callers edit
 * proxySettings directly and then call SendData, which shortens some fields and passes all seven
 * values to RpcCommMgr.SaveProxyData.
 */
using System;
using System.Xml;

using Diskeeper.Core;
namespace IxtaNex
{
    /// <summary>
    /// Plain holder with no logic. The strings start as empty rather than null, which lets SendData
    /// read .Length without a null check.
    /// </summary>
    public class ProxySettings
    {
        ///<summary>  
        /// strAddress            = Proxy Address
        /// strPort               = Proxy port
        /// strUserName           = UserName to access the proxy 
        /// strPassword           = Password to access the proxy 
        /// bRequireAuthentication= Need to validate user name and password (Authenticate) to access the proxy
        /// bUseProxy             = Use Proxy or not.
        /// bByPassLocal          = Do not use Proxy for Local adderss.
        ///</summary>
        public string strAddress = string.Empty;
        /// <summary>
        /// Kept as text, not as a number. SendData cuts it to at most five characters.
        /// </summary>
        public string strPort = string.Empty;
        public string strUserName = string.Empty;
        public string strPassword = string.Empty;
        public bool bRequireAuthentication = false;
        public bool bUseProxy = false;
        public bool bByPassLocal = false;
    }

    public class ProxyDataManager
    {
        /// <summary>
        /// Created on the first GetInstance call. The constructor's UIUpdate subscription starts at
        /// that point.
        /// </summary>
        static private ProxyDataManager _proxyDataManager = null;
        private static UpdateEventHandler OnUpdatedProxyDataEvent;
        public static event UpdateEventHandler OnUpdatedProxyData
        {
            add { OnUpdatedProxyDataEvent = (UpdateEventHandler)System.Delegate.Combine(OnUpdatedProxyDataEvent, value); }
            remove { OnUpdatedProxyDataEvent = (UpdateEventHandler)System.Delegate.Remove(OnUpdatedProxyDataEvent, value); }
        }

        public ProxySettings proxySettings = new ProxySettings();

        private ProxyDataManager()
        {
            //////////////////////////////////////////////////////////////////////////
            /// subscribe to interested events
            //////////////////////////////////////////////////////////////////////////
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getProxyData);
        }

        public static ProxyDataManager GetInstance()
        {
            if (_proxyDataManager == null)
            {
                _proxyDataManager = new ProxyDataManager();
            }

            return _proxyDataManager;
        }

        /// <summary>
        /// Invokes listeners with a null sender and returns true every time.
        /// </summary>
        private static bool OnUpdatedProxyDataChanged()
        {
            if (OnUpdatedProxyDataEvent != null)
            {
                OnUpdatedProxyDataEvent(null, new System.EventArgs());
            }

            return true;
        }

        /// <summary>
        /// Accepts only CMD_FETCH_PROXY_DATA_RESPONSE replies and fills proxySettings from the
        /// first ProxyData element at any depth.
        /// </summary>
        protected void getProxyData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != (uint)DKUICOMMAND.CMD_FETCH_PROXY_DATA_RESPONSE)
                return;

            XmlDocument proxyDataDoc = new XmlDocument();
            proxyDataDoc.XmlResolver = null;
            proxyDataDoc.LoadXml(e.CmdXml);

            XmlNodeList proxyDataNodeList = proxyDataDoc.SelectNodes("//ProxyData");
            // With no ProxyData element the event still fires and proxySettings keeps its earlier
            // values.
            if (proxyDataNodeList == null || proxyDataNodeList.Count == 0)
            {
                OnUpdatedProxyDataChanged();
                return;
            }

            XmlNode hNode = proxyDataNodeList[0];

            // Address, user name and password pass through XmlHelper.UnescapeXML. The port and the
            // three flags are read as they stand.
            proxySettings.strAddress = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(hNode, "strAddress"));
            proxySettings.strPort = XmlHelper.GetXmlStringValue(hNode, "strPort");
            proxySettings.strUserName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(hNode, "strUserName"));
            proxySettings.strPassword = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(hNode, "strPassword"));
            proxySettings.bRequireAuthentication = XmlHelper.GetXmlBoolValue(hNode, "bRequireAuthentication");
            proxySettings.bUseProxy = XmlHelper.GetXmlBoolValue(hNode, "bUseProxy");
            proxySettings.bByPassLocal = XmlHelper.GetXmlBoolValue(hNode, "bByPassLocal");

            OnUpdatedProxyDataChanged();
        }

        public void RequestData()
        {
            RpcCommMgr.GetInstance().SendServiceCommand((uint)DKUICOMMAND.CMD_FETCH_PROXY_DATA);
        }

        /// <summary>
        /// Shortens the fields in place before sending, so the shortened values stay in
        /// proxySettings afterward. For example, a port of "123456" becomes "12345" through
        /// Remove(5), and a 130-character address keeps its first 127 characters.
        /// </summary>
        public void SendData()
        {
            if (proxySettings.strPort.Length > 5)
            {
                proxySettings.strPort = proxySettings.strPort.Remove(5);
            }
            if (proxySettings.strAddress.Length > 127)
            {
                proxySettings.strAddress = proxySettings.strAddress.Remove(127);
            }
            if (proxySettings.strUserName.Length > 127)
            {
                proxySettings.strUserName = proxySettings.strUserName.Remove(127);
            }

            RpcCommMgr.GetInstance().SaveProxyData(
                                                proxySettings.strAddress,
                                                proxySettings.strPort,
                                                proxySettings.strUserName,
                                                proxySettings.strPassword,
                                                proxySettings.bRequireAuthentication,
                                                proxySettings.bUseProxy,
                                                proxySettings.bByPassLocal
                                                );
        }


    } //ProxyDataManager
}
