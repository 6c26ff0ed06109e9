// Stand-in for the product's DKService: what the real service measures, taken from the documents of
// the --state folder and filtered by the request (the volumes listed, the days, the hours):
//   intelliwrite.xml  <IntelliWrite><Day Volume="C:" Date="2026-12-01">RWSummary counters</Day></IntelliWrite>
//   perfrel.xml       <PerfRel><PerfRelData><VolumeName>C:</VolumeName>...</PerfRelData></PerfRel>
//   perfreport.xml    <PerfReport><Active><Volume/></Active><Expired><Header/><Volume/></Expired></PerfReport>
//   handlefrag.xml    <HandleFragStats><HandleFrag/></HandleFragStats>
//   dashboard.xml     <DashboardData>figures<Hour Num="0">figures</Hour>...</DashboardData>
//   joblog.xml        <JobLog><JobLogEntry>VolumeID, JobType, ..., wYear, wMonth, wDay</JobLogEntry></JobLog>
//   history.xml       <History><GraphData>VolumeID, Year, Month, Day, ...</GraphData></History>
// and the recently fragmented files of volumes.xml.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Diskeeper.Core;
using Dkcom;

namespace DKService
{
    public static class MeasuredCommands
    {
        private static readonly string[] _rwCounters =
        {
            "RWCumulativeFragsPrevented", "PRCumulativeFragsEliminated", "PRCumulativeFragsEliminatedByJIT", "PRCumulativeFragsUnhandledByJIT"
        };

        public static void Register(Dictionary<uint, CommandHandler> commands)
        {
            commands[(uint)RpcRequest.RequestRWSystemSummary] = RequestRWSystemSummary;
            commands[(uint)RpcRequest.RequestRWVolumeSummary] = RequestRWVolumeSummary;
            commands[(uint)RpcRequest.RequestRecentlyFraggedFileList] = RequestRecentlyFraggedFiles;
            commands[9530] = RequestPerfRelData;
            commands[(uint)RpcRequest.UpdateVolumeState] = UpdateVolumeState;
            commands[(uint)DKUICOMMAND.CMD_GET_ACTIVE_PERFREPORT] = RequestActivePerfReport;
            commands[(uint)DKUICOMMAND.CMD_GET_EXPIRED_PERFREPORT] = RequestExpiredPerfReport;
            commands[(uint)RpcRequest.RequestHandleFragAverageTime] = RequestHandleFrag;
            commands[(uint)RpcRequest.RequestDashboardData] = RequestDashboardData;
            commands[(uint)RpcRequest.RequestJobLogData] = RequestJobLogData;
            commands[(uint)RpcRequest.RequestGraphData] = RequestGraphData;
        }

