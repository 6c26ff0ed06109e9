/*
 * Tests the performance and reliability calculations built on per-volume PerfRel records. The
 * constructor turns each line of _records into one PerfRelData element and writes all of them into
 * the shared service state before every test. The tests request the volumes they need through
 * RequestPerfRel and then call the calculation methods, whose out values and return flag are
 * compared with figures worked out from the records. The reliability test reads the same records
 * through a new VolumeRecomendationManager.
 */
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace IxtaNex.Tests
{
    [Collection("service")]
    public class PerfRelTests
    {
        // Read before defrag only: the reliability rules read the figures without the 1
        private const string AnalysisOnly = "LowPerformingFragments1 18446744073709551615 FreeSpace 1000 ";

        /// <summary>
        /// Each record is the volume name followed by pairs of element name and value, separated by
        /// single spaces.
        /// </summary>
        private static readonly string[] _records =
        {
            "PA FileReadTimeFragmented 800 FileReadTimeContiguous 200 FileReadTimeOptimize 500 TimeStampYear 2026 TimeStampMonth 11 TimeStampDay 30",
            "PB FileReadTimeFragmented 800 FileReadTimeContiguous 200 FileReadTimeOptimize 250 FileReadTimeFragmented1 100 FileReadTimeContiguous1 250 FileReadTimeOptimize1 1",
            "PC FileReadTimeFragmented 800 FileReadTimeContiguous 200 FileReadTimeOptimize 500 FileReadTimeFragmented1 100 FileReadTimeContiguous1 250 FileReadTimeOptimize1 1",
            "PD FileReadTimeFragmented 100 FileReadTimeContiguous 200 FileReadTimeOptimize 250 FileReadTimeFragmented1 300 FileReadTimeContiguous1 200 FileReadTimeOptimize1 1",
            "S1 nNonOptAreaPercentage 150 nEstOptAreaPercentage 130 nPreNonOptAreaPercentage 120",
            "S2 nNonOptAreaPercentage 10 nEstOptAreaPercentage 30 nPreNonOptAreaPercentage 40",
            "S3 nNonOptAreaPercentage 40 nEstOptAreaPercentage 10 nPreNonOptAreaPercentage 70",
            "H " + AnalysisOnly + "FreeSpacePer 50",
            "W " + AnalysisOnly + "FreeSpacePer 15",
            "C " + AnalysisOnly + "FreeSpacePer 50 PageFileFragments 2000",
            "L " + AnalysisOnly + "FreeSpacePer 50 VolumeSize 1000 llLowPerfFsSize 10",
        };

        private readonly ServiceFixture _service;
        private readonly PerfRelDataManager _perfRel = PerfRelDataManager.GetInstance();

        public PerfRelTests(ServiceFixture service)
        {
            _service = service;
            StringBuilder document = new StringBuilder("<PerfRel>");
            foreach (string record in _records)
            {
                // words[0] is the volume name. The remaining words are read two at a time as name
                // and value.
                string[] words = record.Split(' ');
                document.Append("<PerfRelData><VolumeName>").Append(words[0]).Append("</VolumeName>");
                // The i + 1 < Length check stops before a trailing unpaired word, so an odd word
                // count cannot index past the end.
                for (int i = 1; i + 1 < words.Length; i += 2)
                {
                    document.AppendFormat("<{0}>{1}</{0}>", words[i], words[i + 1]);
                }
                document.Append("</PerfRelData>");
            }
            service.WriteState("perfrel", document.Append("</PerfRel>").ToString());
        }

        /// <summary>
        /// expected is the number of listed volumes that have a record: 1 for "PA,V9,", because V9
        /// has none.
        /// </summary>
        private void RequestPerfRel(string volumes, int expected)
        {
            Wait.ForEvent(h => PerfRelDataManager.OnUpdatedPerfRelVolumeData += h, h => PerfRelDataManager.OnUpdatedPerfRelVolumeData -= h,
                () => _perfRel.RequestPerfRelVolumesData(volumes), expected);
        }

        [Fact]
        public void PerfRelDataOfTheListedVolumesIsReadAndDeleted()
        {
            // Cleared first, so the key check below sees only what this request brings.
            _perfRel.perfRelvolumeData.Clear();
            RequestPerfRel("PA,V9,", 1);

            Assert.Equal(new[] { "PA" }, _perfRel.perfRelvolumeData.Keys);
            Assert.Equal(800UL, _perfRel.perfRelvolumeData["PA"].FileReadTimeFragmented);
            Assert.Equal(30, _perfRel.perfRelvolumeData["PA"].UpdateDateTime.Day);

            // Deleting removes PA from the in-memory data at once. The state written for PA
            // carries SSD="1", which matches the true passed here.
            _perfRel.DeletePerfRelVolumesData("PA", true);
            Assert.False(_perfRel.perfRelvolumeData.ContainsKey("PA"));
            // The VolumeState element appears in the service state some time after the call, so
            // the test polls for it.
            Assert.True(Wait.Until(() => _service.ReadState("perfrel").Elements("VolumeState").Any(v => (string)v.Attribute("Volume") == "PA")));
            XElement state = _service.ReadState("perfrel");
            Assert.Equal("1", (string)state.Element("VolumeState").Attribute("SSD"));

            // After the deletion a fresh request for PA and PB brings back PB only.
            RequestPerfRel("PA,PB,", 1);
            Assert.False(_perfRel.perfRelvolumeData.ContainsKey("PA"));
            Assert.True(_perfRel.perfRelvolumeData.ContainsKey("PB"));
        }

        [Fact]
        public void AccessTimeImprovementFollowsTheMeasurements()
        {
            RequestPerfRel("PA,PB,PC,PD,", 4);
            ulong cur, opt, curAll, optAll;
            uint improvement, improvementAll;

            // Measured before defrag only
            Assert.True(_perfRel.CalculatePrAccessTime("PA", false, out cur, out opt, out curAll, out optAll, out improvement, out improvementAll));
            // curAll 1000 is the fragmented 800 plus the contiguous 200.
            Assert.Equal(new ulong[] { 800, 300, 1000, 500 }, new[] { cur, opt, curAll, optAll });
            // (800 − 300) × 100 / 800 = 62.5, which is truncated to 62. For all files, (1000 −
            // 500) × 100 / 1000 = 50.
            Assert.Equal(62u, improvement);
            Assert.Equal(50u, improvementAll);

            // Measured again after defrag: improvement against the first measurement
            _perfRel.CalculatePrAccessTime("PB", false, out cur, out opt, out curAll, out optAll, out improvement, out improvementAll);
            Assert.Equal(new ulong[] { 150, 50, 350, 250 }, new[] { cur, opt, curAll, optAll });
            // Both improvements are measured from the first readings: (800 − 150) × 100 / 800 =
            // 81.25, truncated to 81, and (1000 − 350) × 100 / 1000 = 65.
            Assert.Equal(81u, improvement);
            Assert.Equal(65u, improvementAll);

            // Optimum slower than the current time: nothing to show
            _perfRel.CalculatePrAccessTime("PC", false, out cur, out opt, out curAll, out optAll, out improvement, out improvementAll);
            Assert.Equal(new ulong[] { 0, 0, 0, 0 }, new[] { cur, opt, curAll, optAll });
            Assert.Equal(0u, improvement);

            // Slower than before defrag: no improvement
            _perfRel.CalculatePrAccessTime("PD", false, out cur, out opt, out curAll, out optAll, out improvement, out improvementAll);
            // The second fragmented time of 300 is above the first of 100, so the current time is
            // reported but both improvements are 0.
            Assert.Equal(300UL, cur);
            Assert.Equal(0u, improvement);
            Assert.Equal(0u, improvementAll);

            // A volume with no record makes the method return false.
            Assert.False(_perfRel.CalculatePrAccessTime("V9", false, out cur, out opt, out curAll, out optAll, out improvement, out improvementAll));
        }

        [Fact]
        public void SsdOptimizationKeepsWithinAHundredPercent()
        {
            RequestPerfRel("S1,S2,S3,", 3);
            ulong before, after;

            Assert.True(_perfRel.CalculateSsdOptimization("S1", true, out before, out after));
            // S1's percentages exceed 100. With true, before and after come out as 0 and 100, and
            // with false both are 0.
            Assert.Equal(new ulong[] { 0, 100 }, new[] { before, after });
            _perfRel.CalculateSsdOptimization("S1", false, out before, out after);
            Assert.Equal(new ulong[] { 0, 0 }, new[] { before, after });

            _perfRel.CalculateSsdOptimization("S2", true, out before, out after);
            // With true, before is 100 minus nNonOptAreaPercentage: 100 − 10 = 90 for S2 and 100 −
            // 40 = 60 for S3.
            Assert.Equal(new ulong[] { 90, 100 }, new[] { before, after });

            _perfRel.CalculateSsdOptimization("S3", true, out before, out after);
            Assert.Equal(new ulong[] { 60, 70 }, new[] { before, after });
            _perfRel.CalculateSsdOptimization("S3", false, out before, out after);
            // With false, S3's before is 100 minus nPreNonOptAreaPercentage: 100 − 70 = 30.
            Assert.Equal(new ulong[] { 30, 60 }, new[] { before, after });

            Assert.False(_perfRel.CalculateSsdOptimization("V9", true, out before, out after));
        }

        // Reasons: 0 no issues, 2 page file fragmented, 9 free space; recommendations: 0 none, 4 page file critical, 7 low-performing
        // free space, 12 free space low
        [Fact]
        public void ReliabilityLevelReasonsAndRecommendations()
        {
            RequestPerfRel("H,W,C,L,", 4);
            // The same instance is used for every volume, and each call leaves only that volume's
            // reasons and recommendations behind, as the single-item checks show.
            VolumeRecomendationManager recommendation = new VolumeRecomendationManager();

            Assert.Equal(eReliabilityLevel.Healthy, recommendation.GetReliabilityLevel("H"));
            Assert.Equal(new[] { 0 }, recommendation.reasonList.Select(r => r.ReasonId));
            Assert.Equal(new[] { 0 }, recommendation.healthRecomendaton);

            Assert.Equal(eReliabilityLevel.Warning, recommendation.GetReliabilityLevel("W"));
            Assert.Equal(new[] { 9 }, recommendation.reasonList.Select(r => r.ReasonId));
            // param1 carries the free-space percentage of 15 behind reason 9.
            Assert.Equal(15UL, recommendation.reasonList[0].param1);
            Assert.Equal(new[] { 12 }, recommendation.healthRecomendaton);

            Assert.Equal(eReliabilityLevel.Critical, recommendation.GetReliabilityLevel("C"));
            Assert.Equal(new[] { 2 }, recommendation.reasonList.Select(r => r.ReasonId));
            // For reason 2, param1 carries the page-file fragment count of 2000.
            Assert.Equal(2000UL, recommendation.reasonList[0].param1);
            Assert.Equal(new[] { 4 }, recommendation.healthRecomendaton);

            // Before defrag only, the free space figures without the 1: 10 of the 500 free are low-performing
            recommendation.GetReliabilityLevel("L");
            Assert.Equal(new[] { 7 }, recommendation.healthRecomendaton);

            // A volume without a PerfRel record has no reliability level.
            Assert.Equal(eReliabilityLevel.NA, recommendation.GetReliabilityLevel("V9"));
        }
    }
}
