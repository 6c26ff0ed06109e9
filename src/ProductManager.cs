/*
 * Keeps a cache of the licensing and product data a background service sends, and answers the UI's
 * questions about edition, enabled features, trial and profile state from that cache. A single
 * lazily created instance attaches GetData and getLocalActivationData to RpcCommMgr.UIUpdate.
 * RequestData sends the service commands, and each matching reply's XML is parsed into
 * DkProductData or ActivationData, after which OnUpdatedData is raised. The Request... methods for
 * dates, dashboard settings and URLs go through RegistryManager instead, and GetFromRegistry sorts
 * each reply by key into public fields, building URLs from values gathered earlier. Nothing here
 * waits for a reply, so callers should read results only after the matching static event fires.
 */
using System;
using System.Text;
using System.Xml;
using Diskeeper.Core;

namespace IxtaNex
{
    public class ProductManager
    {
        private bool editionChanged = false;

        /// <summary>
        /// Holds the fields parsed by GetData. Every version, edition, feature, trial and profile
        /// query below reads it, so until the first product data message is handled they return
        /// whatever a new DK_PRODUCT_DATA holds.
        /// </summary>
        private DK_PRODUCT_DATA DkProductData = new DK_PRODUCT_DATA();

        /// <summary>
        /// Filled by getLocalActivationData. It supplies the licensee name, the activation type and
        /// the EIID that GetStandardDkWebParameters adds for non-trial installs.
        /// </summary>
        private DK_ACTIVATION_DATA ActivationData = new DK_ACTIVATION_DATA();

        // Public data retrieved from registry not part of product data
        public DateTime InstallTime = new DateTime();
        /// <summary>
        /// Set only from a nonzero registry value. Otherwise both times keep DateTime's default,
        /// which GetStandardDkWebParameters formats as a year-1 install date.
        /// </summary>
        public DateTime ExpirationTime = new DateTime();

        /// <summary>
        /// Event that is fired when product data is updated.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedData;
        /// <summary>
        /// These static events, like OnUpdatedData, are raised with a null sender and empty
        /// EventArgs, so handlers must read the new values from the singleton's fields.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedProductInstallDate;
        public static event UpdateEventHandler OnUpdatedProductExpirationDate;
        public static event UpdateEventHandler OnUpdatedProfileURL;

        /// <summary>
        /// Built in GetFromRegistry from a registry base value plus query parameters. Read them
        /// only after their Populated flag is set or their event fires.
        /// </summary>
        public string profileURL = "";
        public string feedbackUrl = "";
        public string onlineStoreUrl = "";
        public string updateUrl = "";

        /// <summary>
        /// Raw registry strings copied in GetFromRegistry and later pasted into URL query strings.
        /// They stay empty until their replies are handled.
        /// </summary>
        public string rid = "";
        public string languageType = "";
        public string originatorID = "";
        public string promoTrackingID = "";
        public string platform = "";
        public string serviceFirstRun = "";

        /// <summary>
        /// Each flag turns true when the reply for its key is handled, even when that value is
        /// zero, and nothing in this class resets it.
        /// </summary>
        public bool installTimePopulated = false;
        public bool feedbackUrlPopulated = false;
        public bool onlineStoreUrlPopulated = false;
        public bool expirationTimePopulated = false;
        public bool profileURLPopulated = false;
        public bool updateUrlPopulated = false;
        public static int EvGrDefragFlag = 0;
        public bool DisableDashboardDfrgSummary = false;
        /// <summary>
        /// Keeps 15 unless a positive DashboardRefreshInterval registry value arrives. A zero value
        /// leaves the current setting unchanged.
        /// </summary>
        public int DashboardRefreshIntervalSec = 15;

        public static event UpdateEventHandler OnUpdatedFeedbackURL;
        public static event UpdateEventHandler OnUpdatedOnlineStoreURL;
        public static event UpdateEventHandler OnUpdatedUpdateURL;

        /// <summary>
        /// Attaches both parsing handlers to the static RpcCommMgr.UIUpdate event. Because the
        /// constructor is private and only GetInstance calls it, they stay attached once for as
        /// long as a single instance exists.
        /// </summary>
        private ProductManager() { RpcCommMgr.UIUpdate += new UIUpdateEventHandler(GetData); RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getLocalActivationData); }
        private static ProductManager _dkProduct = null;

        public static ProductManager GetInstance()
        {
            // The instance is created on first use, which is also when the UIUpdate handlers get
            // attached. UIUpdate messages raised before the first GetInstance call are therefore
            // not seen here.
            if (_dkProduct == null)
            {
                _dkProduct = new ProductManager();
            }
            return _dkProduct;
        }

        public uint GetMajorVersionNumber()
        {
            return DkProductData.MajorVersionNumber;
        }

        public uint GetMinorVersionNumber()
        {
            return DkProductData.MinorVersionNumber;
        }

