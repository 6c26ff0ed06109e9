/*
 * Rates one volume's reliability and builds lists of reasons and recommendations from the
 * per-volume record that PerfRelDataManager holds under the volume GUID string. Each check reads
 * either the unsuffixed fields or the fields ending in 1, chosen by AnlDefType.
 * GetVolumeFragmentThreshold must run before the fragment and free-space checks, because it sets
 * the count and size thresholds they compare against. The level checks also store the measured
 * value they used in _FreeSpacePer, _PageFileFragments and _LowPerformingFragments, which
 * GetReason copies into Reason.param1. GetReliabilityLevel runs the whole sequence and leaves its
 * results in reasonList and healthRecomendaton.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Diskeeper.Core;

namespace IxtaNex
{
    /// <summary>
    /// One explanation entry: ReasonId is a ReasonConstant identifier and param1 is the measured
    /// value behind it, or 0 for the healthy entry.
    /// </summary>
    public class Reason
    {
        public int ReasonId;
        public ulong param1;
    }
    public class VolumeRecomendationManager
    {
        /// <summary>
        /// Results of the latest GetVolumeRecommendation call, in the order fragments, page file,
        /// low-performing free space, free space.
        /// </summary>
        public List<int> healthRecomendaton = new List<int>();
        public DateTime lastUpdateDateTime = new DateTime();

        /// <summary>
        /// Filled by GetReason, and left empty when the volume has no record.
        /// </summary>
        public List<Reason> reasonList = new List<Reason>();

        private bool _IsSSD;
        private bool m_EfficientMode = true;
        private PR_FILE_RECORD pr = new PR_FILE_RECORD();

        /// <summary>
        /// Returns NA, with both result lists cleared, when the GUID has no record. Otherwise one
        /// Critical check is enough for Critical, and Warning needs at least one Warning check and
        /// no Critical one; with all checks healthy the level stays Healthy. GetReason and
        /// GetVolumeRecommendation then reread the record to fill reasonList and
        /// healthRecomendaton.
        /// </summary>
        public eReliabilityLevel GetReliabilityLevel(string volGuid)
        {
            eReliabilityLevel eRelLevel = eReliabilityLevel.Healthy;

            PerfRelDataManager perfRelDataManager = PerfRelDataManager.GetInstance();
            VolumeDataManager.GetInstance();

            healthRecomendaton.Clear();
            reasonList.Clear();

            if (!perfRelDataManager.perfRelvolumeData.ContainsKey(volGuid))
                return eReliabilityLevel.NA;

            PR_FILE_RECORD prData = perfRelDataManager.perfRelvolumeData[volGuid];

            bool analyze = AnlDefType(volGuid);

            VolumeListManager.GetInstance();
            ScheduleManager scheduleManager = ScheduleManager.GetInstance();

            // The thresholds must be set before the checks below compare against them.
            GetVolumeFragmentThreshold(prData, analyze);

            // GetFragHealth and GetReason read the value of _IsSSD set here.
            _IsSSD = false;

            if (_IsSSD)
            {
                eRelLevel = GetSsdReliabilityLevel(prData, analyze);
            }
            else
            {
                if (IsReliabilityCritical(prData, analyze))
                {
                    eRelLevel = eReliabilityLevel.Critical;
                }
                else if (IsReliabilityWarning(prData, analyze))
                {
                    eRelLevel = eReliabilityLevel.Warning;
                }
            }

            GetReason(volGuid, eRelLevel);
            GetVolumeRecommendation(volGuid);

            return eRelLevel;
        }
        /// <summary>
        /// The result is passed on as the analyze flag: true selects the unsuffixed fields, false
        /// the fields ending in 1. A GUID without a record returns false.
        /// </summary>
        private bool AnlDefType(string volGuid)
        {

            PerfRelDataManager perfRelDataManager = PerfRelDataManager.GetInstance();

            if (!perfRelDataManager.perfRelvolumeData.ContainsKey(volGuid))
                return false;

            PR_FILE_RECORD prData = perfRelDataManager.perfRelvolumeData[volGuid];

            // If it is defrag only then LowPerformingFragments1 is set to ULONGLONG_MAX
            if (prData.LowPerformingFragments1 == UInt64.MaxValue)
            {
                // Defrag Only
                return true;

            }
            else
            {
                // Anl & Defrag
                return false;
            }
        }

        /// <summary>
        /// Warning for values 6 to 25, Critical above 25, Healthy at 5 or below; for example, 26
        /// gives Critical.
        /// </summary>
        private eReliabilityLevel GetSsdReliabilityLevel(PR_FILE_RECORD pr, bool analyze)
        {
            ulong ssdFraglevel = 0;
            eReliabilityLevel reliabilityLevel = eReliabilityLevel.Healthy;

            if (analyze)
            {
                ssdFraglevel = pr.FileReadTimeOptimize;
            }
            else
            {
                ssdFraglevel = pr.FileReadTimeOptimize1;
            }
            if (ssdFraglevel > 5 && ssdFraglevel < 26)
            {
                reliabilityLevel = eReliabilityLevel.Warning;
            }
            if (ssdFraglevel > 25)
            {
                reliabilityLevel = eReliabilityLevel.Critical;
            }
            return reliabilityLevel;
        }

        /// <summary>
        /// Stops at the first check that reports Critical. Later checks are not run, so their
        /// stored values keep whatever an earlier call left in them.
        /// </summary>
        private bool IsReliabilityCritical(PR_FILE_RECORD pr, bool analyze)
        {
            bool isCritical = false;

            // 1. Health volume free space percent reliability level
            if (GetFreeSpacePercentRelLevel(pr, analyze) == eReliabilityLevel.Critical)
            {
                return true;
            }
            // 2. Health volume free space fragments reliability level
            if (GetLowPerfFreeSpacePercentRelLevel(pr, analyze) == eReliabilityLevel.Critical)
            {
                return true;
            }

            // 3. Health volume page file fragments reliability level
            if (GetPFFragLevel(pr, analyze) == eReliabilityLevel.Critical)
            {
                return true;
            }
            // 4. Health volume fragment reliability level
            if (GetVolFragLevel(pr, analyze) == eReliabilityLevel.Critical)
            {
                return true;
            }

            return isCritical;
        }

        /// <summary>
        /// Runs the same four checks in the same order. Any Critical returns false, leaving that
        /// case to IsReliabilityCritical; otherwise one Warning is enough to return true.
        /// </summary>
        private bool IsReliabilityWarning(PR_FILE_RECORD pr, bool analyze)
        {
            bool isWarn = false;
            eReliabilityLevel level = eReliabilityLevel.Healthy;
            bool warnLevel = false;

            // 1. Health volume free space percent reliability level
            if ((level = GetFreeSpacePercentRelLevel(pr, analyze)) == eReliabilityLevel.Critical)
            {
                return false;
            }
            else if (level == eReliabilityLevel.Warning)
            {
                warnLevel = true;
            }

            // 2. Health volume free space fragments reliability level
            if ((level = GetLowPerfFreeSpacePercentRelLevel(pr, analyze)) == eReliabilityLevel.Critical)
            {
                return false;
            }
            else if (level == eReliabilityLevel.Warning)
            {
                warnLevel = true;
            }

            // 3. Health volume page file fragments reliability level
            if ((level = GetPFFragLevel(pr, analyze)) == eReliabilityLevel.Critical)
            {
                return false;
            }
            else if (level == eReliabilityLevel.Warning)
            {
                warnLevel = true;
            }

            // 4. Health volume fragment reliability level
            if ((level = GetVolFragLevel(pr, analyze)) == eReliabilityLevel.Critical)
            {
                return false;
            }
            else if (level == eReliabilityLevel.Warning)
            {
                warnLevel = true;
            }

            if (warnLevel)
            {
                isWarn = true;
            }

            return isWarn;
        }

        /// <summary>
        /// Last free-space percentage read by GetFreeSpacePercentRelLevel, which GetReason reports.
        /// </summary>
        ulong _FreeSpacePer = 0;
        /// <summary>
        /// Critical at 5 percent or less, Warning from 6 to 19, Healthy from 20; for example, 12
        /// gives Warning.
        /// </summary>
        private eReliabilityLevel GetFreeSpacePercentRelLevel(PR_FILE_RECORD prData, bool analyze)
        {
            ulong fsPer = 0;

            if (analyze)
            {
                fsPer = prData.FreeSpacePer;
            }
            else
            {
                fsPer = prData.FreeSpacePer1;
            }

            _FreeSpacePer = fsPer;

            if (fsPer <= 5)
            {
                return eReliabilityLevel.Critical;
            }
            else if (fsPer < 20)
            {
                return eReliabilityLevel.Warning;
            }

            return eReliabilityLevel.Healthy;
        }

        /// <summary>
        /// The fragmented share is the low-performing free space as an integer percentage of all
        /// free space: 3 GB out of 50 GB gives 6. Zero free space yields 0 and so Healthy. In
        /// efficient mode the share only has to be above zero, and the level comes from the average
        /// free-space piece size compared with the thresholds from GetVolumeFragmentThreshold.
        /// </summary>
        private eReliabilityLevel GetLowPerfFreeSpacePercentRelLevel(PR_FILE_RECORD pr, bool analyze)
        {
            eReliabilityLevel eRelLevel = eReliabilityLevel.Healthy;
            ulong partFragmentedFsPer = 0;
            ulong ullAveFileSize = 0;
            ulong ullAveFSSize = 0;

            if (analyze)
            {
                if (pr.FreeSpace > 0)
                {
                    partFragmentedFsPer = pr.llLowPerfFsSize * 100 / pr.FreeSpace;
                }
                else
                {
                    partFragmentedFsPer = 0;
                }
            }
            else
            {
                if (pr.FreeSpace1 > 0)
                {
                    partFragmentedFsPer = pr.llLowPerfFsSize1 * 100 / pr.FreeSpace1;
                }
                else
                {
                    partFragmentedFsPer = 0;
                }
            }

            // efficientmode
            if (m_EfficientMode)
            {
                GetFileAndFreeSpaceAveSize(pr, analyze, out ullAveFileSize, out ullAveFSSize);

                if (ullAveFileSize > 0 && ullAveFSSize > 0 && partFragmentedFsPer > 0)
                {

                    // Example: with the critical threshold at 32 MiB and the warning threshold at
                    // 64 MiB, an average of 40 MiB gives Warning and 30 MiB gives Critical.
                    if (ullAveFSSize <= CriticalAveFSSizeThreshold)
                    {
                        eRelLevel = eReliabilityLevel.Critical;
                    }
                    else if (ullAveFSSize < WarningAveFSSizeThreshold)
                    {
                        eRelLevel = eReliabilityLevel.Warning;
                    }
                }
            }
            else
            {
                // Outside efficient mode the share alone decides: 6 or more is Critical, and 1 to
                // 5 is Warning.
                if (partFragmentedFsPer >= 6)
                {
                    eRelLevel = eReliabilityLevel.Critical;
                }
                else if (partFragmentedFsPer >= 1)
                {
                    eRelLevel = eReliabilityLevel.Warning;
                }
            }

            return eRelLevel;
        }

        /// <summary>
        /// Both outputs stay 0 when their divisor is 0. The free-space average divides the selected
        /// free space by the free-space piece count, which comes from VolumeFragmentData for either
        /// flag; 10 GiB over 160 pieces gives 64 MiB. The file average divides used space by files
        /// plus directories, truncating the result.
        /// </summary>
        private void GetFileAndFreeSpaceAveSize(PR_FILE_RECORD pr, bool analyze, out ulong ullAveFileSize, out ulong ullAveFSSize)
        {
            ullAveFileSize = 0;
            ullAveFSSize = 0;

            if (analyze)
            {
                if (pr.VolumeFragmentData.llNumofFs != 0)
                {
                    ullAveFSSize = (ulong)((double)pr.FreeSpace / (double)pr.VolumeFragmentData.llNumofFs);
                }
            }
            else
            {
                if (pr.VolumeFragmentData.llNumofFs != 0)
                {
                    ullAveFSSize = (ulong)((double)pr.FreeSpace1 / (double)pr.VolumeFragmentData.llNumofFs);
                }
            }

            if (pr.VolumeFragmentData.TotalFiles + pr.VolumeFragmentData.TotalDirectories > 0)
            {
                ullAveFileSize = pr.VolumeFragmentData.UsedSpace / (pr.VolumeFragmentData.TotalFiles + pr.VolumeFragmentData.TotalDirectories);
            }
        }

        /// <summary>
        /// Last page file fragment count read by GetPFFragLevel, which GetReason reports.
        /// </summary>
        ulong _PageFileFragments = 0;
        /// <summary>
        /// A count of 0xffffffff is stored but reported as Healthy. Otherwise 1500 or more is
        /// Critical and 250 to 1499 is Warning.
        /// </summary>
        private eReliabilityLevel GetPFFragLevel(PR_FILE_RECORD pr, bool analyze)
        {
            eReliabilityLevel reliabilityLevel = eReliabilityLevel.Healthy;

            if (analyze)
            {
                _PageFileFragments = pr.PageFileFragments;

                if (pr.PageFileFragments == 0xffffffff)
                {
                    return eReliabilityLevel.Healthy;
                }

                if (pr.PageFileFragments >= 1500)
                {
                    reliabilityLevel = eReliabilityLevel.Critical;
                }
                else if (pr.PageFileFragments >= 250)
                {
                    reliabilityLevel = eReliabilityLevel.Warning;
                }

            }
            else
            {
                _PageFileFragments = pr.PageFileFragments1;

                if (pr.PageFileFragments1 == 0xffffffff)
                {
                    return eReliabilityLevel.Healthy;
                }

                if (pr.PageFileFragments1 >= 1500)
                {
                    reliabilityLevel = eReliabilityLevel.Critical;
                }
                else if (pr.PageFileFragments1 >= 250)
                {
                    reliabilityLevel = eReliabilityLevel.Warning;
                }
            }

            return reliabilityLevel;
        }

        /// <summary>
        /// Last low-performing fragment count read by GetVolFragLevel. GetReason also attaches it
        /// to the SSD and low-performing free-space reasons.
        /// </summary>
        ulong _LowPerformingFragments = 0;
        /// <summary>
        /// Compares against the count thresholds from CalculateVolumeFragmentThreshold, so
        /// GetVolumeFragmentThreshold must already have run for this record. At the floor values,
        /// 20000 or more is Critical and 200 to 19999 is Warning.
        /// </summary>
        private eReliabilityLevel GetVolFragLevel(PR_FILE_RECORD pr, bool analyze)
        {
            eReliabilityLevel reliabilityLevel = eReliabilityLevel.Healthy;
            ulong lpVolFragment = 0;

            if (analyze)
            {
                lpVolFragment = pr.LowPerformingFragments;
            }
            else
            {
                lpVolFragment = pr.LowPerformingFragments1;
            }

            _LowPerformingFragments = lpVolFragment;

            // The Critical test excludes 0xffffffff and the Warning test excludes UInt64.MaxValue.
            if (lpVolFragment != 0xffffffff && lpVolFragment >= (ulong)llCriticalThreshold)
            {
                reliabilityLevel = eReliabilityLevel.Critical;
            }
            else if (lpVolFragment != UInt64.MaxValue && lpVolFragment >= (ulong)llWarningThreshold)
            {
                reliabilityLevel = eReliabilityLevel.Warning;
            }

            return reliabilityLevel;
        }

        /// <summary>
        /// Sets both the count thresholds and the average free-space size thresholds. The size
        /// thresholds start at 64 MiB and 32 MiB. When both averages are positive, they are lowered
        /// to the average file size and half of it; an average file size of 1 MiB makes them 1 MiB
        /// and 512 KiB. The analyze flag only affects the free-space average, which here serves as
        /// that positivity test.
        /// </summary>
        private void GetVolumeFragmentThreshold(PR_FILE_RECORD pr, bool analyze)
        {
            // Calcuate threshold
            CalculateVolumeFragmentThreshold(pr.VolumeFragmentData.TotalFiles,
                pr.VolumeFragmentData.TotalDirectories,
                pr.VolumeFragmentData.ExcessDirectoryFragments,
                pr.VolumeFragmentData.TotalExcessFragments);

            WarningAveFSSizeThreshold = ave_size_threshold;
            CriticalAveFSSizeThreshold = (ulong)(ave_size_threshold * 0.5);
            ulong ullAveFileSize = 0;
            ulong ullAveFSSize = 0;
            GetFileAndFreeSpaceAveSize(pr, analyze, out ullAveFileSize, out ullAveFSSize);

            if (ullAveFileSize > 0 && ullAveFSSize > 0)
            {

                WarningAveFSSizeThreshold = Math.Min(ullAveFileSize, WarningAveFSSizeThreshold);
                CriticalAveFSSizeThreshold = Math.Min(ullAveFileSize / 2, CriticalAveFSSizeThreshold);
            }

        }

        //Datamembers:
        long llVeryHeavyThreshold = 0;

        /// <summary>
        /// 64 MiB; the warning size threshold starts here and the critical one at half of it.
        /// </summary>
        const ulong ave_size_threshold = 64 * 1024 * 1024;
        ulong WarningAveFSSizeThreshold = ave_size_threshold;
        ulong CriticalAveFSSizeThreshold = ave_size_threshold / 2;

        long llCriticalThreshold = 0;
        long llWarningThreshold = 0;

        /// <summary>
        /// Scales the thresholds with the number of items a scan covers, each with a floor. For
        /// 500,000 items, very heavy is 150,000, critical is 100,000, and warning is 50, raised to
        /// the floor of 200. The warning value exceeds 200 only from 2,010,000 items. Multiplying
        /// before dividing keeps integer precision.
        /// </summary>
        private void CalculateVolumeFragmentThreshold(ulong TotalFiles,
            ulong TotalDirectories,
            ulong ExcessDirectoryFragments,
            ulong ExcessFileFragments)
        {
            ulong scanCount = 0;

            scanCount = TotalFiles + TotalDirectories + ExcessDirectoryFragments + ExcessFileFragments;

            llVeryHeavyThreshold = (long)(3 * scanCount / 10);
            if (llVeryHeavyThreshold < 30000)
                llVeryHeavyThreshold = 30000;

            llCriticalThreshold = (long)(2 * scanCount / 10);
            if (llCriticalThreshold < 20000)
                llCriticalThreshold = 20000;

            llWarningThreshold = (long)(scanCount / 10000);
            if (llWarningThreshold < 200)
                llWarningThreshold = 200;
        }

        /// <summary>
        /// Returns false, without touching the list or the timestamp, when the GUID has no record,
        /// and true otherwise. It recomputes the thresholds itself, so it gives the same result
        /// whether called alone or from GetReliabilityLevel. It adds at most one entry per
        /// category, and adds RECOMENDATION_NO only when none applies.
        /// </summary>
        public bool GetVolumeRecommendation(string volGuid)
        {

            PerfRelDataManager perfRelDataManager = PerfRelDataManager.GetInstance();
            if (!perfRelDataManager.perfRelvolumeData.ContainsKey(volGuid))
                return false;

            bool analyze = AnlDefType(volGuid);

            PR_FILE_RECORD prData = perfRelDataManager.perfRelvolumeData[volGuid];

            lastUpdateDateTime = prData.UpdateDateTime;

            GetVolumeFragmentThreshold(prData, analyze);

            VolumeHealth fragHealth = GetFragHealth(prData, analyze);
            VolumeHealth freeSpaceHealth = GetFreeSpaceHealth(prData, analyze);
            VolumeHealth pageFileFragHealth = GetPageFileFragHealth(prData, analyze);
            VolumeHealth LowPerfFSHealth = GetLowPerfFSHealth(prData, analyze);

            healthRecomendaton.Clear();
            if (fragHealth == VolumeHealth.VeryCritical)
            {
                healthRecomendaton.Add(Recomendation.RECOMENDATION_VERY_HEAVY);
            }
            else if (fragHealth == VolumeHealth.Critical)
            {
                healthRecomendaton.Add(Recomendation.RECOMENDATION_HEAVY);
            }
            else if (fragHealth == VolumeHealth.Warning)
            {
                healthRecomendaton.Add(Recomendation.RECOMENDATION_MODERATE);
            }

            if (pageFileFragHealth == VolumeHealth.Critical)
            {
                healthRecomendaton.Add(Recomendation.PF_RECOMENDATION_CRITICAL);
            }
            else if (pageFileFragHealth == VolumeHealth.Warning)
            {
                healthRecomendaton.Add(Recomendation.PF_RECOMENDATION_WARNING);
            }

            if (LowPerfFSHealth == VolumeHealth.Critical)
            {
                healthRecomendaton.Add(Recomendation.LPFS_RECOMENDATION_CRITICAL);
            }
            else if (LowPerfFSHealth == VolumeHealth.Warning)
            {
                healthRecomendaton.Add(Recomendation.LPFS_RECOMENDATION_WARNING);
            }

            // Free-space VeryCritical maps to FS_RECOMENDATION_CRITICAL and Critical maps to
            // FS_RECOMENDATION_VERY_LOW.
            if (freeSpaceHealth == VolumeHealth.VeryCritical)
            {
                healthRecomendaton.Add(Recomendation.FS_RECOMENDATION_CRITICAL);
            }
            else if (freeSpaceHealth == VolumeHealth.Critical)
            {
                healthRecomendaton.Add(Recomendation.FS_RECOMENDATION_VERY_LOW);
            }
            else if (freeSpaceHealth == VolumeHealth.Warning)
            {
                healthRecomendaton.Add(Recomendation.FS_RECOMENDATION_LOW);
            }

            if (healthRecomendaton.Count == 0)
            {
                healthRecomendaton.Add(Recomendation.RECOMENDATION_NO); // No recomendation
            }

            return true;

        }

        /// <summary>
        /// Uses strict comparisons, unlike the inclusive ones in GetVolFragLevel: with the floor
        /// thresholds, 20000 fragments is Warning here but Critical there. The SSD branch reads
        /// FileReadTimeOptimize whatever the analyze flag is.
        /// </summary>
        private VolumeHealth GetFragHealth(PR_FILE_RECORD prData, bool analyze)
        {
            ulong volFraglevel = 0;

            if (_IsSSD)
            {
                volFraglevel = prData.FileReadTimeOptimize;
                if (volFraglevel > 50)
                {
                    return VolumeHealth.VeryCritical;
                }
                if (volFraglevel > 25)
                {
                    return VolumeHealth.Critical;
                }
                if (volFraglevel > 5)
                {
                    return VolumeHealth.Warning;
                }
            }
            else
            {
                if (analyze)
                {
                    volFraglevel = prData.LowPerformingFragments;
                }
                else
                {
                    volFraglevel = prData.LowPerformingFragments1;
                }

                if (volFraglevel > (ulong)llVeryHeavyThreshold)
                {
                    return VolumeHealth.VeryCritical;
                }
                if (volFraglevel > (ulong)llCriticalThreshold)
                {
                    return VolumeHealth.Critical;
                }
                if (volFraglevel > (ulong)llWarningThreshold)
                {
                    return VolumeHealth.Warning;
                }
            }

            return VolumeHealth.Healthy;
        }

        /// <summary>
        /// Below 5 percent is VeryCritical, 5 to 9 is Critical, and 10 to 19 is Warning; for
        /// example, 5 gives Critical.
        /// </summary>
        private VolumeHealth GetFreeSpaceHealth(PR_FILE_RECORD prData, bool analyze)
        {
            ulong FreeSpacePer = 0;

            if (analyze)
            {
                FreeSpacePer = prData.FreeSpacePer;
            }
            else
            {
                FreeSpacePer = prData.FreeSpacePer1;
            }

            if (FreeSpacePer < 5)
            {
                return VolumeHealth.VeryCritical;
            }

            if (FreeSpacePer < 10)
            {
                return VolumeHealth.Critical;
            }

            if (FreeSpacePer < 20)
            {
                return VolumeHealth.Warning;
            }

            return VolumeHealth.Healthy;
        }

        /// <summary>
        /// Uses strict comparisons: exactly 250 fragments is Healthy here, while GetPFFragLevel
        /// reports Warning. A count of 0xffffffff is Healthy.
        /// </summary>
        private VolumeHealth GetPageFileFragHealth(PR_FILE_RECORD prData, bool analyze)
        {
            ulong pageFileFrag = 0;

            if (analyze)
            {
                pageFileFrag = prData.PageFileFragments;
            }
            else
            {
                pageFileFrag = prData.PageFileFragments1;
            }

            if (pageFileFrag == 0xffffffff)
            {
                return VolumeHealth.Healthy;
            }

            if (pageFileFrag > 1500)
            {
                return VolumeHealth.Critical;
            }

            if (pageFileFrag > 250)
            {
                return VolumeHealth.Warning;
            }

            return VolumeHealth.Healthy;
        }

        /// <summary>
        /// Measures low-performing free space against free bytes, estimated as VolumeSize times the
        /// free percentage over 100. For a 100 GB volume at 20 percent free, 2 GB of low-performing
        /// space gives 10 percent and so Critical; above 6 is Critical and 2 to 6 is Warning. A
        /// zero volume size or zero free percentage returns Healthy before any division.
        /// </summary>
        VolumeHealth GetLowPerfFSHealth(PR_FILE_RECORD prData, bool analyze)
        {
            uint FreeSpacePer = 0;
            ulong llLowPerfFsSize = 0;

            ulong PercentFragSpace = 0;

            if (analyze)
            {
                FreeSpacePer = prData.FreeSpacePer;
                llLowPerfFsSize = prData.llLowPerfFsSize;
            }
            else
            {
                FreeSpacePer = prData.FreeSpacePer1;
                llLowPerfFsSize = prData.llLowPerfFsSize1;
            }

            if (prData.VolumeSize == 0 || FreeSpacePer == 0)
            {
                return VolumeHealth.Healthy;
            }

            PercentFragSpace = (uint)((llLowPerfFsSize * 100) / ((prData.VolumeSize * FreeSpacePer) / 100));

            if (PercentFragSpace > 6)
            {
                return VolumeHealth.Critical;
            }

            if (PercentFragSpace > 1)
            {
                return VolumeHealth.Warning;
            }

            return VolumeHealth.Healthy;
        }


        /// <summary>
        /// Clears reasonList and leaves it empty when the GUID has no record. For Warning or
        /// Critical it appends one entry per failing check, in the order page file, volume
        /// fragments or SSD level, free space, low-performing free space; any other level adds only
        /// the healthy entry. param1 carries the value stored by the check just run, except for the
        /// SSD and low-performing free-space entries, which carry _LowPerformingFragments.
        /// </summary>
        public void GetReason(string volGuid, eReliabilityLevel eRelLevel)
        {
            reasonList.Clear();
            PerfRelDataManager perfRelDataManager = PerfRelDataManager.GetInstance();
            VolumeDataManager.GetInstance();

            if (!perfRelDataManager.perfRelvolumeData.ContainsKey(volGuid))
                return;

            bool analyze = AnlDefType(volGuid);

            PR_FILE_RECORD prData = perfRelDataManager.perfRelvolumeData[volGuid];


            if (eRelLevel == eReliabilityLevel.Critical ||
                eRelLevel == eReliabilityLevel.Warning)
            {
                eReliabilityLevel level = eReliabilityLevel.Healthy;

                // Health volume page file fragments reliability level
                if (GetPFFragLevel(prData, analyze) != eReliabilityLevel.Healthy)
                {
                    Reason reasonRecord = new Reason();
                    reasonRecord.ReasonId = ReasonConstant.IDS_RELIAB_PAGEFILEFRAGMENTED_REASON;
                    reasonRecord.param1 = _PageFileFragments;
                    reasonList.Add(reasonRecord);
                }

                // Health volume fragment reliability level
                if (!_IsSSD)
                {
                    // A Warning result and a Critical result map to different reason IDs.
                    if (GetVolFragLevel(prData, analyze) != eReliabilityLevel.Healthy)
                    {
                        if (GetVolFragLevel(prData, analyze) == eReliabilityLevel.Warning)
                        {
                            Reason reasonRecord = new Reason();
                            reasonRecord.ReasonId = ReasonConstant.IDS_RELIAB_VOLUME_FRAGMENTED_WARNING;
                            reasonRecord.param1 = _LowPerformingFragments;
                            reasonList.Add(reasonRecord);
                        }
                        else
                        {
                            Reason reasonRecord = new Reason();
                            reasonRecord.ReasonId = ReasonConstant.IDS_RELIAB_VOLUME_FRAGMENTED_REASON_NEW;
                            reasonRecord.param1 = _LowPerformingFragments;
                            reasonList.Add(reasonRecord);
                        }
                    }
                }

                if (_IsSSD)
                {
                    level = GetSsdReliabilityLevel(prData, analyze);
                    if (level != eReliabilityLevel.Healthy)
                    {
                        if (level == eReliabilityLevel.Warning)
                        {
                            Reason reasonRecord = new Reason();
                            reasonRecord.ReasonId = ReasonConstant.IDS_RELIAB_VOLUME_FRAGMENTED_MODERATELY;
                            reasonRecord.param1 = _LowPerformingFragments;
                            reasonList.Add(reasonRecord);
                        }
                        else
                        {
                            Reason reasonRecord = new Reason();
                            reasonRecord.ReasonId = ReasonConstant.IDS_RELIAB_VOLUME_FRAGMENTED_HEAVILY;
                            reasonRecord.param1 = _LowPerformingFragments;
                            reasonList.Add(reasonRecord);
                        }
                    }
                }

                // Adds the free-space reason whenever that check is not Healthy, carrying the
                // percentage it just stored in _FreeSpacePer.
                if (GetFreeSpacePercentRelLevel(prData, analyze) != eReliabilityLevel.Healthy)
                {
                    Reason reasonRecord = new Reason();
                    reasonRecord.ReasonId = ReasonConstant.IDS_RELIAB_FREESPACE_REASON;
                    reasonRecord.param1 = _FreeSpacePer;
                    reasonList.Add(reasonRecord);
                }

                // 2. Health volume free space
                level = GetLowPerfFreeSpacePercentRelLevel(prData, analyze);
                if (level != eReliabilityLevel.Healthy)
                {
                    if (level == eReliabilityLevel.Warning)
                    {
                        Reason reasonRecord = new Reason();
                        reasonRecord.ReasonId = ReasonConstant.IDS_RELIAB_LPFS_WARNING;
                        reasonRecord.param1 = _LowPerformingFragments;
                        reasonList.Add(reasonRecord);
                    }
                    else
                    {
                        Reason reasonRecord = new Reason();
                        reasonRecord.ReasonId = ReasonConstant.IDS_RELIAB_LPFS_CRITICAL;
                        reasonRecord.param1 = _LowPerformingFragments;
                        reasonList.Add(reasonRecord);
                    }

                    return;
                }
            }
            else
            {
                // Healthy and NA both produce the single no-issues entry.
                Reason reasonRecord = new Reason();
                reasonRecord.ReasonId = ReasonConstant.IDS_RELIAB_HEALTHY_NOISSUES;
                reasonRecord.param1 = 0;
                reasonList.Add(reasonRecord);
            }
        }

    }
}
