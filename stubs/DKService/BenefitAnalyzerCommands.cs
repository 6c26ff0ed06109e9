// Stand-in for the product's DKService: the benefit analyzer, a state machine kept in
// benefitanalyzer.xml. Start runs its three phases (AnalysisPhase, ImprovementPhase, PostAnalysis),
// each of PhaseMinutes, the next beginning when one's time is up; Skip moves on to the next phase at
// once, keeping each phase's start time, and after the last one completes with the results of
// benefitresults.xml (<Results><OverallPerformance/><BeforeAndAfterDetails/></Results>); Cancel ends
// it with an error value; Reset (the UI's PauseAnalysis) starts over.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using IxtaNex;

namespace DKService
{
    public static class BenefitAnalyzerCommands
    {
        public const int PhaseMinutes = 24 * 60;
        private const string Document = "benefitanalyzer";
        private static readonly string[] _phases = { "AnalysisPhase", "ImprovementPhase", "PostAnalysis" };

        public static void Register(Dictionary<string, DkNetHandler> handlers, string destination)
        {
            handlers[destination + "StartAnalysis"] = Start;
            handlers[destination + "GetState"] = r => Reply(r, Load(r));
            handlers[destination + "SkipAnalysis"] = Skip;
            handlers[destination + "CancelAnalysis"] = Cancel;
            handlers[destination + "PauseAnalysis"] = Reset;
        }

        // The analyzer as it stands now: each phase whose PhaseMinutes have passed has moved on at the time it was due
        private static XElement Load(DkNetRequest request)
        {
            XElement analyzer = request.State.LoadOrNew(Document, "BenefitAnalyzer");
            while (State(analyzer) == "InProgress")
            {
                DateTime due = DateTime.FromFileTime((long)analyzer.Elements("Phase").Last().Attribute("Time")).AddMinutes(PhaseMinutes);
                if (due > DateTime.Now || !MoveOn(request, analyzer, due))
                {
                    break;
                }
            }
            return analyzer;
        }

        // Begins the next phase at TIME, or after the last one completes while there are results; false when it cannot
        private static bool MoveOn(DkNetRequest request, XElement analyzer, DateTime time)
        {
            int started = analyzer.Elements("Phase").Count();
            if (started < _phases.Length)
            {
                analyzer.Add(new XElement("Phase", new XAttribute("Type", _phases[started]), new XAttribute("Time", time.ToFileTime())));
                return true;
            }
            if (request.State.Load("benefitresults") == null)
            {
                return false;
            }
            analyzer.SetAttributeValue("CurrentState", "Complete");
            return true;
        }

        private static string State(XElement analyzer)
        {
            return (string)analyzer.Attribute("CurrentState") ?? "NotStarted";
        }

        private static void Save(DkNetRequest request, XElement analyzer)
        {
            request.State.Save(Document, analyzer);
            Reply(request, analyzer);
        }

        private static void Start(DkNetRequest request)
        {
            XElement analyzer = Load(request);
            if (State(analyzer) != "InProgress")
            {
                analyzer = new XElement("BenefitAnalyzer", new XAttribute("CurrentState", "InProgress"), request.ContentXml());
                analyzer.Add(new XElement("Phase", new XAttribute("Type", _phases[0]), new XAttribute("Time", DateTime.Now.ToFileTime())));
            }
            Save(request, analyzer);
        }

        private static void Skip(DkNetRequest request)
        {
            XElement analyzer = Load(request);
            if (State(analyzer) == "InProgress")
            {
                MoveOn(request, analyzer, DateTime.Now);
            }
            Save(request, analyzer);
        }

        private static void Cancel(DkNetRequest request)
        {
            XElement analyzer = Load(request);
            if (State(analyzer) == "InProgress")
            {
                analyzer.SetAttributeValue("CurrentState", "Canceled");
                analyzer.Add(new XElement("Error", new XAttribute("Value", ConstantAPP_STATUS._STATUS_CANCELLED)));
            }
            Save(request, analyzer);
        }

        private static void Reset(DkNetRequest request)
        {
            Save(request, new XElement("BenefitAnalyzer"));
        }

        private static void Reply(DkNetRequest request, XElement analyzer)
        {
            XElement data = new XElement("Data");
            XElement[] phases = analyzer.Elements("Phase").ToArray();
            switch (State(analyzer))
            {
                case "InProgress":
                    double elapsed = (DateTime.Now - DateTime.FromFileTime((long)phases.Last().Attribute("Time"))).TotalMinutes;
                    data.Add(new XElement("MinutesRemaining", Math.Max(0, (_phases.Length - phases.Length + 1) * PhaseMinutes - (long)elapsed)));
                    break;

                case "Complete":
                    XElement settings = analyzer.Element("Settings");
                    data.Add(request.State.Load("benefitresults").Elements(),
                        new XElement("Settings",
                            new XElement("IntelliMemory", new XAttribute("Enabled", (string)settings.Attribute("IntelliMemory"))),
                            new XElement("AutomaticFragmentationMitigation",
                                new XAttribute("Enabled", (string)settings.Attribute("DefragEnabled")),
                                new XAttribute("Level", (string)settings.Attribute("DefragMode")))),
                        new XElement("TimeSpan", phases));
                    break;

                case "Canceled":
                    data.Add(analyzer.Element("Error"));
                    break;
            }

            request.Reply(ConstantAPP_STATUS._STATUS_SUCCESS, new XElement("BenefitAnalyzer",
                new XElement("LastUpdateTime", DateTime.Now.ToFileTime()),
                new XElement("CurrentState", State(analyzer)),
                data).ToString());
        }
    }
}