        public uint GetBuildNumber()
        {
            return DkProductData.BuildNumber;
        }

        public uint GetIncrementalBuildNumber()
        {
            return DkProductData.IncrementalBuildNumber;
        }

        public uint GetLocalEdition()
        {
            return DkProductData.LocalEdition;
        }

        public int GetDefragSizeLimit()
        {
            return DkProductData.DefragSizeLimit;
        }

        public int GetSimultaneousDefragNumber()
        {
            return DkProductData.SimultaneousDefragNumber;
        }

        public int GetSmartAnalysisPopupPeriod()
        {
            return DkProductData.SmartAnalysisPopupPeriod;
        }

        public uint GetTVE_LowLimit()
        {
            return DkProductData.TVE_LowLimit;
        }

        public uint GetTVEEX_LowLimit()
        {
            // Comes from a constant rather than from service data, unlike GetTVE_LowLimit.
            return Constants.TVEEX_LOW_LIMIT;
        }

        public bool IsDkHome()
        {
            // ProductNameID is indexed by the current product code and local edition. Each Is...
            // edition check compares that same lookup with a different number, so at most one of
            // them is true for a given cache state.
            return (3 == DkProductData.ProductNameID[DkProductData.productCode, DkProductData.LocalEdition]);
        }

        public bool IsDkPro()
        {
            return (4 == DkProductData.ProductNameID[DkProductData.productCode, DkProductData.LocalEdition]);
        }

        public bool IsDkWebServer()
        {
            return (5 == DkProductData.ProductNameID[DkProductData.productCode, DkProductData.LocalEdition]);
        }

        public bool IsDkServer()
        {
            return (6 == DkProductData.ProductNameID[DkProductData.productCode, DkProductData.LocalEdition]);
        }

        public bool IsDkEnterpriseServer()
        {
            return (7 == DkProductData.ProductNameID[DkProductData.productCode, DkProductData.LocalEdition]);
        }

        public bool IsDkDCServer()
        {
            return (8 == DkProductData.ProductNameID[DkProductData.productCode, DkProductData.LocalEdition]);
        }

        public bool IsDkLite()
        {
            return (2 == DkProductData.ProductNameID[DkProductData.productCode, DkProductData.LocalEdition]);
        }

        public bool IsDkProPremier()
        {
            return (9 == DkProductData.ProductNameID[DkProductData.productCode, DkProductData.LocalEdition]);
        }

        public bool IsDkHomeServer()
        {
            return (10 == DkProductData.ProductNameID[DkProductData.productCode, DkProductData.LocalEdition]);
        }

        public bool IsDkOEM()
        {
            return (11 == DkProductData.ProductNameID[DkProductData.productCode, DkProductData.LocalEdition]);
        }

        public bool EditionChanged()
        {
            return editionChanged;
        }

        /* Feature set 1 */
        public bool BatteryRunTimeExtOption()
        {
            // Each feature test masks one bit of FeatureSet1 and compares the result with that
            // bit, so it is true only when the bit is set. For example, FeatureSet1 = 0x00008002
            // makes BootTimeOption and DefragEnabled true and every other FeatureSet1 test false.
            return (0x00000001 == (DkProductData.FeatureSet1 & 0x00000001));
        }

        public bool BootTimeOption()
        {
            return (0x00000002 == (DkProductData.FeatureSet1 & 0x00000002));
        }

        public bool CommandLine()
        {
            return (0x00000010 == (DkProductData.FeatureSet1 & 0x00000010));
        }

        public bool PrioritiesOption()
        {
            return (0x00000020 == (DkProductData.FeatureSet1 & 0x00000020));
        }

        public bool LargeDriveOption()
        {
            return (0x00000040 == (DkProductData.FeatureSet1 & 0x00000040));
        }

        public bool DefragMethodsOption()
        {
            return (0x00000080 == (DkProductData.FeatureSet1 & 0x00000080));
        }

        public bool NetworkInterface()
        {
            return (0x00000100 == (DkProductData.FeatureSet1 & 0x00000100));
        }

        public bool CommandLineStart()
        {
            return (0x00000800 == (DkProductData.FeatureSet1 & 0x00000800));
        }

        public bool SchedulingEnabled()
        {
            return (0x00001000 == (DkProductData.FeatureSet1 & 0x00001000));
        }

        public bool SmartAnalysisOption()
        {
            return (0x00002000 == (DkProductData.FeatureSet1 & 0x00002000));
        }

        public bool AnalyzeEnabled()
        {
            return (0x00004000 == (DkProductData.FeatureSet1 & 0x00004000));
        }

        public bool DefragEnabled()
        {
            return (0x00008000 == (DkProductData.FeatureSet1 & 0x00008000));
        }

        public bool PerformanceDataOption()
        {
            return (0x00040000 == (DkProductData.FeatureSet1 & 0x00040000));
        }

