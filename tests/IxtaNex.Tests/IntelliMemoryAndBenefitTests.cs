/*
 * Checks the IntelliMemory figures and the benefit analyzer against state written into the shared
 * service fixture. Each test writes an XML document with _service.WriteState, then calls a request
 * or command through Wait.ForEvent, which hooks a handler onto the manager's static update event
 * and returns once that event is raised. Only then are the manager's properties read. Both
 * managers come from GetInstance, and the analyzer tests begin with a reset or a fresh state
 * document so that their assertions do not depend on test order.
 */
using System;
using System.Linq;
using IxtaNex.DataInterface;
using Xunit;

namespace IxtaNex.Tests
{
    /// <summary>
    /// xUnit runs the classes of the "service" collection one after another and hands each the same
    /// ServiceFixture, so writes to its state cannot overlap between tests.
    /// </summary>
    [Collection("service")]
    public class IntelliMemoryAndBenefitTests
    {
        /// <summary>
        /// Every history loaded by LoadHistory carries these I/O time totals, so all figures
        /// derived from them share the same inputs: today 2000 read and 1000 write time units, and
        /// 7000 of each over the past seven days.
        /// </summary>
        private const string IoTimes = "<TlIoData TotalTimeOfReadIOToday='2000' TotalTimeOfWriteIOToday='1000'" +
            " TotalTimeOfReadIOPast7Days='7000' TotalTimeOfWriteIOPast7Days='7000'/>";

        private readonly ServiceFixture _service;
        private readonly IntelliMemoryMgr _intelliMemory = IntelliMemoryMgr.GetInstance();
        private readonly BenefitAnalyzerManager _analyzer = BenefitAnalyzerManager.GetInstance();

        public IntelliMemoryAndBenefitTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Builds one Hour element of a day's weekly statistics. Cache writes are fixed at zero, so
        /// only the read side of the cache figures varies between tests.
        /// </summary>
        private static string Hour(int hour, int reads, int writes, int readSize, int writeSize, int cacheReads, int cacheReadSize)
        {
            return string.Format("<Hour Hour='{0}' ReadCount='{1}' WriteCount='{2}' ReadSize='{3}' WriteSize='{4}' CacheReadCount='{5}'" +
                " CacheReadSize='{6}' CacheWriteCount='0' CacheWriteSize='0'/>", hour, reads, writes, readSize, writeSize, cacheReads, cacheReadSize);
        }

        /// <summary>
        /// Writes the history and waits for the data update event. The caller must therefore wait
        /// for the update before reading any IntelliMemory figure, or it would read the previous
        /// history.
        /// </summary>
        private void LoadHistory(string weeklyStats)
        {
            _service.WriteState("intellimemory", "<IntelliMemory>" + IoTimes + "<WeeklyStats>" + weeklyStats + "</WeeklyStats></IntelliMemory>");
            // The handler is attached before RequestIntelliMemoryData runs, so an update raised
            // straight away is not missed.
            Wait.ForEvent(h => IntelliMemoryMgr.OnUpdatedIntelliMemoryData += h, h => IntelliMemoryMgr.OnUpdatedIntelliMemoryData -= h,
                _intelliMemory.RequestIntelliMemoryData);
        }

        [Fact]
        public void IntelliMemoryIsAvailableUntilTheServiceSaysItIsNot()
        {
            // Availability is asked for in both directions, so the test fails if IsAvailable is
            // only ever set and never cleared.
            _service.WriteState("intellimemory", "<IntelliMemory Available='1'/>");
            Wait.ForEvent(h => IntelliMemoryMgr.OnUpdatedIntelliMemoryEnabledState += h, h => IntelliMemoryMgr.OnUpdatedIntelliMemoryEnabledState -= h,
                _intelliMemory.RequestIntelliMemoryEnabledState);
            Assert.True(_intelliMemory.IsAvailable);

            _service.WriteState("intellimemory", "<IntelliMemory Available='0'/>");
            Wait.ForEvent(h => IntelliMemoryMgr.OnUpdatedIntelliMemoryEnabledState += h, h => IntelliMemoryMgr.OnUpdatedIntelliMemoryEnabledState -= h,
                _intelliMemory.RequestIntelliMemoryEnabledState);
            Assert.False(_intelliMemory.IsAvailable);
        }