        // "v1,v2," -> v1, v2
        private static List<string> VolumeList(Request request)
        {
            return request.Arg("Volumes").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private static bool Listed(Request request, XElement element, string name)
        {
            return VolumeList(request).Contains((string)element.Element(name));
        }

        private static DateTime DateOf(XElement element, string year, string month, string day)
        {
            return new DateTime((int)element.Element(year), (int)element.Element(month), (int)element.Element(day));
        }

        #region IntelliWrite summaries

        /// <summary>
        /// The counters summed over the days of those volumes; the read time improvement averaged.
        /// </summary>
        private static XElement Summary(IEnumerable<XElement> days)
        {
            XElement summary = new XElement("RWSummary");
            foreach (string counter in _rwCounters)
            {
                summary.Add(new XElement(counter, days.Sum(d => (long?)d.Element(counter) ?? 0)));
            }
            summary.Add(new XElement("PctReadTimeImprovement", days.Any() ? (long)days.Average(d => (long?)d.Element("PctReadTimeImprovement") ?? 0) : 0));
            return summary;
        }

        // The days of the last DAYS days, all of them when DAYS is 0
        private static IEnumerable<XElement> RwDays(Request request, long days)
        {
            DateTime first = DateTime.Today.AddDays(1 - days);
            return request.State.LoadOrNew("intelliwrite", "IntelliWrite").Elements("Day")
                .Where(d => days == 0 || (DateTime)d.Attribute("Date") >= first).ToList();
        }

        private static void RequestRWSystemSummary(Request request)
        {
            long days = request.ArgNumber("Flag") == 0 ? 0 : request.ArgNumber("Days");
            request.Reply((uint)XmlCmdId.DISKEEPER_CMD_RW_NOTIFY, new XElement("RWSummaries", Summary(RwDays(request, days))));
        }

        private static void RequestRWVolumeSummary(Request request)
        {
            IEnumerable<XElement> days = RwDays(request, request.ArgNumber("Days"));
            XElement reply = new XElement("RWSummaries");
            foreach (string volume in VolumeList(request))
            {
                XElement summary = Summary(days.Where(d => (string)d.Attribute("Volume") == volume).ToList());
                summary.AddFirst(new XElement("VolumeID", volume));
                reply.Add(summary);
            }
            request.Reply((uint)XmlCmdId.DISKEEPER_CMD_VOLUME_RW_NOTIFY, reply);
        }

        private static void RequestRecentlyFraggedFiles(Request request)
        {
            XElement reply = new XElement("RecentlyFraggedFiles");
            List<string> volumes = VolumeList(request);
            for (int index = 0; index < volumes.Count; index++)
            {
                XElement volume = EngineCommands.FindVolume(request.State, volumes[index]);
                if (volume == null)
                {
                    continue;
                }
                foreach (XElement file in volume.Elements("RecentlyFraggedFile"))
                {
                    reply.Add(new XElement("File", new XElement("GuidIndex", index), file.Elements()));
                }
            }
            request.Reply((uint)XmlCmdId.DISKEEPER_CMD_RFF_NOTIFY, reply);
        }

        #endregion

        #region Performance and reliability

        private static void RequestPerfRelData(Request request)
        {
            XElement perfRel = request.State.LoadOrNew("perfrel", "PerfRel");
            request.Reply(9531, new XElement("PerfRel", perfRel.Elements("PerfRelData").Where(p => Listed(request, p, "VolumeName"))));
        }

        // Forgets the volume's data, keeps its SSD state
        private static void UpdateVolumeState(Request request)
        {
            XElement perfRel = request.State.LoadOrNew("perfrel", "PerfRel");
            string volume = request.Arg("Volume");
            perfRel.Elements("PerfRelData").Where(p => (string)p.Element("VolumeName") == volume).Remove();
            perfRel.Elements("VolumeState").Where(v => (string)v.Attribute("Volume") == volume).Remove();
            perfRel.Add(new XElement("VolumeState", new XAttribute("Volume", volume), new XAttribute("SSD", request.ArgNumber("IsSSD"))));
            request.State.Save("perfrel", perfRel);
        }

        private static XElement PerfReport(Request request, string part)
        {
            return request.State.LoadOrNew("perfreport", "PerfReport").Element(part) ?? new XElement(part);
        }

        private static void RequestActivePerfReport(Request request)
        {
            request.Reply((uint)DKUICOMMAND.CMD_GET_ACTIVE_PERFREPORT_RESPONSE, new XElement("ActivePerfReport",
                PerfReport(request, "Active").Elements("Volume").Where(v => Listed(request, v, "VolumeID"))));
        }

        private static void RequestExpiredPerfReport(Request request)
        {
            XElement expired = PerfReport(request, "Expired");
            request.Reply((uint)DKUICOMMAND.CMD_GET_EXPIRED_PERFREPORT_RESPONSE, new XElement("ExpiredPerfReport",
                expired.Elements("Header"),
                expired.Elements("Volume").Where(v => Listed(request, v, "VolumeID"))));
        }

        private static void RequestHandleFrag(Request request)
        {
            request.Reply((uint)DKUICOMMAND.CMD_FETCH_STATS_HANDLEFRAG, request.State.LoadOrNew("handlefrag", "HandleFragStats"));
        }

        #endregion

        #region Dashboard, job log and history

        private static void RequestDashboardData(Request request)
        {
            XElement dashboard = request.State.LoadOrNew("dashboard", "DashboardData");
            long startHour = request.ArgNumber("StartHour");
            long endHour = request.ArgNumber("EndHour");
            dashboard.Elements("Hour").Where(h => (long)h.Attribute("Num") < startHour || (long)h.Attribute("Num") > endHour).Remove();
            request.Reply(9626, dashboard);
        }

        // The entries of the listed volumes in the DAYS days up to the date asked for
        private static void RequestJobLogData(Request request)
        {
            DateTime last = new DateTime((int)request.ArgNumber("Year"), (int)request.ArgNumber("Month"), (int)request.ArgNumber("Day"));
            DateTime first = last.AddDays(1 - request.ArgNumber("Days"));
            request.Reply(ServiceToUICmdId.SERVICE_REPORT_GOOD_JOB_HISTORY_DATA, new XElement("JobLog",
                request.State.LoadOrNew("joblog", "JobLog").Elements("JobLogEntry").Where(e =>
                    Listed(request, e, "VolumeID") && DateOf(e, "wYear", "wMonth", "wDay") >= first && DateOf(e, "wYear", "wMonth", "wDay") <= last)));
        }

        // The volume's points of the range's days, as many graph points as the range has periods
        private static void RequestGraphData(Request request)
        {
            string volume = request.Arg("Volume");
            long range = request.ArgNumber("GraphRange");
            DateTime first = DateTime.Today.AddDays(1 - range);
            request.Reply(ServiceToUICmdId.SERVICE_REPORT_GRAPH_DATA, new XElement("History",
                new XElement("GraphDataHeader",
                    new XElement("VolumeID", volume),
                    new XElement("GraphPoints", range / Math.Max(1, request.ArgNumber("ViewBy")))),
                request.State.LoadOrNew("history", "History").Elements("GraphData").Where(g =>
                    (string)g.Element("VolumeID") == volume && DateOf(g, "Year", "Month", "Day") >= first)));
        }

        #endregion
    }
}