        public bool TerminalServicesOption()
        {
            return (0x00200000 == (DkProductData.FeatureSet1 & 0x00200000));
        }

        public bool FragShieldOption()
        {
            return (0x00400000 == (DkProductData.FeatureSet1 & 0x00400000));
        }

        public bool IoSmartOption()
        {
            return (0x00800000 == (DkProductData.FeatureSet1 & 0x00800000));
        }

        public bool SecondaryScheduleOption()
        {
            return (0x01000000 == (DkProductData.FeatureSet1 & 0x01000000));
        }

        public bool SystemTrayControlOption()
        {
            return (0x02000000 == (DkProductData.FeatureSet1 & 0x02000000));
        }

        public bool GroupPolicyOption()
        {
            return (0x04000000 == (DkProductData.FeatureSet1 & 0x04000000));
        }

        public bool OneTimeSchedulingOption()
        {
            return (0x08000000 == (DkProductData.FeatureSet1 & 0x08000000));
        }

        public bool IFaastOption()
        {
            return (0x10000000 == (DkProductData.FeatureSet1 & 0x10000000));
        }

        public bool AdminPerOption()
        {
            return (0x20000000 == (DkProductData.FeatureSet1 & 0x20000000));
        }

        public bool CommandLineDefragOption()
        {
            return (0x40000000 == (DkProductData.FeatureSet1 & 0x40000000));
        }

        public bool CommandLinePrintScheduleOption()
        {
            // 0x80000000 is the top bit of the 32-bit mask. The tests that follow read FeatureSet2
            // with the same mask-and-compare rule.
            return (0x80000000 == (DkProductData.FeatureSet1 & 0x80000000));
        }

        /* Feature set 2 */
        public bool CommandLineSetScheduleOption()
        {
            return (0x00000001 == (DkProductData.FeatureSet2 & 0x00000001));
        }

        public bool BootOptimizationEngineOption()
        {
            return (0x00000002 == (DkProductData.FeatureSet2 & 0x00000002));
        }

        public bool FreeSpaceConsolidationOption()
        {
            return (0x00000004 == (DkProductData.FeatureSet2 & 0x00000004));
        }

        public bool DisplayInvisiTaskingOption()
        {
            return (0x00000008 == (DkProductData.FeatureSet2 & 0x00000008));
        }

        public bool OperationsManagementOption()
        {
            return (0x00000010 == (DkProductData.FeatureSet2 & 0x00000010));
        }

        public bool LargeDriveOptionEx()
        {
            return (0x00000020 == (DkProductData.FeatureSet2 & 0x00000020));
        }

        public bool SSDDefragOption()
        {
            return (0x00000040 == (DkProductData.FeatureSet2 & 0x00000040));
        }

        public bool IsLargeDriveEnabled()
        {
            // True when either the FeatureSet1 large-drive bit (0x40) or the FeatureSet2 extended
            // bit (0x20) is set, which is the same as LargeDriveOption() || LargeDriveOptionEx().
            return (0x00000040 == (DkProductData.FeatureSet1 & 0x00000040) ||
                    0x00000020 == (DkProductData.FeatureSet2 & 0x00000020));
        }

        public bool IsRightWriteOption()
        {
            return (0x00000080 == (DkProductData.FeatureSet2 & 0x00000080));
        }

        public bool IsZeroOutEnabled()
        {
            return (0x00000200 == (DkProductData.FeatureSet2 & 0x00000200));
        }

        public bool DiskHealthOption()
        {
            return (0x00000800 == (DkProductData.FeatureSet2 & 0x00000800));
        }

        private bool IsActivationExpired()
        {
            return DkProductData.isActivationExpired;
        }

        public bool IsTrialware()
        {
            return DkProductData.isTrialware;
        }

        public bool IsExpired()
        {
            return DkProductData.isExpired;
        }

        public uint IsTampered()
        {
            return DkProductData.isTampered;
        }

        public uint TotalTrialDays()
        {
            return DkProductData.totalTrialDays;
        }

        public uint TrialDaysLeft()
        {
            return DkProductData.trialDaysLeft;
        }

        public bool IsGuestSystem()
        {
            return DkProductData.isGuestSystem;
        }

        public uint GetGuestType()
        {
            return DkProductData.GuestType;
        }

        public void SetGuestSystem(bool bGuestSystem)
        {
            // Changes only the cached copy. The next product data message overwrites both
            // isGuestSystem and GuestType in GetData, and nothing here sends the value to the
            // service.
            DkProductData.isGuestSystem = bGuestSystem;
        }

        public void SetGuestType(uint bGuestType)
        {
            DkProductData.GuestType = bGuestType;
        }

        public bool IsProfileCompleted()
        {
            // Compares profileStatus with 53, the same value that makes IsProfileExpired and
            // IsProfileRequired return false.
            return DkProductData.profileStatus == 53;
        }

        public uint GetProfileGraceHours()
        {
            return DkProductData.profileGrace;
        }

