/*
 * Checks how the volume, performance-report, dashboard, job-log and history managers read the
 * state documents written into the shared service fixture. Each test builds its XML from small
 * helpers whose dates are counted back from today, so day-range filters can be tested without
 * fixed dates. It then makes a request through Wait.ForEvent and reads the manager's fields once
 * the update event has been raised. Volume lists are passed as comma-terminated strings such as
 * "V1,V2,", and the assertions show that only the listed volumes come back.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace IxtaNex.Tests
{
    [Collection("service")]
    public class MeasuredDataTests
    {
        private readonly ServiceFixture _service;

        public MeasuredDataTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Formats a date a whole number of days before today. Because DateTime.Today is used, the
        /// time of day is always midnight.
        /// </summary>
        private static string DaysAgo(int days, string format)
        {
            return DateTime.Today.AddDays(-days).ToString(format);
        }

        /// <summary>
        /// One day of IntelliWrite statistics for a volume. Frags eliminated is always 5, so the
        /// sum over any set of days is 5 times the number of days in it.
        /// </summary>
        private static string RwDay(string volume, int daysAgo, int prevented, int pct)
        {
            return string.Format("<Day Volume='{0}' Date='{1}'><RWCumulativeFragsPrevented>{2}</RWCumulativeFragsPrevented>" +
                "<PRCumulativeFragsEliminated>5</PRCumulativeFragsEliminated><PctReadTimeImprovement>{3}</PctReadTimeImprovement></Day>",
                volume, DaysAgo(daysAgo, "yyyy-MM-dd"), prevented, pct);
        }

        [Fact]
        public void IntelliWriteSummariesCoverTheDaysAndVolumesAsked()
        {
            VolumeDataManager volumes = VolumeDataManager.GetInstance();
            // V1 has days 0 and 10 days ago and V2 has a day 2 days ago, so a 7-day window keeps
            // V1's first day and V2's day and drops V1's older one.
            _service.WriteState("intelliwrite", "<IntelliWrite>" + RwDay("V1", 0, 10, 20) + RwDay("V1", 10, 100, 40) + RwDay("V2", 2, 7, 30) + "</IntelliWrite>");

            Wait.ForEvent(h => VolumeDataManager.OnUpdatedRwSummaryData += h, h => VolumeDataManager.OnUpdatedRwSummaryData -= h,
                () => volumes.RequestRwSummaryData(0));
            // With 0 days every day counts: 10 + 100 + 7 = 117 prevented, 3 × 5 = 15 eliminated,
            // and the mean read-time gain is (20 + 40 + 30) / 3 = 30.
            Assert.Equal(117UL, volumes.RWSummaryData.RWCumulativeFragsPrevented);
            Assert.Equal(15UL, volumes.RWSummaryData.PRCumulativeFragsEliminated);
            Assert.Equal(30u, volumes.RWSummaryData.PctReadTimeImprovement);

            Wait.ForEvent(h => VolumeDataManager.OnUpdatedRwSummaryData += h, h => VolumeDataManager.OnUpdatedRwSummaryData -= h,
                () => volumes.RequestRwSummaryData(7));
            // Within 7 days only 10 + 7 = 17 prevented remain, and the read-time gain averages (20
            // + 30) / 2 = 25.
            Assert.Equal(17UL, volumes.RWSummaryData.RWCumulativeFragsPrevented);
            Assert.Equal(25u, volumes.RWSummaryData.PctReadTimeImprovement);

            Wait.ForEvent(h => VolumeDataManager.OnUpdatedRwVolumeSummaryData += h, h => VolumeDataManager.OnUpdatedRwVolumeSummaryData -= h,
                () => volumes.RequestVolumesRwSummaryData("V1,V2,", 0));
            // Per volume with 0 days: V1 gets 10 + 100 = 110 and V2 gets its single 7.
            Assert.Equal(110UL, volumes.volumeRWData["V1"].RWCumulativeFragsPrevented);
            Assert.Equal(7UL, volumes.volumeRWData["V2"].RWCumulativeFragsPrevented);
        }

        [Fact]
        public void RecentlyFraggedFilesGoToTheirVolumes()
        {
            VolumeDataManager volumes = VolumeDataManager.GetInstance();
            _service.WriteState("volumes", EngineTests.Volumes);
            // Both volumes are removed before being added, so the requests start from a known list
            // in either case.
            volumes.RemoveRequestMostRecFragFilesVolume("V2");
            volumes.RemoveRequestMostRecFragFilesVolume("V1");
            volumes.AddRequestMostRecFragFilesVolume("V2");
            volumes.AddRequestMostRecFragFilesVolume("V1");

            Wait.ForEvent(h => VolumeDataManager.OnUpdatedMostRecFragFile += h, h => VolumeDataManager.OnUpdatedMostRecFragFile -= h,
                volumes.RequestMostRecFragFiles);

            // Each volume's list holds exactly one file. Single throws if there are none or
            // several, so that case fails the test too.
            MostRecentlyFraggedFile file = volumes.mostRecFileData["V1"].m_FraggedFileList.Single();
            Assert.Equal("C:\\new.db", file.FileName);
            Assert.Equal(7UL, file.FragmentsEliminated);
            Assert.Equal("D:\\a.log", volumes.mostRecFileData["V2"].m_FraggedFileList.Single().FileName);

            // A volume taken off the list while its files are on their way: the reply still comes
            Wait.ForEvent(h => VolumeDataManager.OnUpdatedMostRecFragFile += h, h => VolumeDataManager.OnUpdatedMostRecFragFile -= h, () =>
            {
                // The volume is removed right after the request has been sent. The event must
                // still arrive, and V2's entry must stay intact.
                volumes.RequestMostRecFragFiles();
                volumes.RemoveRequestMostRecFragFilesVolume("V1");
            });
            Assert.Single(volumes.mostRecFileData["V2"].m_FraggedFileList);
        }

        [Fact]
        public void PerfReportsGiveTheListedVolumesAndTheFragHandlingTimes()
        {
            PerfReportDataManager reports = PerfReportDataManager.GetInstance();
            _service.WriteState("perfreport", "<PerfReport><Active>" +
                "<Volume><VolumeID>V1</VolumeID><IOsSaved>900</IOsSaved><PctReadTimeImprovement>12</PctReadTimeImprovement></Volume>" +
                "<Volume><VolumeID>V2</VolumeID><IOsSaved>50</IOsSaved></Volume></Active><Expired>" +
                "<Header><PctLowPerfFileAfterInstall>3</PctLowPerfFileAfterInstall><PctLowPerfFileAfterExpire>14</PctLowPerfFileAfterExpire></Header>" +
                "<Volume><VolumeID>V1</VolumeID><FileWithPerfLoss>70</FileWithPerfLoss><PctLowPerfFS>9</PctLowPerfFS></Volume>" +
                "<Volume><VolumeID>V2</VolumeID><FileWithPerfLoss>4</FileWithPerfLoss></Volume></Expired></PerfReport>");
            _service.WriteState("handlefrag", "<HandleFragStats><HandleFrag><FragHandleTimeJIT>11</FragHandleTimeJIT>" +
                "<FragsHandled>22</FragsHandled><FragHandleTimeLegacy>33</FragHandleTimeLegacy><FragsEliminatedLegacy>44</FragsEliminatedLegacy></HandleFrag></HandleFragStats>");

            Wait.ForEvent(h => PerfReportDataManager.OnUpdatedPerfReportActiveDataManager += h, h => PerfReportDataManager.OnUpdatedPerfReportActiveDataManager -= h,
                () => reports.RequestActivePerfReportData("V1,"));
            // Only V1 was listed, so V2's active record must not appear even though the document
            // contains it.
            Assert.Equal(new[] { "V1" }, reports.perActiveReportVolumeDataList.Keys);
            Assert.Equal(900UL, reports.perActiveReportVolumeDataList["V1"].IOsSaved);
            Assert.Equal(12u, reports.perActiveReportVolumeDataList["V1"].PctReadTimeImprovement);

            Wait.ForEvent(h => PerfReportDataManager.OnUpdatedPerfReportExpiredDataManager += h, h => PerfReportDataManager.OnUpdatedPerfReportExpiredDataManager -= h,
                () => reports.RequestExpiredPerfReportData("V1,V2,"));
            // The two header percentages come from the Expired header and belong to the report as
            // a whole, not to a volume.
            Assert.Equal(3u, reports.PctLowPerfFileAfterInstall);
            Assert.Equal(14u, reports.PctLowPerfFileAfterExpire);
            Assert.Equal(70UL, reports.perExiredReportVolumeDataList["V1"].FileWithPerfLoss);
            Assert.Equal(4UL, reports.perExiredReportVolumeDataList["V2"].FileWithPerfLoss);

            Wait.ForEvent(h => PerfReportDataManager.OnUpdatedFragAverageTime += h, h => PerfReportDataManager.OnUpdatedFragAverageTime -= h,
                reports.RequestHandleFragAverageTime);
            Assert.Equal(11UL, reports.fragAverageTime.FragHandleTimeJIT);
            Assert.Equal(44UL, reports.fragAverageTime.FragsEliminatedLegacy);
        }

        [Fact]
        public void DashboardGivesItsFiguresAndTheHoursAsked()
        {
            StringBuilder dashboard = new StringBuilder("<DashboardData><totalIOEliminatedPercent>37</totalIOEliminatedPercent>" +
                "<totalIOEliminated>123456</totalIOEliminated><ioResponseTime>1.5</ioResponseTime>");
            // Hour n carries n × 10 eliminated I/Os, so any hour range can be checked from its
            // hour numbers alone.
            for (int hour = 0; hour < 24; hour++)
            {
                dashboard.AppendFormat("<Hour Num='{0}'><totalIOEliminated>{1}</totalIOEliminated></Hour>", hour, hour * 10);
            }
            _service.WriteState("dashboard", dashboard.Append("</DashboardData>").ToString());

            DashboardDataMgr data = DashboardDataMgr.GetInstance();
            // Asks for today with an hour range of 8 to 11.
            Wait.ForEvent(h => DashboardDataMgr.OnUpdatedDashboardData += h, h => DashboardDataMgr.OnUpdatedDashboardData -= h,
                () => data.RequestDashboardData((int)DashboardDayType.CurDay, 0, 0, (int)DashboardHourType.Range, 8, 11, 0));

            Assert.Equal(37, data.totalIOEliminatedPercent);
            Assert.Equal(123456UL, data.ioEliminatedTotal);
            Assert.Equal(1.5, data.ioResponseTime);
            // The range includes both ends: hours 8, 9, 10 and 11 give 80, 90, 100 and 110.
            Assert.Equal(new[] { 80UL, 90UL, 100UL, 110UL }, data.HourlyDataList.Select(h => h.IOEliminatedTotal));
            Assert.True(data.DashboardDataAvailable);
        }

        private static string JobLogEntry(string volume, int daysAgo, int eliminated)
        {
            DateTime date = DateTime.Today.AddDays(-daysAgo);
            // JobType is always 1, and the date is split into the separate year, month and day
            // fields the job log uses.
            return string.Format("<JobLogEntry><VolumeID>{0}</VolumeID><JobType>1</JobType><FragmentsEliminated>{1}</FragmentsEliminated>" +
                "<wYear>{2}</wYear><wMonth>{3}</wMonth><wDay>{4}</wDay></JobLogEntry>", volume, eliminated, date.Year, date.Month, date.Day);
        }

        [Fact]
        public void JobLogGivesTheListedVolumesWithinTheDays()
        {
            _service.WriteState("joblog", "<JobLog>" + JobLogEntry("V1", 0, 1) + JobLogEntry("V1", 6, 2) + JobLogEntry("V1", 7, 3) +
                JobLogEntry("V2", 0, 4) + "</JobLog>");

            JobLogManager log = JobLogManager.GetInstance();
            Wait.ForEvent(h => JobLogManager.OnUpdatedJobLogData += h, h => JobLogManager.OnUpdatedJobLogData -= h,
                () => log.RequestJobLogData("V1,", 7));

            // With a 7-day window the entries from 0 and 6 days ago remain. The one from 7 days
            // ago falls outside, and V2 is excluded because only V1 is listed.
            Assert.Equal(new[] { 1UL, 2UL }, log.logList.Select(e => e.FragmentsEliminated));
            Assert.Equal(JOBTYPE.Automatic, log.logList[0].JobType);
            // The entry's date is rebuilt from its year, month and day fields as a midnight
            // DateTime.
            Assert.Equal(DateTime.Today.AddDays(-6), log.logList[1].Date);

            // A volume without jobs: the list empties, and its listeners hear of it
            Wait.ForEvent(h => JobLogManager.OnUpdatedJobLogData += h, h => JobLogManager.OnUpdatedJobLogData -= h,
                () => log.RequestJobLogData("V3,", 7));
            Assert.Empty(log.logList);
        }

        private static string GraphData(string volume, int daysAgo, int eliminated)
        {
            DateTime date = DateTime.Today.AddDays(-daysAgo);
            // One cumulative point for a volume on a day counted back from today.
            return string.Format("<GraphData><VolumeID>{0}</VolumeID><Year>{1}</Year><Month>{2}</Month><Day>{3}</Day>" +
                "<CumFragmentsEliminated>{4}</CumFragmentsEliminated></GraphData>", volume, date.Year, date.Month, date.Day, eliminated);
        }

        [Fact]
        public void GraphDataGivesTheVolumesPointsOfTheRange()
        {
            _service.WriteState("history", "<History>" + GraphData("V1", 0, 5) + GraphData("V1", 10, 6) + GraphData("V1", 40, 7) +
                GraphData("V2", 0, 8) + "</History>");

            HistoryDataManager history = HistoryDataManager.GetInstance();
            Wait.ForEvent(h => HistoryDataManager.OnUpdatedHistoryData += h, h => HistoryDataManager.OnUpdatedHistoryData -= h,
                () => history.RequestGraphData("V1", VIEW_BY.Day, GRAPH_RANGE.Last_30_Days));

            Assert.True(history.populated);
            Assert.Equal("V1", history.VolumeId);
            Assert.Equal(30u, history.graphPoints);
            // The points from 0 and 10 days ago fall inside the 30-day range. The point from 40
            // days ago and V2's point are left out.
            Assert.Equal(new long[] { 5, 6 }, history.historyDataList.Cast<HistoryData>().Select(d => d.CumFragmentsEliminated));
        }

        [Fact]
        public void GraphBeginsTheRangesDaysBeforeItsEnd()
        {
            // Each row holds a view, a range and the expected span in days from start to end. Day
            // ranges span n − 1 days (7 → 6), week ranges (n − 1) × 7 days (4 → 21, 52 → 357), and
            // month ranges (n − 1) × 30 days (6 → 150, 36 → 1050).
            object[,] ranges =
            {
                { VIEW_BY.Day, GRAPH_RANGE.Last_7_Days, 6 }, { VIEW_BY.Day, GRAPH_RANGE.Last_30_Days, 29 },
                { VIEW_BY.Day, GRAPH_RANGE.Last_60_Days, 59 }, { VIEW_BY.Day, GRAPH_RANGE.Last_120_Days, 119 },
                { VIEW_BY.Day, GRAPH_RANGE.Last_365_Days, 364 },
                { VIEW_BY.Week, GRAPH_RANGE.Last_4_Weeks, 21 }, { VIEW_BY.Week, GRAPH_RANGE.Last_8_Weeks, 49 },
                { VIEW_BY.Week, GRAPH_RANGE.Last_16_Weeks, 105 }, { VIEW_BY.Week, GRAPH_RANGE.Last_26_Weeks, 175 },
                { VIEW_BY.Week, GRAPH_RANGE.Last_52_Weeks, 357 },
                { VIEW_BY.Month, GRAPH_RANGE.Last_6_Months, 150 }, { VIEW_BY.Month, GRAPH_RANGE.Last_12_Months, 330 },
                { VIEW_BY.Month, GRAPH_RANGE.Last_24_Months, 690 }, { VIEW_BY.Month, GRAPH_RANGE.Last_36_Months, 1050 },
            };

            HistoryDataManager history = HistoryDataManager.GetInstance();
            for (int i = 0; i < ranges.GetLength(0); i++)
            {
                Wait.ForEvent(h => HistoryDataManager.OnUpdatedHistoryData += h, h => HistoryDataManager.OnUpdatedHistoryData -= h,
                    () => history.RequestGraphData("V1", (VIEW_BY)ranges[i, 0], (GRAPH_RANGE)ranges[i, 1]));

                // Only the span is compared, so the test does not depend on which day is today.
                Assert.Equal(TimeSpan.FromDays((int)ranges[i, 2]), history.endDate - history.startDate);
            }
        }
    }
}
