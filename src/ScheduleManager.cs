/*
 * Keeps an in-memory copy of the service's schedule XML and exposes typed getters and setters for
 * its global settings, per-volume jobs and per-disk type designations. The single instance
 * subscribes to RpcCommMgr.UIUpdate. RequestScheduleData sends command 9524, and the 9525 reply
 * replaces the document, marks data as received, rebuilds the disk map and raises
 * OnUpdatedScheduleData. Getters return fixed defaults until that first reply arrives. Setters
 * only edit the in-memory document and disk map, so SaveSchedule must follow to send the whole
 * document back to the service.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using Diskeeper.Core;


namespace IxtaNex
{
    public class ScheduleManager
    {
        static private ScheduleManager _scheduleManager = null;
        private ScheduleManager()
        {
            // getScheduleData receives every UIUpdate event and picks out the schedule reply
            // itself.
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getScheduleData);
        }


        // Properties
        public XmlDocument scheduleXML = new XmlDocument();
        /// <summary>
        /// Set on the first schedule reply and never cleared. While false, scheduleXML is still an
        /// empty document: getters return their defaults, and setters find no nodes in it and
        /// change nothing.
        /// </summary>
        private bool _hasReceivedDataOnce = false;

        /// <summary>
        /// Maps disk number to its detected and user-designated type. It is rebuilt from
        /// ConfigSetting/Disks on each reply and updated by SetDiskUserDesignatedType.
        /// </summary>
        private Dictionary<int, DiskTypeInfo> _diskMap = new Dictionary<int, DiskTypeInfo>();

        /// <summary>
        /// Static backing delegate for OnUpdatedScheduleData, shared by all subscribers.
        /// </summary>
        static private UpdateEventHandler _updatedScheduleDataHandler = null;

        public static event UpdateEventHandler OnUpdatedScheduleData
        {
            add
            {
                // Lock-free add: read the current delegate, build a combined one and publish it
                // with CompareExchange only if the field still holds what was read. If another
                // thread changed it meanwhile, the returned value differs and the loop retries
                // from that value.
                UpdateEventHandler updHandler = _updatedScheduleDataHandler;
                UpdateEventHandler oldUpdHandler;
                do
                {
                    oldUpdHandler = updHandler;
                    UpdateEventHandler newUpdHandler = (UpdateEventHandler)Delegate.Combine(oldUpdHandler, value);
                    updHandler = System.Threading.Interlocked.CompareExchange(ref _updatedScheduleDataHandler, newUpdHandler, oldUpdHandler);
                }
                while (updHandler != oldUpdHandler);
            }
            remove
            {
                UpdateEventHandler updHandler = _updatedScheduleDataHandler;
                UpdateEventHandler oldUpdHandler;
                do
                {
                    oldUpdHandler = updHandler;
                    // Same retry loop as add, using Delegate.Remove; removing a handler that is
                    // not subscribed leaves the delegate unchanged.
                    UpdateEventHandler newUpdHandler = (UpdateEventHandler)Delegate.Remove(oldUpdHandler, value);
                    updHandler = System.Threading.Interlocked.CompareExchange(ref _updatedScheduleDataHandler, newUpdHandler, oldUpdHandler);
                }
                while (updHandler != oldUpdHandler);
            }
        }

        // Functions
        public static ScheduleManager GetInstance()
        {
            // The first call constructs the instance, which subscribes it to UIUpdate; later calls
            // return the same object.
            if (_scheduleManager == null)
            {
                _scheduleManager = new ScheduleManager();
            }

            return _scheduleManager;
        }

        /// <summary>
        /// Raises OnUpdatedScheduleData with a null sender and empty EventArgs; the return value is
        /// always true.
        /// </summary>
        static bool ScheduleDataChanged()
        {
            if (_updatedScheduleDataHandler != null)
                _updatedScheduleDataHandler(null, new EventArgs());
            return true;
        }
        
        protected void getScheduleData(object sender, DkUIEventArgs e)
        {
            // UIUpdate carries command replies of many kinds; only 9525, the answer to the 9524
            // request, carries schedule XML.
            if (e.CmdId != 9525u)
                return;

            // LoadXml replaces the whole document. If the XML is malformed it throws, and the
            // flag, disk map and event below are skipped.
            scheduleXML.LoadXml(e.CmdXml);
            _hasReceivedDataOnce = true;
            // The map is rebuilt before the event so that handlers reading disk types see the new
            // data.
            LoadDiskMap();
            ScheduleDataChanged();
        }

        public void RequestScheduleData()
        {
            // Only asks for data; the document changes later, when getScheduleData receives the
            // 9525 reply.
            RpcCommMgr.GetInstance().SendServiceCommand(9524u);
        }

        public void SaveSchedule()
        {
            // Serializes the whole in-memory document, including any pending setter changes, to
            // one string and hands it to the service in a single call.
            StringWriter sw = new System.IO.StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            scheduleXML.WriteTo(xw);

            RpcCommMgr.GetInstance().DkRpcSaveSchedule(sw.ToString());
        }

       
        // --------------------------------------
        // IntelliMemory Optimization
        // --------------------------------------
        public bool IsIntelliMemoryEnabled()
        {
            // Get value from schedule, return
            int iVal = 0;

            // Before the first reply there is nothing to read, so the answer is false.
            if (_hasReceivedDataOnce == false)
            {
                return false;
            }
            
            String xmlPath = GetConfigSettingXMLPath();
            try
            {
                // A missing ConfigSetting node leaves iVal at 0, so the result is false.
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    iVal = XmlHelper.GetXmlInt32Value(configSettingNode, "IntelliMemoryEnabled");
                }
            }
            catch
            {
                // Rethrows unchanged, so XPath or parse errors from the helper reach the caller.
                throw;
            }

            // Any positive stored value counts as enabled; 0 or negative counts as disabled.
            if (iVal <= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public void SetIntelliMemoryEnabled(bool bEnable)
        {
            string xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    // Stores 1 or 0 as text. If ConfigSetting exists but lacks this child element,
                    // the indexer returns null and the assignment throws to the caller.
                    configSettingNode["IntelliMemoryEnabled"].InnerText = bEnable ? "1" : "0";
                }
            }
            catch
            {
                throw;
            }
        }

        // --------------------------------------
        // Change Frag priority
        // --------------------------------------
        public bool IsFragMitigationEnabled()
        {
            // Get value from schedule, return
            int iVal = 0;

            if (_hasReceivedDataOnce == false)
            {
                return false;
            }
            
            String xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    // Same rules as IsIntelliMemoryEnabled: no data or no node gives false, and a
                    // positive value means enabled.
                    iVal = XmlHelper.GetXmlInt32Value(configSettingNode, "FragMitigationEnabled");
                }
            }
            catch
            {
                throw;
            }

            if (iVal <= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public void SetFragMitigationEnabled(bool bEnable)
        {
            string xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    // Same write pattern as SetIntelliMemoryEnabled; the change stays local until
                    // SaveSchedule.
                    configSettingNode["FragMitigationEnabled"].InnerText = bEnable ? "1" : "0";
                }
            }
            catch
            {
                throw;
            }
        }

        // --------------------------------------
        // Space Reclamation
        // --------------------------------------
        public bool IsSpaceReclamationEnabled()
        {
            // Get value from schedule, return
            int iVal = 0;

            if (_hasReceivedDataOnce == false)
            {
                return false;
            }
            
            String xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                	// Reads SpaceReclamationEnabled with the same defaults as the other enabled
                	// checks.
                	iVal = XmlHelper.GetXmlInt32Value(configSettingNode, "SpaceReclamationEnabled");
                }
            }
            catch
            {
                throw;
            }

            if (iVal <= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public void SetSpaceReclamationEnabled(bool bEnable)
        {
            string xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    // Same write pattern and missing-element behavior as the other flag setters.
                    configSettingNode["SpaceReclamationEnabled"].InnerText = bEnable ? "1" : "0";
                }
            }
            catch
            {
            	throw;
            }
			
        }

        // --------------------------------------
        // IntelliWrite Optimization
        // --------------------------------------
        public bool IsIntelliWritEnabled()
        {
            // Get value from schedule, return
            int iVal = 0;

            if (_hasReceivedDataOnce == false)
            {
                return false;
            }
            
            String xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    // Reads IntelliWriteEnabled with the same rules.
                    iVal = XmlHelper.GetXmlInt32Value(configSettingNode, "IntelliWriteEnabled");
                }
            }
            catch
            {
                throw;
            }

            if (iVal <= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public void SetIntelliWritEnabled(bool bEnable)
        {
            string xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    // Writes IntelliWriteEnabled as 1 or 0, local until SaveSchedule.
                    configSettingNode["IntelliWriteEnabled"].InnerText = bEnable ? "1" : "0";
                }
            }
            catch
            {
                throw;
            }
        }

        // --------------------------------------
        // Fragmentation Mitigation
        // --------------------------------------
        public int GetFragMitigation()
        {
            // 4 is the result both before the first reply and when ConfigSetting is absent.
            int iVal = 4;
            if (_hasReceivedDataOnce == false)
            {
                return iVal;
            }

            String xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    iVal = XmlHelper.GetXmlInt32Value(configSettingNode, "FragMitigation");
                }
            }
            catch
            {
                throw;
            }

            // validate
            if (iVal < 1 || iVal > 4)
            {
                // Values outside 1..4 map to 4. For example, a stored 0 or 7 returns 4, while 2
                // returns 2.
                return 4;
            }
            else
            {
                return iVal;
            }
        }

		        
		public RT_WRT_STATE GetRightWrite(string volumeName, DkJobType jobType)
        {
            // Returned unchanged when no data has arrived or no Job matches the volume and job
            // type.
            RT_WRT_STATE rtWrtState = RT_WRT_STATE.RW_DISABLE;

            if (_hasReceivedDataOnce == false)
            {
                return rtWrtState;
            }
            String xmlPath = GetJobXMLPath(volumeName, jobType);
            try
            {
                XmlNode selectedNode = scheduleXML.SelectSingleNode(xmlPath);

                if  (selectedNode != null)
                {
                    // The stored integer is cast straight to RT_WRT_STATE with no range check.
                    rtWrtState = (RT_WRT_STATE)XmlHelper.GetXmlInt32Value(selectedNode, "RtWrtState");
                }
            }
            catch 
            {
                throw;
            }

            return rtWrtState;
        }

        public void SetRightWrite(RT_WRT_STATE rwState, string volumeName, DkJobType jobType)
        {
            String xmlPath = GetJobXMLPath(volumeName, jobType);
            try
            {
                XmlNode selectedNode = scheduleXML.SelectSingleNode(xmlPath);
                if (selectedNode != null)
                {
                    // Formats with the en-us culture so the written text does not depend on the
                    // machine's current culture.
                    selectedNode["RtWrtState"].InnerText = ((int)rwState).ToString(new CultureInfo("en-us"));
                }
            }
            catch
            {
                throw;
            }
        }
		
        public void SetFragMitigation(int fragMitiOption)
        {
            int newOption = fragMitiOption;
            // Out-of-range options become 4, matching GetFragMitigation's default; for example, 0
            // or 5 is stored as 4.
            if (newOption < 1 || newOption > 4)
            {
                newOption = 4;
            }

            String xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    configSettingNode["FragMitigation"].InnerText = newOption.ToString(new CultureInfo("en-us"));
                }
            }
            catch 
            {
                throw;
            }
        }

        // --------------------------------------
        // Space Recalmation level
        // --------------------------------------
        public int GetSpaceReclamation()
        {
            // 1 is the result before the first reply and when ConfigSetting is absent.
            int iVal = 1; 
            if (_hasReceivedDataOnce == false)
            {
                return iVal;
            }

            String xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    iVal = XmlHelper.GetXmlInt32Value(configSettingNode, "SpaceReclamation");
                }
            }
            catch
            {
                throw;
            }

            // validate
            if (iVal < 1 || iVal > 3)
            {
                // Out-of-range stored values map to 1; for example, a stored 0 or 4 returns 1.
                return 1;
            }
            else
            {
                return iVal;
            }
        }

        // Common Functions
        private string GetJobXMLPath(string volumeName, DkJobType jobType)
        {
            // Job types other than AutomaticJob and BootTimeJob leave this empty, giving a name
            // that ends in the colon.
            string jobTypeString = ""; 

            if (jobType == DkJobType.AutomaticJob)
            {
                jobTypeString = "AutoDefrag";
            }

            if (jobType == DkJobType.BootTimeJob)
            {
                jobTypeString =  "BootTimeDefrag";
            }

            // For volumeName "C" and AutomaticJob this yields
            // Scheduler/Jobs/Job[Name="C:AutoDefrag"], selecting the Job whose Name child has that
            // text. The volume name is inserted as given.
            return "Scheduler/Jobs/Job[Name=\"" + volumeName + ":" + jobTypeString + "\"]";
        }

        public void SetSpaceReclamation(int spaceReclamOption)
        {
            int newOption = spaceReclamOption;
            if (newOption < 1 || newOption > 3)
            {
                // Out-of-range input is stored as 2, whereas GetSpaceReclamation maps out-of-range
                // stored values to 1.
                newOption = 2;
            }

            String xmlPath = GetConfigSettingXMLPath();
            try
            {
                XmlNode configSettingNode = scheduleXML.SelectSingleNode(xmlPath);
                if (configSettingNode != null)
                {
                    configSettingNode["SpaceReclamation"].InnerText = newOption.ToString(new CultureInfo("en-us"));
                }
            }
            catch 
            {
				throw;
            }
        }

        // Configuration Settings methods
        private string GetConfigSettingXMLPath()
        {
            // Relative to the document, so it matches ConfigSetting under the root Scheduler
            // element.
            return "Scheduler/ConfigSetting";
        }

        private string GetDisksXMLPath()
        {
            // Parent of the Disk elements read by LoadDiskMap and written by
            // SetDiskUserDesignatedType.
            return "Scheduler/ConfigSetting/Disks";
        }

        // Job Functions
        
        public bool IsEnabled(string volumeName, DkJobType jobType)
        {
            // Get value from schedule, return
            int iVal = 0;

            if (_hasReceivedDataOnce == false)
            {
                return false;
            }
            
            String xmlPath = GetJobXMLPath(volumeName, jobType);
            try
            {
                XmlNode selectedNode = scheduleXML.SelectSingleNode(xmlPath);
                if (selectedNode != null)
                {
                    // Any positive Enable value means the job is on; a missing Job gives false.
                    iVal = XmlHelper.GetXmlInt32Value(selectedNode, "Enable");
                }
            }
            catch
            {
                throw;
            }

            if (iVal <= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public void SetEnabled(bool bEnable, string volumeName, DkJobType jobType)
        {
            string xmlPath = GetJobXMLPath(volumeName, jobType);
            try
            {
                XmlNode selectedNode = scheduleXML.SelectSingleNode(xmlPath);
                if (selectedNode != null)
                {
                    // Writes 1 or 0 into the matching Job's Enable element; if no Job matches,
                    // nothing changes.
                    selectedNode["Enable"].InnerText = bEnable ? "1" : "0";
                }
            }
            catch
            {
                throw;
            }
        }

        public DISK_TYPE GetDiskDetectedType(int DiskNum)
        {
            // DISK_DASD is returned before the first reply and for disk numbers absent from the
            // map.
            DISK_TYPE DiskType = DISK_TYPE.DISK_DASD;
            if (_hasReceivedDataOnce == false)
            {
                return DiskType;
            }
            
            if (_diskMap.ContainsKey(DiskNum))
            {
                DiskType = _diskMap[DiskNum].detectedDiskType;
            }
            
            return DiskType;
        }

        public DISK_TYPE GetDiskUserDesignatedType(int DiskNum)
        {
            // Same lookup and defaults as GetDiskDetectedType, reading the user-designated type
            // instead.
            DISK_TYPE DiskType = DISK_TYPE.DISK_DASD;
            if (_hasReceivedDataOnce == false)
            {
                return DiskType;
            }
            
            if (_diskMap.ContainsKey(DiskNum))
            {
                DiskType = _diskMap[DiskNum].userDesignatedDiskType;
            }
            
            return DiskType;
        }

        /// <summary>
        /// Updates the map first and returns false only when the disk number is unknown. The XML
        /// update that follows logs and swallows its errors, so true does not mean the document
        /// changed, for example when the Disks node is missing.
        /// </summary>
        public bool SetDiskUserDesignatedType(int DiskNum, int DiskType)
        {
			XmlNode tempDisksNode = null;
			XmlNode tempDiskNode = null;

            if (_diskMap.ContainsKey(DiskNum))
            {
                // The int is cast to DISK_TYPE without validation.
                _diskMap[DiskNum].userDesignatedDiskType = (DISK_TYPE) DiskType;
            }
            else
            {
            	return false;
            }

			try
			{
				tempDisksNode = scheduleXML.SelectSingleNode(GetDisksXMLPath());
			}
			catch (Exception ex)
			{
				LogHelper.Log(ex, "Schedule Manager-SetDiskUserDesignatedType");
				tempDisksNode = null;
            }

			if (tempDisksNode != null)
			{
				XmlNodeList disks = tempDisksNode.SelectNodes("Disk");
				if (disks.Count > 0)
				{
					int index = 0;
					try
					{
						// Stops at the first Disk whose Num matches; later Disk elements with the
						// same Num keep their old value.
						while (index < disks.Count)
						{
							tempDiskNode = disks[index];
							int newNum = XmlHelper.GetXmlInt32Value(tempDiskNode, "Num");
							if (newNum == DiskNum)
							{
								// Writes the raw integer. A Disk lacking UserDesignatedType makes
								// the indexer return null, and the resulting exception is logged
								// below.
								tempDiskNode["UserDesignatedType"].InnerText = DiskType.ToString();
								break;
							}
							index++;
						}
					}
					catch (Exception ex)
					{
						LogHelper.Log(ex, "Schedule Manager-SetDiskUserDesignatedType");
                    }
				}
			}

            return true;
        }

        /// <summary>
        /// Called from getScheduleData after each reply; reads the Disk elements under
        /// ConfigSetting/Disks into _diskMap.
        /// </summary>
        void LoadDiskMap()
        {
			XmlNode tempDisksNode = null;

			// Cleared first so disks no longer in the document drop out; if the Disks node is
			// missing, the map stays empty.
			_diskMap.Clear();

			try
			{
				tempDisksNode = scheduleXML.SelectSingleNode(GetDisksXMLPath());
			}
			catch (Exception ex)
			{
				LogHelper.Log(ex, "Schedule Manager-Load Disk Map");
				tempDisksNode = null;
            }

			if (tempDisksNode != null)
			{
				XmlNodeList disks = tempDisksNode.SelectNodes("Disk");
				if (disks.Count > 0)
				{
					int pdiskNum = 0;
					DiskTypeInfo diskData = null;

					DISK_TYPE detectedDiskType = DISK_TYPE.DISK_DASD;
					DISK_TYPE userDesignatedDiskType = DISK_TYPE.DISK_DASD;

					try
					{
						for (int i = 0; i < disks.Count; i++)
						{
							pdiskNum = XmlHelper.GetXmlInt32Value(disks[i], "Num");
							// The first Disk element with a given Num wins, and later duplicates
							// are skipped.
							if (!_diskMap.ContainsKey(pdiskNum))
							{
								// Both types are cast from stored integers without range checks.
								detectedDiskType = (DISK_TYPE) XmlHelper.GetXmlInt32Value(disks[i], "DetectedType");
                                userDesignatedDiskType = (DISK_TYPE)XmlHelper.GetXmlInt32Value(disks[i], "UserDesignatedType");

								diskData = new DiskTypeInfo();
								diskData.detectedDiskType = detectedDiskType;
								diskData.userDesignatedDiskType = userDesignatedDiskType;
								_diskMap[pdiskNum] = diskData;
							}
						}                       
					}
					catch (Exception ex)
					{
						// An exception on one disk ends the loop; disks read before it stay in the
						// map, and the remaining ones are not loaded.
						LogHelper.Log(ex, "Schedule Manager-Load Disk Map");
					}
				}
			}
        }
    }
}