        public uint GetProfileType()
        {
            return DkProductData.profileType;
        }

        public bool IsTelemetryEnabled()
        {
            return true;
        }

        public bool IsDiskHealthEnabled()
        {
            // Follows FeatureSet2 bit 0x800 through DiskHealthOption.
            return DiskHealthOption();
        }

        public bool IsProfileExpired()
        {
            bool bExpired = false;

            // A profile can expire only on trialware whose profileStatus is not 53 and whose
            // profileType is neither 0 nor 1.
            if (DkProductData.isTrialware && 53 != DkProductData.profileStatus)
            {
                if (1 != DkProductData.profileType &&
                    0 != DkProductData.profileType)
                {
                    // Types other than 2 expire at once. Type 2 expires when its grace, rounded up
                    // from hours to whole days by adding 23 before dividing by 24, is no more than
                    // the trial days used. For example, profileGrace 49 gives 72 / 24 = 3 days;
                    // with 30 total days and 27 left, 3 days are used, and 3 <= 3, so the profile
                    // is expired.
                    if (2 != DkProductData.profileType ||
                        (DkProductData.profileGrace + 23) / 24 <= DkProductData.totalTrialDays - DkProductData.trialDaysLeft)
                    {
                        bExpired = true;
                    }
                }
            }

            return bExpired;
        }

        public bool IsProfileRequired()
        {
            bool bRequired = false;

            // Uses the same status and type filters as IsProfileExpired but also needs a trial
            // that has not expired. Type 2 counts as required whether or not grace days remain.
            if (DkProductData.isTrialware && !DkProductData.isExpired && 53 != DkProductData.profileStatus)
            {
                if (1 != DkProductData.profileType &&
                    0 != DkProductData.profileType)
                {
                    bRequired = true;
                }
            }

            return bRequired;
        }

        public uint ProfileDaysLeft()
        {
            uint ProfileDaysLeft = 0;

            // Only profile type 2 on a trial has a countdown: grace days minus days used. For
            // example, profileGrace 72 gives (72 + 23) / 24 = 3 days; with 30 total and 29 left, 1
            // day is used, so 2 is returned. Once the grace days are no longer greater than the
            // days used, it returns 0.
            if (DkProductData.isTrialware && 2 == DkProductData.profileType &&
                (DkProductData.profileGrace + 23) / 24 > DkProductData.totalTrialDays - DkProductData.trialDaysLeft)
            {
                ProfileDaysLeft = ((DkProductData.profileGrace + 23) / 24) - (DkProductData.totalTrialDays - DkProductData.trialDaysLeft);
            }

            return ProfileDaysLeft;
        }

        public bool IsLicenseNonActivating()
        {
            // Reads the activation data, not the product data, so it reflects the last message
            // handled by getLocalActivationData.
            return (0 == ActivationData.licenseActivationType);
        }

        public string GetLicenseeName()
        {
            return ActivationData.licenseeName;
        }

        public int GetProductCode()
        {
            return DkProductData.productCode;
        }

        public string GetProductName()
        {
            return DkProductData.productName;
        }

        public bool IsProductVlocity()
        {
            return DkProductData.isProductVlocity;
        }