        [Fact]
        public void IntelliMemoryFiguresAreComputedFromTheHistory()
        {
            // Three days, each with one busy hour. Day 0 is today, so it alone feeds the
            // current-day figures, and all three feed the seven-day figures.
            LoadHistory("<Day Num='0'>" + Hour(10, 100, 50, 1000, 500, 40, 400) + "</Day>" +
                        "<Day Num='1'>" + Hour(0, 200, 100, 3000, 1000, 80, 1000) + "</Day>" +
                        "<Day Num='2'>" + Hour(5, 100, 0, 1000, 0, 50, 500) + "</Day>");

            Assert.True(_intelliMemory.IntelliMemoryDataAvailable);
            Assert.Equal(0u, _intelliMemory.IntelliMemoryDataStatus);
            // Today's single hour had 100 reads, 40 of them from cache, which gives 40 from cache
            // and 100 − 40 = 60 from the drive.
            Assert.Equal(40, _intelliMemory.IOReadFromCache);
            Assert.Equal(60, _intelliMemory.IOReadFromDrive);
            // The expected 20 equals today's read time of 2000 divided by today's 100 reads.
            Assert.Equal(20, _intelliMemory.AveIOTimes);
            Assert.Equal(50000, _intelliMemory.AveIOPerSec);
            Assert.Equal(35, _intelliMemory.AveIOTimeImp);
            Assert.Equal(36, _intelliMemory.AveIOThrouputImp);
            Assert.Equal(26, _intelliMemory.AveWLCapImp);
            Assert.Equal(500000, _intelliMemory.AveWLCap);

            Assert.Equal(130, _intelliMemory.IOReadFromCache7Day);
            Assert.Equal(170, _intelliMemory.IOReadFromDrive7Day);
            Assert.Equal(35, _intelliMemory.AveIOTimes7Day);
            Assert.Equal(45, _intelliMemory.AveIOTimeImp7Day);
            Assert.Equal(42, _intelliMemory.AveIOThrouputImp7Day);
            Assert.Equal(30, _intelliMemory.AveWLCapImp7Day);
            // One read-activity entry for each hour of a week, even though only three hours carry
            // data.
            Assert.Equal(7 * 24, _intelliMemory.ReadActivityList.Count);
            // One workload-capacity entry per day of the week. Days 3 to 6 have no history and
            // read as 0.
            Assert.Equal(new ulong[] { 33, 100, 0, 0, 0, 0, 0 }, _intelliMemory.WorkloadCapacityList.Select(c => c.inceasedCap));

            Assert.Equal(9u, _intelliMemory.getFragElimImpForCurrentDay(1, 0, 0));
            Assert.Equal(3u, _intelliMemory.getFragElimImpForPast7Day(1, 0, 0));
            Assert.Equal(50u, _intelliMemory.getFragsPrevOrElimPercent(30, 10, 10, 50));
            Assert.Equal(30u, _intelliMemory.getImprovedDriveLifespan(9, false));
            Assert.Equal(33u, _intelliMemory.getImprovedDriveLifespan(3, true));
        }

        [Fact]
        public void IntelliMemoryFiguresKeepToTheirBounds()
        {
            // A single active day is enough to reach both ends of each clamp.
            LoadHistory("<Day Num='0'>" + Hour(10, 100, 50, 1000, 500, 40, 400) + "</Day>");
            Assert.Equal(17u, _intelliMemory.getFragElimImpForCurrentDay(5, 0, 0));     // at most 17
            Assert.Equal(1u, _intelliMemory.getFragElimImpForCurrentDay(0, 0, 0));      // at least 1
            Assert.Equal(47u, _intelliMemory.getImprovedDriveLifespan(60, false));      // at most 47
            Assert.Equal(0u, _intelliMemory.getFragsPrevOrElimPercent(0, 0, 0, 0));

            // No I/O to the disk at all: nothing to improve
            LoadHistory("");
            // With no Day elements at all, the same inputs that gave 17 above now give 0, because
            // nothing was read or written.
            Assert.Equal(0u, _intelliMemory.getFragElimImpForCurrentDay(5, 0, 0));
            Assert.Equal(0u, _intelliMemory.getImprovedDriveLifespan(0, true));
        }

