/*
 * Drives a benefit analysis run on a service and holds the latest results it reports.
 * StartBenefitAnalysis and the Cancel, Skip and Reset commands go through DK_NetAPI.SendRequest to
 * the BenefitAnalyzer data object, and RequestState asks for the current state. Each successful
 * send registers getBenefitAnlayzerState with CommManager under the returned uuid. That callback,
 * holding BenefitAnalyzerDataLock, clears all fields, parses the XML reply, fills the fields that
 * match the reported state, and then raises OnUpdatedBenefitAnalyzerData. The parsing helpers turn
 * missing or unparsable attributes into fallback values, while missing required elements throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Diskeeper.Core;

namespace IxtaNex.DataInterface
{
    public class BenefitAnalyzerManager
    {
        /// <summary>
        /// Public, and filled lazily by GetInstance. The constructor is public too, so other
        /// instances can exist alongside this one.
        /// </summary>
        public static BenefitAnalyzerManager _benefitAnalyzerManager = null;

        /// <summary>
        /// Static event, raised with a null sender after a reply with status 0 has been handled.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedBenefitAnalyzerData;

        /// <summary>
        /// getBenefitAnlayzerState holds this lock while clearing and refilling fields. The getters
        /// take no lock, so a reader that wants values from one consistent reply must lock this
        /// same object.
        /// </summary>
        public static object BenefitAnalyzerDataLock = new object();

        // Analyzer data status
        private uint _benefitAnalyzerDataStatus = ConstantAPP_STATUS._STATUS_INVALID_STATE;

        /// <summary>
        /// Set from the reply's LastUpdateTime; getBenefitAnlayzerState handles the zero case.
        /// </summary>
        private DateTime _lastUpdateTime = new DateTime();
        private BenefitAnalyzerState _currentState = BenefitAnalyzerState.NotStarted;
        /// <summary>
        /// Filled only when the reported state is InProgress; otherwise it stays 0 after Clear.
        /// </summary>
        private long _minutesRemaining = 0;
        /// <summary>
        /// The three phase start times are filled by ParseTimeSpan, and only for a Complete reply.
        /// </summary>
        private DateTime _analysisPhaseStart = new DateTime();
        private DateTime _improvementPhaseStart = new DateTime();
        private DateTime _postAnalysisPhaseStart = new DateTime();

        // Field names of the individual phases of the analyzer
        // Must be in the same order as the enum AnalyzerPhase
        private static readonly string[] _phaseNames = {"AnalysisPhase", "ImprovementPhase", "PostAnalysis"};

        // Used with IssueCommand() to specify the command to issue to the driver
        private enum CommandId
        {
            /// <summary>
            /// Starting is done by StartBenefitAnalysis, which sends its own settings payload.
            /// </summary>
            Start,          // Catch-all only, irrelevant in this instance
            Cancel,
            /// <summary>
            /// IssueCommand sends this as the PauseAnalysis command.
            /// </summary>
            Reset,
            Skip,           // Move to what would be the next state
        }

        // Overall performance metrics
        private	double _cachingImprovement;
        private double _fragmentationMitigation;
        private	double _fragsPreventedPercentage;
        private	double _iosSaved;
        private double _avgIoThroughput;
        private double _avgIoTime;
        private double _avgIosPerSec;
        private double _driveLifeSpan;

        // Settings when last ran
        private bool _isIntelliMemoryEnabled;
        /// <summary>
        /// Clear resets these to enabled, enabled and level 2. They are overwritten only when a
        /// Complete reply carries a Settings element.
        /// </summary>
        private bool _isAutoFragMitigationEnabled;
        private int _autoFragMitigationLevel;

        // Cancelled reason
        private int _error;

        // Details
        private Dictionary<BeforeAndAfterItemType, BeforeAndAfterItem> _dictBeforeAndAfter;


        public BenefitAnalyzerManager()
        {
        }

        ////////////////////////////////
        // Accessors
        ////////////////////////////////

        public BenefitAnalyzerState CurrentState
        {
            get { return _currentState; }
        }

        public DateTime LastUpdateTime
        {
            get { return _lastUpdateTime; }
        }

        public long MinutesRemaining
        {
            get { return _minutesRemaining; }
        }

        public double CachingImprovement
        {
            get { return _cachingImprovement; }
        }

        public double FragmentationMitigation
        {
            get { return _fragmentationMitigation; }
        }

        public double FragsPreventedPercentage
        {
            get { return _fragsPreventedPercentage; }
        }

        public double IosSaved
        {
            get { return _iosSaved; }
        }

        public double AvgIoThroughput
        {
            get { return _avgIoThroughput; }
        }

        public double AvgIoTime
        {
            get { return _avgIoTime; }
        }

        public double AvgIosPerSec
        {
            get { return _avgIosPerSec; }
        }

        public double DriveLifeSpan
        {
            get { return _driveLifeSpan; }
        }

        public bool IsIntelliMemoryEnabled
        {
            get { return _isIntelliMemoryEnabled; }
        }

        public bool IsAutoFragMitigationEnabled
        {
            get { return _isAutoFragMitigationEnabled; }
        }

        public int AutoFragMitigationLevel
        {
            get { return _autoFragMitigationLevel; }
        }

        /// <summary>
        /// Null until a Complete reply is parsed, and set back to null by every Clear, so callers
        /// must check for null.
        /// </summary>
        public Dictionary<BeforeAndAfterItemType, BeforeAndAfterItem> BeforeAndAfterDict
        {
            get { return _dictBeforeAndAfter; }
        }

        public DateTime AnalysisPhaseStartTime
        {
            get { return _analysisPhaseStart; }
        }

        public DateTime ImprovementPhaseStartTime
        {
            get { return _improvementPhaseStart; }
        }

        public DateTime PostAnalysisPhaseStartTime
        {
            get { return _postAnalysisPhaseStart; }
        }

        /// <summary>
        /// Holds the Error Value from a Canceled reply. It is -1 when that attribute is missing or
        /// not an integer, and 0 for every other state.
        /// </summary>
        public int Error
        {
            get	{ return _error; }
        }

        ////////////////////////////////
        // Methods
        ////////////////////////////////

        /// <summary>
        /// Clears the current data.
        /// </summary>
        private void Clear()
        {
            // No lock here, since Clear() should be called from within a lock

            _currentState = BenefitAnalyzerState.NotStarted;
            // A default DateTime (year 1) marks a time as unset.
            _lastUpdateTime = new DateTime();
            _analysisPhaseStart = new DateTime();
            _improvementPhaseStart = new DateTime();
            _postAnalysisPhaseStart = new DateTime();
            _minutesRemaining = 0;

            _cachingImprovement = 0.0;
            _fragmentationMitigation = 0.0;
            _fragsPreventedPercentage = 0.0;
            _iosSaved = 0.0;
            _avgIoThroughput = 0.0;
            _avgIoTime = 0.0;
            _avgIosPerSec = 0.0;
            _driveLifeSpan = 0.0;

            _dictBeforeAndAfter = null;

            // The settings default to enabled with level 2 until a reply overrides them.
            _isIntelliMemoryEnabled = true;
            _isAutoFragMitigationEnabled = true;
            _autoFragMitigationLevel = 2;

            _error = 0;
        }

        /// <summary>
        /// Returns true on every path; subscribers get a null sender.
        /// </summary>
        private static bool BenefitAnalyzerDataChanged()
        {
            if (OnUpdatedBenefitAnalyzerData != null)
            {
                OnUpdatedBenefitAnalyzerData(null, new EventArgs());
            }
            return true;
        }

        /// <summary>
        /// Unsynchronized lazy creation: the first call constructs the instance and later calls
        /// return the same object.
        /// </summary>
        public static BenefitAnalyzerManager GetInstance()
        {
            if (_benefitAnalyzerManager == null)
            {
                _benefitAnalyzerManager = new BenefitAnalyzerManager();
            }

            return _benefitAnalyzerManager;
        }

        /// <summary>
        /// Issues a command to the driver to start, cancel, or reset the benefit analysis.
        /// </summary>
        /// <param name="command">The command to issue</param>
        /// <returns>0 on success, else an error code</returns>
        private int IssueCommand(CommandId command)
        {
            ulong uuid;

            string cmdString = "";
            switch (command)
            {
                case CommandId.Cancel:      cmdString = "CancelAnalysis";   break;
                case CommandId.Reset:       cmdString = "PauseAnalysis";    break;
                case CommandId.Skip:        cmdString = "SkipAnalysis";     break;
            }

            StringBuilder szCommandString = new StringBuilder(cmdString);
            // Every request in this class targets this same data object path.
            StringBuilder szDataObject = new StringBuilder(@"/localnet/DKService/BenefitAnalyzer");
            System.Text.Encoding encoding = System.Text.Encoding.Unicode;
            // The command carries no payload: the byte array is empty and the length sent is 0.
            byte[] items = encoding.GetBytes("");

            uint nDataLength = (uint)items.Length;
            StringBuilder param2 = new StringBuilder("text/xml");
            // A return of 0 means the request was sent and uuid identifies it. Any other value
            // goes back to the caller unchanged, and no callback is registered.
            int retVal = DK_NetAPI.SendRequest(szDataObject, szCommandString, param2, nDataLength, items, out uuid);
            if(0 == retVal)
            {
                CommManager commReq = CommManager.GetInstance();
                // Registering under uuid routes the reply for this request to
                // getBenefitAnlayzerState, which reparses the full state.
                commReq.AddCallBackFunc(uuid, new Action1(this.getBenefitAnlayzerState));
            }

            return retVal;
        }

        public void StartBenefitAnalysis(bool useIntelliMemory, bool useFragMitigation, int mode)
        {
            StringBuilder szCommandString = new StringBuilder("StartAnalysis");
            StringBuilder szDataObject = new StringBuilder(@"/localnet/DKService/BenefitAnalyzer");
            System.Text.Encoding encoding = System.Text.Encoding.Unicode;
            // The flags become 1 or 0 and mode is written as is. For example, (true, false, 2)
            // sets IntelliMemory to 1, DefragEnabled to 0 and DefragMode to 2 on the Settings
            // element.
            string data = string.Format("<Settings IntelliMemory=\"{0}\" DefragEnabled=\"{1}\" DefragMode=\"{2}\" />", useIntelliMemory ? 1 : 0, useFragMitigation ? 1 : 0, mode);
            // Encoding.Unicode gives UTF-16LE bytes with no BOM from GetBytes, so nDataLength is
            // the byte count, which is twice the character count.
            byte[] items = encoding.GetBytes(data);

            uint nDataLength = (uint)items.Length;
            StringBuilder param2 = new StringBuilder("text/xml");
            ulong uuid;
            int retVal = DK_NetAPI.SendRequest(szDataObject, szCommandString, param2, nDataLength, items, out uuid);
            if(0 == retVal)
            {
                CommManager commReq = CommManager.GetInstance();
                commReq.AddCallBackFunc(uuid, new Action1(this.getBenefitAnlayzerState));
            }

            // A failure is only logged; the caller gets no result.
            if (0 != retVal)
            {
                // DEBUG
                LogHelper.Log("StartBenefitAnalysis Status: " + retVal.ToString());
            }
        }

        /// <summary>
        /// Cancel, Skip and Reset all go through IssueCommand and only log a non-zero status.
        /// </summary>
        public void CancelBenefitAnalysis()
        {
            int retVal = IssueCommand(CommandId.Cancel);

            if (0 != retVal)
            {
                // DEBUG
                LogHelper.Log("CancelBenefitAnalysis Status: " + retVal.ToString());
            }
        }

        public void SkipBenefitAnalysis()
        {
            int retVal = IssueCommand(CommandId.Skip);

            if (0 != retVal)
            {
                // DEBUG
                LogHelper.Log("SkipBenefitAnalysis Status: " + retVal.ToString());
            }
        }

        public void ResetBenefitAnalysis()
        {
            int retVal = IssueCommand(CommandId.Reset);

            if (0 != retVal)
            {
                // DEBUG
                LogHelper.Log("ResetBenefitAnalysis Status: " + retVal.ToString());
            }
        }

        /// <summary>
        /// Asks for the current state; the reply goes to the same callback the commands use.
        /// </summary>
        public void RequestState()
        {
            ulong uuid;
            StringBuilder strXmlCmd = new StringBuilder(@"GetState");
            StringBuilder strPath = new StringBuilder(@"/localnet/DKService/BenefitAnalyzer");
            // The status is marked invalid before sending; the callback replaces it with the
            // reply's status.
            _benefitAnalyzerDataStatus = ConstantAPP_STATUS._STATUS_INVALID_STATE;
            System.Text.Encoding encoding = System.Text.Encoding.Unicode;
            byte[] items = encoding.GetBytes("");
            uint nDataLength = (uint)items.Length;
            StringBuilder param2 = new StringBuilder("text/xml");
            int retVal = DK_NetAPI.SendRequest(strPath, strXmlCmd, param2, nDataLength, items, out uuid);
            if(0 == retVal)
            {
                CommManager commReq = CommManager.GetInstance();
                commReq.AddCallBackFunc(uuid, new Action1(this.getBenefitAnlayzerState));
            }
            else
            {
                // DEBUG
                LogHelper.Log("RequestBenefitAnalysisData Status: " + retVal.ToString());
            }
        }

        /// <summary>
        /// Reply handler registered with CommManager for every request in this class. A non-zero
        /// status is only recorded: the fields stay as they were and no event is raised.
        /// </summary>
        protected void getBenefitAnlayzerState(int status, object xmldata)
        {
            _benefitAnalyzerDataStatus = (uint)status;
            if (status == 0)
            {
                lock (BenefitAnalyzerDataLock)
                {
                    // Everything is reset first, so a reply that stops early leaves default values
                    // rather than a mix of old and new ones.
                    Clear();

                    Encoding enc = Encoding.Unicode;
                    String xmlString = enc.GetString((byte[])xmldata);
                    if (xmlString.Length == 0)
                    {
                        LogHelper.Log("BenefitAnalyzerData XML empty. Exiting BenefitAnalyzerDataLock");
                        // Returning inside the lock statement still releases the lock. No event is
                        // raised here, even though the fields are already cleared.
                        return;
                    }

                    // Only CRLF pairs are stripped before parsing; a lone CR or LF stays in the
                    // text.
                    String modifiedXml = xmlString.Replace("\r\n", "");

                    // Create an XML document.
                    XmlDocument xmlDoc = new XmlDocument();
                    // A null resolver keeps LoadXml from fetching external DTDs or entities.
                    xmlDoc.XmlResolver = null;

                    // Load the XML data into the object.
                    try
                    {
                        xmlDoc.LoadXml(modifiedXml);
                    }
                    catch (Exception e)
                    {
                        LogHelper.Log(e, "BenefitAnalyzer-Xml Loading");
                        // On malformed XML the error is logged and the method returns without
                        // raising the event.
                        return;
                    }

                    // Get the type definition
                    XmlNode root = xmlDoc.SelectSingleNode("//BenefitAnalyzer");
                    if (root == null)
                    {
                        // From here on, a thrown exception leaves the lock through the lock
                        // statement, propagates out of the callback and skips the event. Fields
                        // filled before the throw keep their new values.
                        throw new Exception("BenefitAnalyzer: No root node");
                    }

                    // Get the generic elements

                    long time = XmlHelper.GetXmlInt64Value(root, "LastUpdateTime");
                    // A nonzero value is read as FILETIME ticks and converted to local time. A
                    // value of 0 instead yields DateTime.Today minus one day, which is midnight at
                    // the start of yesterday.
                    this._lastUpdateTime = time != 0 ? DateTime.FromFileTime(time) : DateTime.Today.AddDays(-1);

                    // Get the current state
                    String stateStr = XmlHelper.GetXmlStringValue(root, "CurrentState");
                    // Enum.IsDefined matches names case-sensitively, so the ignoreCase flag passed
                    // to Enum.Parse changes nothing. CurrentState must match a
                    // BenefitAnalyzerState name exactly: Complete passes, but complete throws.
                    if (Enum.IsDefined(typeof(BenefitAnalyzerState), stateStr) == true)
                    {
                        _currentState = (BenefitAnalyzerState)Enum.Parse(typeof(BenefitAnalyzerState), stateStr, true);
                    }
                    else
                    {
                        throw new Exception("BenefitAnalyzer: Unknown state string");
                    }

                    // Get the data element of the xml where the interesting stuff is
                    XmlNode nodeData = root.SelectSingleNode("Data");
                    // The Data element is required even for NotStarted, where nothing is read from
                    // it.
                    if (nodeData == null)
                    {
                        throw new Exception("BenefitAnalyzer: No data node");
                    }

                    // Only one group of fields is filled per reply: InProgress sets
                    // MinutesRemaining, Complete sets the results and Canceled sets the error
                    // code. Any other state reads nothing more.
                    switch (_currentState)
                    {
                        case BenefitAnalyzerState.InProgress:
                            this._minutesRemaining = XmlHelper.GetXmlInt64Value(nodeData, "MinutesRemaining");
                            break;

                        case BenefitAnalyzerState.Complete:
                            ParseAnalysisResults(nodeData);
                            break;

                        case BenefitAnalyzerState.Canceled:
                            ParseCanceledErrorCode(nodeData);
                            break;

                        case BenefitAnalyzerState.NotStarted:
                            break;	// Nothing
                    }
                }
                LogHelper.Log("After:  BenefitAnalyzer.getBenefitAnalyzerData(): BenefitAnalyzerDataLock");

                // Called after the lock is released, so a handler that locks
                // BenefitAnalyzerDataLock to read the fields does not wait on this method.
                BenefitAnalyzerDataChanged();
            }
        }


        #region Parsing

        /// <summary>
        /// Utility function that handles when a node has an attribute, but it might not actually have a value.
        /// Also handles when a node might not exist
        /// </summary>
        /// <param name="node">Node containing the desired attribute</param>
        /// <param name="attr">Attribute name to retrieve</param>
        /// <returns>Empty string if the node doesn't exist, or doesn't have a value (else throws exception)</returns>
        private string GetStringAttribute(XmlNode node, string attr)
        {
            // The Attributes indexer returns null for a missing attribute, so a missing value and
            // an empty value both come back as String.Empty.
            XmlNode data = node.Attributes[attr];
            if (data != null && !String.IsNullOrEmpty(data.Value))
            {
                return data.Value;
            }

            return String.Empty;
        }

        // Note: This assumes the time in the file is previously valid (i.e. non-zero)
        private DateTime GetDateTimeAttribute(XmlNode node, string attr)
        {
            string data = GetStringAttribute(node, attr);
            // A missing, unparsable or zero Time value all map to the default DateTime of year 1.
            if(String.IsNullOrEmpty(data))
            {
                return new DateTime();
            }
            else
            {
                long value;
                if (!Int64.TryParse(data, out value))
                {
                    return new DateTime();
                }
                else
                {
                    // Assume the zero time is invalid in the file
                    if (value == 0)
                    {
                        return new DateTime();
                    }

                    // FromFileTime treats the value as 100-nanosecond ticks since 1601 UTC and
                    // converts it to local time.
                    return DateTime.FromFileTime(value);
                }
            }
        }

        /// <summary>
        /// Retrieves a value as a nonnegative int, or -1
        /// </summary>
        /// <param name="attr">Attribute name to retrieve</param>
        /// <returns>The attribute value as a non-negative, or -1</returns>
        private int GetNonNegativeIntAttribute(XmlNode node, string attr)
        {
            // Returns -1 for a missing, empty or non-integer value such as abc. Any text that
            // Int32.TryParse accepts is returned unchanged.
            string data = GetStringAttribute(node, attr);
            if (String.IsNullOrEmpty(data))
            {
                return -1;
            }
            else
            {
                int value;
                if (Int32.TryParse(data, out value))
                {
                    return value;
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Retrieves a value as a nonnegative double, or -1
        /// </summary>
        /// <param name="attr">Attribute name to retrieve</param>
        /// <returns>The attribute value as a non-negative, or -1</returns>
        private double GetNonNegativeDoubAttribute(XmlNode node, string attr)
        {
            string data = GetStringAttribute(node, attr);
            if (String.IsNullOrEmpty(data))
            {
                return -1;
            }
            else
            {
                double value;
                // Double.TryParse uses the current culture, so the decimal separator follows the
                // machine's settings. A missing or unparsable value gives -1, which
                // ParseOverallPerformanceImprovement rejects.
                if (Double.TryParse(data, out value))
                {
                    return value;
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// The result is unsigned, so the fallback for missing or unparsable text is 0 rather than
        /// -1. Negative text fails TryParse and also gives 0.
        /// </summary>
        private UInt64 GetNonNegativeInt64Attribute(XmlNode node, string attr)
        {
            string data = GetStringAttribute(node, attr);
            if (String.IsNullOrEmpty(data))
            {
                return 0;
            }
            else
            {
                ulong value;
                if (UInt64.TryParse(data, out value))
                {
                    return value;
                }
                else
                {
                    return 0;
                }
            }
        }

        private void ParseCanceledErrorCode(XmlNode nodeData)
        {
            // A Canceled reply needs child nodes and an Error element; without either one it
            // throws.
            if (nodeData.HasChildNodes)
            {
                XmlNode error = nodeData.SelectSingleNode("Error");
                if (error == null)
                {
                    throw new Exception("BenefitAnalyzer: Canceled state XML has no error code.");
                }

                _error = GetNonNegativeIntAttribute(error, "Value");
            }
            else
            {
                throw new Exception("BenefitAnalyzer: Canceled state XML has no content.");
            }
        }

        /// <summary>
        /// Metrics and before-and-after details throw when absent, Settings is optional, and a
        /// missing TimeSpan throws. An exception partway through leaves the fields parsed before it
        /// in place. A Data node without children is accepted and keeps the cleared defaults.
        /// </summary>
        private void ParseAnalysisResults(XmlNode nodeData)
        {
            // Insure we have all the desired elements that should be there
            if (nodeData.HasChildNodes)
            {
                ParseOverallPerformanceImprovement(nodeData);
                ParseBeforeAndAfterDetails(nodeData);
                ParseSettings(nodeData);
                ParseTimeSpan(nodeData);
                ParseSettings(nodeData);
            }
        }

        private void ParseSettings(XmlNode nodeData)
        {
            XmlNode nodeSettings = nodeData.SelectSingleNode("Settings");
            if (nodeSettings == null)
            {
                return;
            }

            XmlNode memItem = nodeSettings.SelectSingleNode("IntelliMemory");
            // Any Enabled value other than 0 counts as enabled, including the -1 fallback for a
            // missing attribute.
            _isIntelliMemoryEnabled = (0 != GetNonNegativeIntAttribute(memItem, "Enabled")) ? true : false;

            XmlNode fragItem = nodeSettings.SelectSingleNode("AutomaticFragmentationMitigation");
            _isAutoFragMitigationEnabled = (0 != GetNonNegativeIntAttribute(fragItem, "Enabled")) ? true : false;
            // The level is stored raw, and is -1 when the attribute is missing or not an integer.
            _autoFragMitigationLevel = GetNonNegativeIntAttribute(fragItem, "Level");
        }

        private void ParseTimeSpan(XmlNode nodeData)
        {
            XmlNode nodeTimeSpan = nodeData.SelectSingleNode("TimeSpan");
            if (nodeTimeSpan == null)
            {
                throw new Exception("BenefitAnalyzer: No TimeSpan in results.");
            }

            // Exactly three Phase elements are required, in the order of _phaseNames; a list that
            // starts with ImprovementPhase throws.
            XmlNodeList phases = nodeTimeSpan.SelectNodes("Phase");
            if (phases.Count != 3)
            {
                throw new Exception("BenefitAnalyzer: Invalid TimeSpan element");
            }
            DateTime[] phaseTimes = new DateTime[3];
            for (int index = 0; index < phases.Count; index++)
            {
                XmlNode phase = phases[index];
                if (GetStringAttribute(phase, "Type") != _phaseNames[index])
                {
                    throw new Exception("BenefitAnalyzer: Invalid TimeSpan element");
                }

                DateTime time = GetDateTimeAttribute(phase, "Time");
                phaseTimes[index] = time;
            }

            _analysisPhaseStart = phaseTimes[0];
            _improvementPhaseStart = phaseTimes[1];
            _postAnalysisPhaseStart = phaseTimes[2];
        }

        private void ParseOverallPerformanceImprovement(XmlNode nodeData)
        {
            XmlNode nodeOverallPerf = nodeData.SelectSingleNode("OverallPerformance");
            if (nodeOverallPerf == null)
            {
                throw new Exception("BenefitAnalyzer: No OverallPerformance in results.");
            }

            // And all its metrics...
            Dictionary<ImprovementMetric, double> improvements = new Dictionary<ImprovementMetric, double>();

            XmlNodeList metrics = nodeOverallPerf.SelectNodes("Metric");
            foreach (XmlNode metric in metrics)
            {
                string improvementName = GetStringAttribute(metric, "Type");
                if (String.IsNullOrEmpty(improvementName))
                {
                    throw new Exception("BenefitAnalyzer: Invalid metric, " + improvementName);
                }

                // Get the improvement percentage
                double improvement = GetNonNegativeDoubAttribute(metric, "Value");
                // The negative check also catches the -1 fallback, so a missing or non-numeric
                // Value throws.
                if (improvement < 0.0)
                {
                    throw new Exception("BenefitAnalyzer: Invalid improvement metric " + improvementName);
                }

                ImprovementMetric improvementMetric;
                // Type must match an ImprovementMetric name exactly, because IsDefined is
                // case-sensitive.
                if (Enum.IsDefined(typeof(ImprovementMetric), improvementName))
                {
                    improvementMetric = (ImprovementMetric)Enum.Parse(typeof(ImprovementMetric), improvementName, true);
                }
                else
                {
                    throw new Exception("BenefitAnalyzer: Unknown metric, " + improvementName);
                }

                // Assigning through the indexer lets a repeated Type overwrite the earlier value
                // instead of throwing.
                improvements[improvementMetric] = improvement;
            }

            // Every ImprovementMetric name must appear. Because a repeated Type keeps only one
            // entry, the count falls short and this throws whenever a type is missing, even if the
            // number of Metric elements matches.
            if (improvements.Count != Enum.GetNames(typeof(ImprovementMetric)).Length)
            {
                throw new Exception("BenefitAnalyzer: Invalid OverallPerformance data");
            }

            // Stash those in our object
            this._cachingImprovement = improvements[ImprovementMetric.CachingImprovement];
            this._fragmentationMitigation = improvements[ImprovementMetric.FragMitigationImprovement];
            this._fragsPreventedPercentage = improvements[ImprovementMetric.FragsPreventedPercent];
            this._iosSaved = improvements[ImprovementMetric.IosSaved];

            this._avgIoThroughput = improvements[ImprovementMetric.AvgIoThroughput];
            this._avgIoTime = improvements[ImprovementMetric.AvgIoTime];
            this._avgIosPerSec = improvements[ImprovementMetric.AvgIosPerSec];
            this._driveLifeSpan = improvements[ImprovementMetric.DriveLifeSpan];
        }

        private void ParseBeforeAndAfterDetails(XmlNode nodeData)
        {
            XmlNode nodeBeforeAndAfter = nodeData.SelectSingleNode("BeforeAndAfterDetails");
            if( nodeBeforeAndAfter == null)
            {
                throw new Exception("BenefitAnalyzer: No BeforeAndAfterDetails in results.");
            }

            // An empty Item list is allowed and leaves an empty dictionary rather than null.
            XmlNodeList items = nodeBeforeAndAfter.SelectNodes("Item");

            _dictBeforeAndAfter = new Dictionary<BeforeAndAfterItemType, BeforeAndAfterItem>();

            foreach (XmlNode item in items)
            {
                string type = GetStringAttribute(item, "Type");

                BeforeAndAfterItemType itemType;
                // Type must name a BeforeAndAfterItemType exactly; an empty or missing Type fails
                // this check and throws.
                if (Enum.IsDefined(typeof(BeforeAndAfterItemType), type))
                {
                    itemType = (BeforeAndAfterItemType)Enum.Parse(typeof(BeforeAndAfterItemType), type, true);
                }
                else
                {
                    throw new Exception("BenefitAnalyzer: Unknown BeforeAndAfterItemType, " + type);
                }

                // Get the before and after values
                UInt64 before = GetNonNegativeInt64Attribute(item, "BeforeValue");
                // Missing or unparsable values become 0. The Add below throws ArgumentException if
                // a Type repeats.
                UInt64 after = GetNonNegativeInt64Attribute(item, "AfterValue");

                // append a new item to the end of the list  
                _dictBeforeAndAfter.Add(itemType, new BeforeAndAfterItem(itemType, before, after));
            }
        }

        #endregion
    }
}