        protected void GetData(object sender, DkUIEventArgs e)
        {
            // Runs for every UIUpdate message. Only command 8536 is parsed here;
            // getLocalActivationData filters the same stream for 8538.
            if (e.CmdId != 8536)
                return;

            var xmlDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities named in the
            // message. Malformed XML still makes LoadXml throw before any cached field changes.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(e.CmdXml);

            // The first ProductData element anywhere in the document is used. If there is none,
            // the cache keeps its old values and OnUpdatedData is not raised.
            XmlNodeList node = xmlDoc.SelectNodes("//ProductData");
            if (node.Count == 0)
                return;
            XmlNode pData = node[0];

            // Every field is overwritten from its child element, so one message replaces the whole
            // cache, including guest values set locally through SetGuestSystem and SetGuestType.
            DkProductData.MajorVersionNumber = XmlHelper.GetXmlUInt32Value(pData, "MajorVersionNumber");
            DkProductData.MinorVersionNumber = XmlHelper.GetXmlUInt32Value(pData, "MinorVersionNumber");
            DkProductData.BuildNumber = XmlHelper.GetXmlUInt32Value(pData, "BuildNumber");
            DkProductData.IncrementalBuildNumber = XmlHelper.GetXmlUInt32Value(pData, "IncrementalBuildNumber");
            DkProductData.LocalEdition = XmlHelper.GetXmlUInt32Value(pData, "LocalEdition");

            DkProductData.DefragSizeLimit = XmlHelper.GetXmlIntValue(pData, "DefragSizeLimit");
            DkProductData.SimultaneousDefragNumber = XmlHelper.GetXmlIntValue(pData, "SimultaneousDefragNumber");

            DkProductData.FeatureSet1 = XmlHelper.GetXmlUInt32Value(pData, "FeatureSet1");
            DkProductData.FeatureSet2 = XmlHelper.GetXmlUInt32Value(pData, "FeatureSet2");
            DkProductData.FeatureSet3 = XmlHelper.GetXmlUInt32Value(pData, "FeatureSet3");
            DkProductData.FeatureSet4 = XmlHelper.GetXmlUInt32Value(pData, "FeatureSet4");

            DkProductData.DefragSizeLimit = XmlHelper.GetXmlIntValue(pData, "DefragSizeLimit");
            DkProductData.SimultaneousDefragNumber = XmlHelper.GetXmlIntValue(pData, "SimultaneousDefragNumber");
            DkProductData.SmartAnalysisPopupPeriod = XmlHelper.GetXmlIntValue(pData, "SmartAnalysisPopupPeriod");
            DkProductData.TVE_LowLimit = XmlHelper.GetXmlUInt32Value(pData, "TVE_LowLimit");

            DkProductData.isTrialware = XmlHelper.GetXmlBoolValue(pData, "isTrialware");
            DkProductData.isExpired = XmlHelper.GetXmlBoolValue(pData, "isExpired");
            DkProductData.totalTrialDays = XmlHelper.GetXmlUInt32Value(pData, "totalTrialDays");
            DkProductData.trialDaysLeft = XmlHelper.GetXmlUInt32Value(pData, "trialDaysLeft");
            DkProductData.isActivationExpired = XmlHelper.GetXmlBoolValue(pData, "isActivationExpired");
            DkProductData.isTampered = XmlHelper.GetXmlUInt32Value(pData, "isTampered");
            DkProductData.isGuestSystem = XmlHelper.GetXmlBoolValue(pData, "isGuestSystem");
            DkProductData.GuestType = XmlHelper.GetXmlUInt32Value(pData, "GuestType");

            DkProductData.profileType = XmlHelper.GetXmlUInt32Value(pData, "profileType");
            DkProductData.profileGrace = XmlHelper.GetXmlUInt32Value(pData, "profileGrace");
            DkProductData.profileStatus = XmlHelper.GetXmlUInt32Value(pData, "profileStatus");

            DkProductData.dwReserved1 = XmlHelper.GetXmlUInt32Value(pData, "dwReserved1");
            DkProductData.dwReserved2 = XmlHelper.GetXmlUInt32Value(pData, "dwReserved2");
            DkProductData.dwReserved3 = XmlHelper.GetXmlUInt32Value(pData, "dwReserved3");

            DkProductData.productCode = XmlHelper.GetXmlInt32Value(pData, "productCode");
            // productName is unescaped after it is read, the same step applied to the activation
            // strings.
            DkProductData.productName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(pData, "productName"));
            DkProductData.isProductVlocity = XmlHelper.GetXmlBoolValue(pData, "isProductVlocity");
            DkProductData.reserved = XmlHelper.GetXmlBoolValue(pData, "reserved");