        [Fact]
        public void IntelliMemoryHistoryThatDoesNotLoadIsLeftEmpty()
        {
            // Loads a non-empty history first, so the zero checked afterwards has to come from the
            // new document and cannot be a leftover default.
            LoadHistory("<Day Num='0'>" + Hour(10, 100, 50, 1000, 500, 40, 400) + "</Day>");
            Assert.Equal(40, _intelliMemory.IOReadFromCache);

            // A history without its weekly statistics reads as a week without I/O
            _service.WriteState("intellimemory", "<IntelliMemory>" + IoTimes + "</IntelliMemory>");
            Wait.ForEvent(h => IntelliMemoryMgr.OnUpdatedIntelliMemoryData += h, h => IntelliMemoryMgr.OnUpdatedIntelliMemoryData -= h,
                _intelliMemory.RequestIntelliMemoryData);
            Assert.Equal(0, _intelliMemory.IOReadFromCache);
            Assert.Equal(7 * 24, _intelliMemory.ReadActivityList.Count);

            // WriteText stores the raw text, so the document is left unclosed and cannot be
            // parsed. Unlike a missing WeeklyStats, which still yields 168 zero hours, the
            // unreadable text leaves the activity list empty.
            _service.WriteText("intellimemory", "<IntelliMemory><WeeklyStats>");
            _intelliMemory.RequestIntelliMemoryData();
            // Waits by polling rather than on the update event, until both the cache count and the
            // hour list read as empty.
            Assert.True(Wait.Until(() => _intelliMemory.IOReadFromCache == 0 && _intelliMemory.ReadActivityList.Count == 0));
        }

        /// <summary>
        /// Runs one analyzer command and returns after the analyzer's data update event, so
        /// CurrentState and the other properties reflect that command.
        /// </summary>
        private void AnalyzerCommand(Action command)
        {
            Wait.ForEvent(h => BenefitAnalyzerManager.OnUpdatedBenefitAnalyzerData += h, h => BenefitAnalyzerManager.OnUpdatedBenefitAnalyzerData -= h,
                command);
        }

        private void WriteBenefitResults()
        {
            // Gives each ImprovementMetric the value 10 plus its index in the enum, so an expected
            // value points back to its metric: 10 is index 0 and 17 is index 7.
            string metrics = string.Concat(Enum.GetNames(typeof(ImprovementMetric)).Select((name, i) =>
                string.Format("<Metric Type='{0}' Value='{1}'/>", name, 10 + i)));
            _service.WriteState("benefitresults", "<Results><OverallPerformance>" + metrics + "</OverallPerformance>" +
                "<BeforeAndAfterDetails><Item Type='IOPS' BeforeValue='1200' AfterValue='1900'/>" +
                "<Item Type='CPU' BeforeValue='9' AfterValue='7'/></BeforeAndAfterDetails></Results>");
        }

