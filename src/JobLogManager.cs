/*
 * Keeps a local copy of the job history that a service reports, and tells subscribers when that
 * copy changes. A caller gets the single instance through GetInstance. Its constructor hooks
 * getLogData into RpcCommMgr.UIUpdate, and the caller then calls RequestJobLogData. The reply
 * arrives later as a UIUpdate message. It is parsed from XML into JOB_LOG_ENTRY objects under
 * JobLogLock, and then the static OnUpdatedJobLogData event is raised. Each matching reply
 * replaces logList entirely.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Xml;
using Diskeeper.Core;
using Microsoft.Win32;

namespace IxtaNex
{
    /// <summary>
    /// One parsed job history record. getLogData fills VolumeID, JobType, both fragment counts and
    /// Date, so TimesRanOnJob stays 0 and IOsReadFromCache stays an empty string.
    /// </summary>
    public class JOB_LOG_ENTRY
    {
        public string VolumeID;
        public DateTime Date;
        public JOBTYPE JobType;
        public System.UInt32 TimesRanOnJob;
        public System.UInt64 FragmentsEliminated;
        public System.UInt64 FragmentsPrevented;
        public string IOsReadFromCache = string.Empty;
    }

    public class JobLogManager
    {
        private static JobLogManager _jobLogManager = null;

        /// <summary>
        /// Shared with the UI. Hold JobLogLock while reading it, because getLogData clears and
        /// refills the list under that lock.
        /// </summary>
        public List<JOB_LOG_ENTRY> logList = new List<JOB_LOG_ENTRY>();
        public object JobLogLock = new object();

        private static UpdateEventHandler _UpdatedJobLogData;
        /// <summary>
        /// Add and remove use a lock-free compare-and-swap loop. Each reads the current delegate,
        /// builds the combined or reduced delegate, and stores it only if the field still holds
        /// what was read. CompareExchange returns the value it actually found, so a concurrent
        /// change sends the loop round again with that newer value.
        /// </summary>
        public static event UpdateEventHandler OnUpdatedJobLogData
        {
            add
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedJobLogData;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Combine(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedJobLogData, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
            remove
            {
                UpdateEventHandler startValue;
                UpdateEventHandler endValue = _UpdatedJobLogData;
                do
                {
                    startValue = endValue;
                    UpdateEventHandler combinedValue = (UpdateEventHandler)Delegate.Remove(startValue, value);
                    endValue = Interlocked.CompareExchange<UpdateEventHandler>(
                        ref _UpdatedJobLogData, combinedValue, startValue);
                }
                while (startValue != endValue);
            }
        }

        /// <summary>
        /// Because of this subscription, every UIUpdate message reaches getLogData, which ignores
        /// all but job history replies.
        /// </summary>
        private JobLogManager()
        {
            RpcCommMgr.UIUpdate += new UIUpdateEventHandler(getLogData);
        }

        public static JobLogManager GetInstance()
        {
            if (_jobLogManager == null)
            {
                _jobLogManager = new JobLogManager();
            }
            return _jobLogManager;
        }

        /// <summary>
        /// Raises OnUpdatedJobLogData with a null sender and an empty EventArgs, and always returns
        /// true.
        /// </summary>
        private static bool LogDataChanged()
        {
            if (_UpdatedJobLogData != null)
            {
                _UpdatedJobLogData(null, new EventArgs());
            }

            return true;
        }


        protected void getLogData(object sender, DkUIEventArgs e)
        {
            if (e.CmdId != Dkcom.ServiceToUICmdId.SERVICE_REPORT_GOOD_JOB_HISTORY_DATA)
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(e.CmdXml);

            LogHelper.Log("Before: JobLogManager.getLogData(): JobLogLock");

            lock (JobLogLock)
            {
                LogHelper.Log("In:     JobLogManager.getLogData(): JobLogLock");

                logList.Clear();
                XmlNodeList jobLogEntries = doc.SelectNodes("//JobLogEntry");
                // With no JobLogEntry nodes the list stays empty, and subscribers are notified
                // before returning while JobLogLock is still held.
                if (jobLogEntries.Count == 0)
                {
                    LogHelper.Log("JobLogManager JobLogEntry node list count = 0. Exiting JobLogLock.");
                    LogDataChanged();
                    return;
                }

                for (int i = 0; i < jobLogEntries.Count; ++i)
                {
                    XmlNode node = jobLogEntries[i];
                    JOB_LOG_ENTRY tempEntry = new JOB_LOG_ENTRY();

                    tempEntry.VolumeID = XmlHelper.GetXmlStringValue(node, "VolumeID");
                    tempEntry.JobType = (JOBTYPE)XmlHelper.GetXmlIntValue(node, "JobType");
                    tempEntry.FragmentsPrevented = XmlHelper.GetXmlUInt64Value(node, "FragmentsPrevented");
                    tempEntry.FragmentsEliminated = XmlHelper.GetXmlUInt64Value(node, "FragmentsEliminated");

                    int year = XmlHelper.GetXmlIntValue(node, "wYear");
                    int month = XmlHelper.GetXmlIntValue(node, "wMonth");
                    int day = XmlHelper.GetXmlIntValue(node, "wDay");
                    // If wYear, wMonth or wDay is outside the range DateTime accepts, this
                    // constructor throws, and logList keeps only the entries added before it.
                    tempEntry.Date = new DateTime(year, month, day);

                    logList.Add(tempEntry);
                }
            }

            LogHelper.Log("After:  JobLogManager.getLogData(): JobLogLock");

            LogDataChanged();
        }

        public void RequestJobLogData(string strVolGUIDs, uint days)
        {            
            DateTime dt = DateTime.Now;
            // Sends the day count together with today's local year, month and day. The data comes
            // back later through getLogData, not as a return value.
            RpcCommMgr.GetInstance().RequestJobLogData(strVolGUIDs, days, (uint) dt.Year, (uint) dt.Month, (uint) dt.Day);
        }

        public void RemoveJobLogItems(List<JOB_LOG_ENTRY> removeLogList)
        {         
        }
    }
}