            // Raised only after all fields are assigned, so OnUpdatedData handlers see every value
            // from this message together.
            DataChanged();
        }

        protected void getLocalActivationData(object sender, DkUIEventArgs e)
        {
            // Follows the same pattern as GetData for command 8538: parse the XML, take the first
            // ActivationData element, overwrite the cached activation fields, then raise
            // OnUpdatedData. That event therefore fires for both kinds of message.
            if (e.CmdId != 8538)
                return;

            var xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(e.CmdXml);

            XmlNodeList node = xmlDoc.SelectNodes("//ActivationData");
            if (node.Count == 0)
                return;
            XmlNode pData = node[0];

            ActivationData.updateURL = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(pData, "updateURL"));
            ActivationData.eiid = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(pData, "eiid"));
            ActivationData.licenseeName = XmlHelper.UnescapeXML(XmlHelper.GetXmlStringValue(pData, "licenseeName"));
            ActivationData.licenseActivationType = XmlHelper.GetXmlUInt32Value(pData, "licenseActivationType");
            ActivationData.UpdateAction = XmlHelper.GetXmlIntValue(pData, "UpdateAction");

            DataChanged();
        }

        private static bool DataChanged()
        {
            // Checks for subscribers before raising. The return value is always true, and callers
            // here ignore it.
            if (null != OnUpdatedData)
            {
                OnUpdatedData(null, new EventArgs());
            }
            return true;
        }

        private static bool InstallDateChanged()
        {
            if (null != OnUpdatedProductInstallDate)
            {
                OnUpdatedProductInstallDate(null, new EventArgs());
            }
            return true;
        }

        private static bool ExpirationDateChanged()
        {
            if (null != OnUpdatedProductExpirationDate)
            {
                OnUpdatedProductExpirationDate(null, new EventArgs());
            }
            return true;
        }

        public void RequestData()
        {
            // Sends both commands and returns at once. The cache changes only when UIUpdate later
            // delivers command 8536 or 8538 to the handlers attached in the constructor.
            RpcCommMgr.GetInstance().SendServiceCommand(8537);
            RpcCommMgr.GetInstance().SendServiceCommand(8539);
        }

        public void RequestProductInstallDate()
        {
            // Removing the handler before adding it keeps exactly one GetFromRegistry
            // subscription, however many Request... methods run, so each reply is handled once.
            RegistryManager.OnUpdatedRegistryDWordData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryDWordData += GetFromRegistry;
            // The value comes back through the DWORD event and is converted in GetFromRegistry,
            // which then raises OnUpdatedProductInstallDate.
            RegistryManager.GetInstance().RequestRegistryData(1, "", "InstallTime");
        }

        // Get the expiration time from the registry
        public void RequestProductExpirationDate()
        {
            RegistryManager.OnUpdatedRegistryDWordData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryDWordData += GetFromRegistry;
            RegistryManager.GetInstance().RequestRegistryData(2, "\\UserSettings", "ExpirationTime");
        }

        public void RequestDashBoardUIDfrgSummaryEnabled()
        {
            RegistryManager.OnUpdatedRegistryDWordData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryDWordData += GetFromRegistry;
            RegistryManager.GetInstance().RequestRegistryData(2, "\\UserSettings", "DashboardDisableDfrgSummary");
        }

        public void RequestDashBoardRefreshTimeout_sec()
        {
            RegistryManager.OnUpdatedRegistryDWordData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryDWordData += GetFromRegistry;
            RegistryManager.GetInstance().RequestRegistryData(2, "\\UserSettings", "DashboardRefreshInterval");
        }

        public void RequestProfileURL()
        {
            // Only the string event is attached because all three values are strings. LCID and RID
            // are requested first because the ProfileURL branch in GetFromRegistry appends
            // whatever rid and languageType hold when that reply is handled.
            RegistryManager.OnUpdatedRegistryStringData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryStringData += GetFromRegistry;
            RegistryManager.GetInstance().RequestRegistryData(0, "", "LCID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "RID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "ProfileURL");
        }

        public void RequestFeedbackURL()
        {
            // The DWORD event is needed as well as the string event because InstallTime, used for
            // the InstallDate parameter, comes back as a DWORD.
            RegistryManager.OnUpdatedRegistryStringData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryStringData += GetFromRegistry;
            RegistryManager.OnUpdatedRegistryDWordData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryDWordData += GetFromRegistry;

            // These values are asked for before DkFeedbackURL because GetStandardDkWebParameters
            // copies the current field values when the feedback URL reply is handled. A reply
            // handled after that point does not change a URL that has already been built.
            RegistryManager.GetInstance().RequestRegistryData(0, "", "LCID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "RID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "OriginatorID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "PromoTrackingID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "Platform");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "DkServiceFirstRun");

            // request install time
            RegistryManager.GetInstance().RequestRegistryData(1, "", "InstallTime");

            RegistryManager.GetInstance().RequestRegistryData(0, "", "DkFeedbackURL");
        }

        public void RequestOnlineStoreURL()
        {
            // Uses the same gathering sequence as RequestFeedbackURL; only the final key differs.
            // The store branch reads rid and originatorID only when it builds the redirect form.
            RegistryManager.OnUpdatedRegistryStringData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryStringData += GetFromRegistry;
            RegistryManager.OnUpdatedRegistryDWordData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryDWordData += GetFromRegistry;

            RegistryManager.GetInstance().RequestRegistryData(0, "", "LCID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "RID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "OriginatorID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "PromoTrackingID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "Platform");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "DkServiceFirstRun");

            // request install time
            RegistryManager.GetInstance().RequestRegistryData(1, "", "InstallTime");

            RegistryManager.GetInstance().RequestRegistryData(0, "", "DkOnlineStoreURL");
        }

        public void RequestCheckForUpdateURL()
        {
            // Uses the same sequence again, ending with DkUpdateURL, whose branch appends the
            // standard web parameters just as the feedback URL does.
            RegistryManager.OnUpdatedRegistryStringData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryStringData += GetFromRegistry;
            RegistryManager.OnUpdatedRegistryDWordData -= GetFromRegistry;
            RegistryManager.OnUpdatedRegistryDWordData += GetFromRegistry;

            RegistryManager.GetInstance().RequestRegistryData(0, "", "LCID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "RID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "OriginatorID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "PromoTrackingID");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "Platform");
            RegistryManager.GetInstance().RequestRegistryData(0, "", "DkServiceFirstRun");

            // request install time
            RegistryManager.GetInstance().RequestRegistryData(1, "", "InstallTime");

            RegistryManager.GetInstance().RequestRegistryData(0, "", "DkUpdateURL");
        }

        public void SetProfileCompleted()
        {
            // Only sends the command. IsProfileCompleted becomes true only after a later product
            // data message carries the new profileStatus into the cache.
            RpcCommMgr.GetInstance().SendServiceCommand(9612);
        }

        void GetFromRegistry(object sender, EventArgs e)
        {
            // One handler serves both registry events. It reads the reply's key and value from the
            // RegistryManager singleton, so it relies on those members describing the reply that
            // raised the event. The keys compared below are all distinct, so at most one branch
            // runs per call.
            RegistryManager rm = RegistryManager.GetInstance();

            if (rm.registryKey == "ExpirationTime")
            {
                // The value is read as a FILETIME in UTC. Zero leaves ExpirationTime unchanged,
                // but the populated flag is still set and the event still fires, so listeners
                // learn that the reply came.
                UInt64 ft = rm.registryValueWord;
                expirationTimePopulated = true;

                if (ft > 0)
                {
                    this.ExpirationTime = DateTime.FromFileTimeUtc((long)ft);
                }

                ExpirationDateChanged();
            }

            if (rm.registryKey == "DashboardDisableDfrgSummary")
            {
                UInt64 ullVal = rm.registryValueWord;

                // Any nonzero value disables the summary, and a zero value enables it again.
                DisableDashboardDfrgSummary = (ullVal > 0);
            }

            if (rm.registryKey == "DashboardRefreshInterval")
            {
                UInt64 ullValNew = rm.registryValueWord;

                // Zero is ignored, which keeps the default 15 or the last positive value.
                if (ullValNew > 0)
                {
                    DashboardRefreshIntervalSec = (int)ullValNew;
                }
            }

            if (rm.registryKey == "InstallTime")
            {
                installTimePopulated = true;

                // The value is seconds since 1970, and multiplying by 10,000,000 turns it into
                // 100-nanosecond ticks. For example, 86400 gives 864,000,000,000 ticks, which is
                // one day, so the result is 2 January 1970 before conversion to local time.
                Int64 nFT = (Int64)rm.registryValueWord;

                if (nFT > 0)
                {
                    TimeSpan ts = TimeSpan.FromTicks(nFT * 10000000);
                    DateTime dt = new DateTime(1970, 1, 1).Add(ts);
                    this.InstallTime = System.TimeZone.CurrentTimeZone.ToLocalTime(dt);
                }

                // Raised even when the value was zero, in which case InstallTime keeps its earlier
                // value.
                InstallDateChanged();
            }

            if (rm.registryKey == "LCID")
            {
                // LCID is kept as the raw string and later placed in the LCID query parameter of
                // the built URLs.
                languageType = rm.registryValueString;
            }

            if (rm.registryKey == "RID")
            {
                rid = rm.registryValueString;
            }

            if (rm.registryKey == "OriginatorID")
            {
                originatorID = rm.registryValueString;
            }

            if (rm.registryKey == "PromoTrackingID")
            {
                promoTrackingID = rm.registryValueString;
            }

            if (rm.registryKey == "Platform")
            {
                platform = rm.registryValueString;
            }

            if (rm.registryKey == "DkServiceFirstRun")
            {
                serviceFirstRun = rm.registryValueString;
            }

            if (rm.registryKey == "ProfileURL")
            {
                profileURL = rm.registryValueString;
                profileURLPopulated = true;

                // The extra parameters start with & rather than ?, so they extend a query that the
                // stored ProfileURL already contains. Edition, version, build, profile type and
                // trial days come from DkProductData, so they reflect whatever product data was
                // last parsed.
                string profileURLRegistryValue = "";
                profileURLRegistryValue = "&RID=";
                profileURLRegistryValue += rid;

                profileURLRegistryValue += "&LCID=";
                profileURLRegistryValue += languageType;

                profileURLRegistryValue += "&PE=";
                profileURLRegistryValue += GetLocalEdition().ToString();

                profileURLRegistryValue += "&MajorVer=";
                profileURLRegistryValue += GetMajorVersionNumber().ToString();

                profileURLRegistryValue += "&MinorVer=";
                profileURLRegistryValue += GetMinorVersionNumber().ToString();

                profileURLRegistryValue += "&PBN=";
                profileURLRegistryValue += GetBuildNumber().ToString();

                profileURLRegistryValue += "&TwType=";
                profileURLRegistryValue += GetProfileType().ToString();

                profileURLRegistryValue += "&TwDays=";
                profileURLRegistryValue += TrialDaysLeft().ToString();

                profileURL += profileURLRegistryValue;

                if (null != OnUpdatedProfileURL)
                {
                    OnUpdatedProfileURL(null, new EventArgs());
                }
            }

            if (rm.registryKey == "DkFeedbackURL")
            {
                // The appended text begins with ?RID=, so the result reads base?RID=…&Platform=…,
                // with &EIID=… added for non-trial installs.
                feedbackUrl = rm.registryValueString;
                feedbackUrl += GetStandardDkWebParameters();
                feedbackUrlPopulated = true;

                if (null != OnUpdatedFeedbackURL)
                {
                    OnUpdatedFeedbackURL(null, new EventArgs());
                }
            }

            if (rm.registryKey == "DkOnlineStoreURL")
            {
                onlineStoreUrl = rm.registryValueString;

                // A trailing ? is ensured so that a bare product segment can follow directly.
                if (!onlineStoreUrl.EndsWith("?"))
                {
                    onlineStoreUrl += "?";
                }

                int productCode = GetProductCode();

                // For this product code, cultures whose name starts with ja get the redirect
                // parameters, and all others get a fixed product segment. Product codes other than
                // the ones tested add nothing, which leaves the URL ending in ?.
                if (productCode == Constants.PRODUCT_CODE_ZALVODOR)
                {
                    // for dk
                    string locale = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
                    if (!locale.StartsWith("ja"))
                    {
                        onlineStoreUrl += "Diskeeper";
                    }
                    else
                    {
                        onlineStoreUrl += GetRedirectParameters();
                    }
                }
                else if (productCode == Constants.PRODUCT_CODE_VLOCITY_VM || productCode == Constants.PRODUCT_CODE_VLOCITY_SERVER)
                {
                    // dkdc and pre
                    onlineStoreUrl += "V-locity";
                }
                else if (productCode == Constants.PRODUCT_CODE_VLOCITY_ENDPOINT)
                {
                    onlineStoreUrl += "V-locityEndpoint";
                }

                // Collapses the double ? produced in the ja branch: base? followed by ?RID=… from
                // GetRedirectParameters becomes base?RID=…. Replace acts on every ?? in the
                // string, including any already in the stored value.
                onlineStoreUrl = onlineStoreUrl.Replace("??", "?");

                onlineStoreUrlPopulated = true;

                if (null != OnUpdatedOnlineStoreURL)
                {
                    OnUpdatedOnlineStoreURL(null, new EventArgs());
                }
            }

            if (rm.registryKey == "DkUpdateURL")
            {
                updateUrl = rm.registryValueString;
                updateUrl += GetStandardDkWebParameters();
                updateUrlPopulated = true;

                if (null != OnUpdatedUpdateURL)
                {
                    OnUpdatedUpdateURL(null, new EventArgs());
                }
            }
        }

        private string GetStandardDkWebParameters()
        {
            // Builds the query string shared by the feedback and update URLs. It reads the
            // registry fields, the cached product and activation data, and the install time as
            // they stand when it is called.
            StringBuilder sb = new StringBuilder();

            string strInstallDate = "";
            // The / in the custom format becomes the current culture's date separator, and an
            // unset InstallTime formats as 01/01/0001 with that separator.
            strInstallDate = string.Format("{0:MM/dd/yyyy}", this.InstallTime);

            int ipcType = 0;

            // PT is 1 for a non-trial license. Trials map a total length of 15, 30 or 45 days to
            // 2, 3 or 4, and any other length leaves 0.
            if (IsTrialware())
            {
                uint tdl = TotalTrialDays();
                switch (tdl)
                {
                    case 15: ipcType = 2; break;
                    case 30: ipcType = 3; break;
                    case 45: ipcType = 4; break;
                    default: break;
                }
            }
            else
            {
                ipcType = 1;
            }

            int prodCode = GetProductCode();

            sb.Append("?RID=").Append(rid);
            sb.Append("&APID=").Append(promoTrackingID);
            sb.Append("&PC=").Append(prodCode.ToString());
            sb.Append("&PE=").Append(GetLocalEdition().ToString());
            sb.Append("&PT=").Append(ipcType.ToString());
            sb.Append("&MajorVer=").Append(GetMajorVersionNumber().ToString());
            sb.Append("&MinorVer=").Append(GetMinorVersionNumber().ToString());
            sb.Append("&PBN=").Append(GetBuildNumber().ToString());
            sb.Append("&PMBN=").Append(GetIncrementalBuildNumber().ToString());
            sb.Append("&LCID=").Append(languageType);
            sb.Append("&OId=").Append(originatorID);
            sb.Append("&InstallDate=").Append(strInstallDate);
            sb.Append("&Platform=").Append(platform);

            // The EIID from the activation data is sent only outside a trial.
            if (!IsTrialware())
            {
                sb.Append("&EIID=").Append(ActivationData.eiid);
            }

            return sb.ToString();
        }

        private string GetRedirectParameters()
        {
            // A shorter query used only for the ja online store link. It also begins with ?, which
            // the caller's ?? replacement folds into the URL's own ?.
            StringBuilder sb = new StringBuilder();

            sb.Append("?RID=").Append(rid);
            sb.Append("&PE=").Append(GetLocalEdition().ToString());
            sb.Append("&OID=").Append(originatorID);

            return sb.ToString();
        }
    }
}