        [Fact]
        public void BenefitAnalysisRunsItsPhasesToItsResults()
        {
            WriteBenefitResults();

            // Resets first, so the start below begins from NotStarted whatever earlier tests left.
            AnalyzerCommand(_analyzer.ResetBenefitAnalysis);
            Assert.Equal(BenefitAnalyzerState.NotStarted, _analyzer.CurrentState);

            // The arguments show up later as IsIntelliMemoryEnabled false,
            // IsAutoFragMitigationEnabled true and AutoFragMitigationLevel 3.
            AnalyzerCommand(() => _analyzer.StartBenefitAnalysis(false, true, 3));
            Assert.Equal(BenefitAnalyzerState.InProgress, _analyzer.CurrentState);
            AnalyzerCommand(_analyzer.RequestState);
            Assert.Equal(BenefitAnalyzerState.InProgress, _analyzer.CurrentState);
            // Three days are 3 × 1440 = 4320 minutes. The lower bound of 4319 allows a minute to
            // pass between the start and the state request.
            Assert.InRange(_analyzer.MinutesRemaining, 3 * 1440 - 1, 3 * 1440);

            // Each skip ends the current phase early and removes one day, leaving 2 × 1440 = 2880
            // minutes, give or take one.
            AnalyzerCommand(_analyzer.SkipBenefitAnalysis);
            Assert.InRange(_analyzer.MinutesRemaining, 2 * 1440 - 1, 2 * 1440);
            AnalyzerCommand(_analyzer.SkipBenefitAnalysis);
            AnalyzerCommand(_analyzer.SkipBenefitAnalysis);

            // After the third skip the analysis is complete and its figures come from the results
            // written at the start.
            Assert.Equal(BenefitAnalyzerState.Complete, _analyzer.CurrentState);
            Assert.Equal(10.0, _analyzer.CachingImprovement);
            Assert.Equal(17.0, _analyzer.FragsPreventedPercentage);
            Assert.Equal(1900UL, _analyzer.BeforeAndAfterDict[BeforeAndAfterItemType.IOPS].After);
            Assert.Equal(9UL, _analyzer.BeforeAndAfterDict[BeforeAndAfterItemType.CPU].Before);
            Assert.False(_analyzer.IsIntelliMemoryEnabled);
            Assert.True(_analyzer.IsAutoFragMitigationEnabled);
            Assert.Equal(3, _analyzer.AutoFragMitigationLevel);
            // The analysis phase must have begun within the last minute, and the three phase start
            // times must never run backwards.
            Assert.True(_analyzer.AnalysisPhaseStartTime > DateTime.Now.AddMinutes(-1));
            Assert.True(_analyzer.AnalysisPhaseStartTime <= _analyzer.ImprovementPhaseStartTime);
            Assert.True(_analyzer.ImprovementPhaseStartTime <= _analyzer.PostAnalysisPhaseStartTime);
        }

        [Fact]
        public void BenefitAnalysisPhasesMoveOnWhenTheirTimeIsUp()
        {
            WriteBenefitResults();
            // Writes an in-progress analysis whose analysis phase began the given number of days
            // ago. The time is stored as a Windows file time, in the form that DateTime.ToFileTime
            // produces.
            Action<double> startedDaysAgo = days => _service.WriteState("benefitanalyzer", string.Format(
                "<BenefitAnalyzer CurrentState='InProgress'><Settings IntelliMemory='1' DefragEnabled='1' DefragMode='2'/>" +
                "<Phase Type='AnalysisPhase' Time='{0}'/></BenefitAnalyzer>", DateTime.Now.AddDays(-days).ToFileTime()));

            // 1.5 of the three days have passed, leaving 1.5 × 1440 = 2160 minutes. The 2159
            // allows for the time spent before the request.
            startedDaysAgo(1.5);
            AnalyzerCommand(_analyzer.RequestState);
            Assert.Equal(BenefitAnalyzerState.InProgress, _analyzer.CurrentState);
            Assert.InRange(_analyzer.MinutesRemaining, 2159, 2160);

            // Each phase began when the one before it was due to end
            startedDaysAgo(4);
            // Four days are past the three-day total, so a plain state request must report the
            // analysis as complete.
            AnalyzerCommand(_analyzer.RequestState);
            Assert.Equal(BenefitAnalyzerState.Complete, _analyzer.CurrentState);
            Assert.Equal(_analyzer.AnalysisPhaseStartTime.AddDays(1), _analyzer.ImprovementPhaseStartTime);
            Assert.Equal(_analyzer.AnalysisPhaseStartTime.AddDays(2), _analyzer.PostAnalysisPhaseStartTime);
        }

        [Fact]
        public void CanceledBenefitAnalysisGivesItsErrorAndResetsToNotStarted()
        {
            AnalyzerCommand(_analyzer.ResetBenefitAnalysis);
            AnalyzerCommand(() => _analyzer.StartBenefitAnalysis(true, true, 2));
            // Cancels while the analysis is in progress, right after the start.
            AnalyzerCommand(_analyzer.CancelBenefitAnalysis);

            Assert.Equal(BenefitAnalyzerState.Canceled, _analyzer.CurrentState);
            // A canceled analysis reports the cancelled status code as its Error.
            Assert.Equal((int)ConstantAPP_STATUS._STATUS_CANCELLED, _analyzer.Error);

            // Resetting has to clear both the state and the error code.
            AnalyzerCommand(_analyzer.ResetBenefitAnalysis);
            Assert.Equal(BenefitAnalyzerState.NotStarted, _analyzer.CurrentState);
            Assert.Equal(0, _analyzer.Error);
        }
    }
}
