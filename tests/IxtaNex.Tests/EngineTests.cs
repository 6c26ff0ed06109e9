/*
 * Checks how VolumeDataManager reports engine jobs (analysis, defrag, reclamation, pause and stop,
 * failed starts, and engine types) for the two volumes of the Volumes document. Each test starts
 * jobs on the instance from GetInstance and pairs them through Wait with a static event, mostly
 * OnUpdatedEndScan. It then compares the manager's per-volume dictionaries with figures traced
 * from the document's numbers. The constructor writes that document before every test, so each
 * test begins from the same volumes.
 */
using System.Linq;
using Xunit;

namespace IxtaNex.Tests
{
    [Collection("service")]
    public class EngineTests
    {
        // V1: NTFS on the regular engine, a tenth of it in fragmented files; V2: FAT32 on the TVE engine
        public const string Volumes =
            "<Volumes>" +
            "<Volume Name='V1' FileSystem='NTFS' EngineType='0'><Figures>" +
            "<DiskSize>1000000</DiskSize><BytesPerCluster>100</BytesPerCluster><UsedSpace>600000</UsedSpace>" +
            "<FreeSpace>400000</FreeSpace><FreeSpacePercent>40</FreeSpacePercent><TotalFiles>500</TotalFiles>" +
            "<NumFraggedFiles>20</NumFraggedFiles><NumExcessFrags>80</NumExcessFrags><ExcessDirFrags>4</ExcessDirFrags>" +
            "<LowPerfFilesSize>100000</LowPerfFilesSize><llFragFilesHavingPerformanceLoss>12</llFragFilesHavingPerformanceLoss>" +
            "<llFragDirsHavingPerformanceLoss>2</llFragDirsHavingPerformanceLoss><llLowPerfFrags>30</llLowPerfFrags>" +
            "<llNumofLowPerfFs>5</llNumofLowPerfFs><MFTFragments>3</MFTFragments></Figures>" +
            "<AfterDefrag><NumFraggedFiles>0</NumFraggedFiles><NumExcessFrags>0</NumExcessFrags><LowPerfFilesSize>0</LowPerfFilesSize></AfterDefrag>" +
            "<File><fileName>C:\\big.iso</fileName><fileSizeInBytes>5000</fileSizeInBytes><excessFragments>40</excessFragments></File>" +
            "<File><fileName>C:\\mail.pst</fileName><fileSizeInBytes>3000</fileSizeInBytes><excessFragments>25</excessFragments></File>" +
            "<RecentlyFraggedFile><FileName>C:\\new.db</FileName><FileSize>300</FileSize><FragmentsEliminated>7</FragmentsEliminated></RecentlyFraggedFile>" +
            "</Volume>" +
            "<Volume Name='V2' FileSystem='FAT32' EngineType='2'><Figures>" +
            "<DiskSize>500000</DiskSize><BytesPerCluster>50</BytesPerCluster><FreeSpace>100000</FreeSpace>" +
            "<NumFraggedFiles>8</NumFraggedFiles><NumExcessFrags>60</NumExcessFrags><ExcessDirFrags>1</ExcessDirFrags>" +
            "<llFragFilesHavingPerformanceLoss>5</llFragFilesHavingPerformanceLoss><llFragDirsHavingPerformanceLoss>0</llFragDirsHavingPerformanceLoss>" +
            "<llLowPerfFrags>9</llLowPerfFrags>" +
            "<MFTFragments>3</MFTFragments></Figures>" +
            "<AfterDefrag><NumExcessFrags>0</NumExcessFrags></AfterDefrag>" +
            "<RecentlyFraggedFile><FileName>D:\\a.log</FileName><FileSize>10</FileSize><FragmentsEliminated>2</FragmentsEliminated></RecentlyFraggedFile>" +
            "</Volume>" +
            "</Volumes>";

        // The engine's volume states
        private const uint UserStopped = 1;
        private const uint Analyzing = 2;
        private const uint Analyzed = 3;
        private const uint Defragmenting = 5;
        private const uint Reclaimed = 13;

        private readonly VolumeDataManager _volumes = VolumeDataManager.GetInstance();

        /// <summary>
        /// xUnit builds a new instance for each test, so this write runs before every test; the
        /// fixture itself is not kept.
        /// </summary>
        public EngineTests(ServiceFixture service)
        {
            service.WriteState("volumes", Volumes);
        }

        /// <summary>
        /// times is the number of end-scan events the start action should raise; the tests that
        /// start jobs on both volumes pass 2, one per job.
        /// </summary>
        private static void AwaitEndScans(System.Action start, int times = 1)
        {
            Wait.ForEvent(h => VolumeDataManager.OnUpdatedEndScan += h, h => VolumeDataManager.OnUpdatedEndScan -= h, start, times);
        }

        [Fact]
        public void AnalysisFillsTheVolumeDataFromTheEngineNotifications()
        {
            // After an analysis, statusData still shows Analyzing at 100 percent while endScanData
            // carries Analyzed, so the asserts tell the last progress report from the end-of-scan
            // report.
            AwaitEndScans(() => _volumes.StartAnalyzeVolume("V1"));

            Assert.Equal("V1", _volumes.engineStartData.cVolumeName);
            Assert.Equal(0u, _volumes.engineStartData.dwAnalyzeOrDefrag);
            Assert.Equal(100, _volumes.statusData["V1"].dwPercentDone);
            Assert.Equal(Analyzing, (uint)_volumes.statusData["V1"].dwEngineState);

            DISPLAY_DATA display = _volumes.displayData["V1"];
            Assert.Equal("NTFS", display.TextData.cFileSystem);
            Assert.Equal(20, display.TextData.NumFraggedFiles);
            Assert.Equal(200, display.dwAnalyzeNumLines);
            Assert.Equal(1, display.dwAnalyzeClusterFactor);
            // The map is 200 lines of 200 cells, 40000 in all. Its 4000 fragment cells are a
            // tenth, like LowPerfFilesSize 100000 of DiskSize 1000000, and its 16000 free cells
            // are 40 percent, like FreeSpace 400000.
            Assert.Equal(200 * 200, display.LineArray.Length);
            Assert.Equal(4000, display.LineArray.Count(b => b == ConstantMapColor.FragmentColor));
            Assert.Equal(16000, display.LineArray.Count(b => b == ConstantMapColor.FreeSpaceColor));

            // The expected order is that of V1's File elements, which is also falling
            // excessFragments (40, then 25); the RecentlyFraggedFile entry is not part of this
            // list.
            Assert.Equal(new[] { "C:\\big.iso", "C:\\mail.pst" }, _volumes.mostFramentedFile["V1"].FraggedFileList.Select(f => f.FileName));
            Assert.Equal("V1", _volumes.endScanData.cVolumeName);
            Assert.Equal(Analyzed, _volumes.endScanData.dwState);
        }

        [Fact]
        public void FinalDataCountsTheMftOnlyOnNtfs()
        {
            // Both analyses start in one action with two end scans expected, so both volumes have
            // display data before their final figures are corrected.
            AwaitEndScans(() =>
            {
                _volumes.StartAnalyzeVolume("V1");
                _volumes.StartAnalyzeVolume("V2");
            }, 2);

            _volumes.CorectFinalData("V1");
            _volumes.CorectFinalData("V2");

            TEXT_DATA ntfs = _volumes.displayData["V1"].TextData;
            // On NTFS the expected values are 12 files and 2 directories with performance loss,
            // plus 1 for the MFT. Excess fragments are 80 plus 4 directory fragments plus 3 MFT
            // fragments, and llLowPerfFrags 30 passes unchanged.
            Assert.Equal(12 + 2 + 1, ntfs.cLowPerfFlsAndDir);
            Assert.Equal(80 + 4 + 3, ntfs.cExcessFrags);
            Assert.Equal(30, ntfs.cLowPerfFrags);

            // V2 also has MFTFragments 3, yet FAT32 gets neither the extra 1 nor the 3: 5 files
            // plus 0 directories, and 60 plus 1 directory fragment.
            TEXT_DATA fat = _volumes.displayData["V2"].TextData;
            Assert.Equal(5, fat.cLowPerfFlsAndDir);
            Assert.Equal(60 + 1, fat.cExcessFrags);
        }

        [Fact]
        public void DefragReportsTheMovesOfEachEngineAndTheDefragmentedFigures()
        {
            AwaitEndScans(() =>
            {
                _volumes.StartDefragVolume("V1");
                _volumes.StartDefragVolume("V2");
            }, 2);

            // V1 uses the regular engine, so its status carries a file move: mail.pst of 3000
            // bytes, the second and last File of the volume. NumFraggedFiles takes the AfterDefrag
            // value 0.
            STATUS_DATA regular = _volumes.statusData["V1"];
            Assert.Equal(Defragmenting, (uint)regular.dwEngineState);
            Assert.Equal((uint)DEFRAG_PHASE.MOVING, regular.FileMove.DfragPhase);
            Assert.Equal("C:\\mail.pst", regular.FileMove.wcFilePath);
            Assert.Equal(3000UL, regular.FileMove.ullFileSizeMoved);
            Assert.Equal(0, _volumes.displayData["V1"].TextData.NumFraggedFiles);

            // V2 uses the TVE engine, whose totals land in tveData: 60 fragments eliminated equals
            // its NumExcessFrags, and 8 files moved equals its NumFraggedFiles. Its AfterDefrag
            // gives only NumExcessFrags, so that figure drops to 0 while NumFraggedFiles keeps 8.
            TveData tve = _volumes.tveData["V2"];
            Assert.Equal(60UL, tve.ullFragsEliminated);
            Assert.Equal(8UL, tve.ullFragFilesMoved);
            Assert.Equal(0, _volumes.displayData["V2"].TextData.NumExcessFrags);
            Assert.Equal(8, _volumes.displayData["V2"].TextData.NumFraggedFiles);
        }

        [Fact]
        public void ReclamationReportsTheFreeClustersProcessed()
        {
            AwaitEndScans(() => _volumes.StartReclamationVolume("V1"));

            // 4000 clusters processed is V1's FreeSpace 400000 divided by BytesPerCluster 100.
            Assert.Equal(100u, _volumes._spaceReclamData["V1"].uPercentReclaiming);
            Assert.Equal(4000UL, _volumes._spaceReclamData["V1"].llClusterProcessed);
            Assert.Equal(Reclaimed, _volumes.endScanData.dwState);

            // After a reclamation the final figures are a defrag's: the low-performing file systems and the MFT
            _volumes.CorectFinalData("V1");
            // 5 is V1's llNumofLowPerfFs and 3 its MFTFragments, while its llLowPerfFrags of 30 is
            // expected to become 0.
            Assert.Equal(5 + 3, _volumes.displayData["V1"].TextData.cExcessFrags);
            Assert.Equal(0, _volumes.displayData["V1"].TextData.cLowPerfFrags);
        }

        [Fact]
        public void PausedJobWaitsContinuesAndStops()
        {
            // The counter is added before the job starts so an end scan at any point is counted.
            // It is removed in finally because the event is static and would otherwise keep
            // counting in later tests.
            EventCounter ended = new EventCounter();
            VolumeDataManager.OnUpdatedEndScan += ended.Handler;
            try
            {
                Wait.ForEvent(h => VolumeDataManager.OnUpdatedPaused += h, h => VolumeDataManager.OnUpdatedPaused -= h, () =>
                {
                    _volumes.StartDefragVolume("V1");
                    _volumes.PauseDefragVolume("V1");
                });
                // This wait is expected to time out: no end scan during it shows that the paused
                // job is held rather than finished.
                Assert.False(Wait.Until(() => ended.Count > 0, 1000));

                Wait.ForEvent(h => VolumeDataManager.OnUpdatedContinued += h, h => VolumeDataManager.OnUpdatedContinued -= h,
                    () => _volumes.ContinueDefragVolume("V1"));
                // Stop follows the continue, so the end scan counted next is expected to report
                // UserStopped rather than a completed defrag.
                _volumes.StopDefragVolume("V1");
                Assert.True(Wait.Until(() => ended.Count > 0));
            }
            finally
            {
                VolumeDataManager.OnUpdatedEndScan -= ended.Handler;
            }
            Assert.Equal(UserStopped, _volumes.endScanData.dwState);
        }

        [Fact]
        public void JobOnAnUnknownOrBusyVolumeFailsToStart()
        {
            // V9 is not in the Volumes document, so the start fails with _STATUS_NOT_FOUND, and
            // the error is keyed by the requested name.
            Wait.ForEvent(h => VolumeDataManager.OnUpdatedEngineStartFail += h, h => VolumeDataManager.OnUpdatedEngineStartFail -= h,
                () => _volumes.StartAnalyzeVolume("V9"));
            Assert.Equal(ConstantAPP_STATUS._STATUS_NOT_FOUND, _volumes.engineStartError["V9"].dwErrorCode);

            // The reclamation is requested in the same action right after V1's analysis starts,
            // while that analysis is still expected to be running, so it fails as busy. The outer
            // wait is for the analysis's own end scan.
            AwaitEndScans(() =>
            {
                _volumes.StartAnalyzeVolume("V1");
                Wait.ForEvent(h => VolumeDataManager.OnUpdatedEngineStartFail += h, h => VolumeDataManager.OnUpdatedEngineStartFail -= h,
                    () => _volumes.StartReclamationVolume("V1"));
            });
            Assert.Equal(ConstantAPP_STATUS._STATUS_DEVICE_RESOURCE_BUSY, _volumes.engineStartError["V1"].dwErrorCode);
        }

        [Fact]
        public void EngineTypeOfEachVolumeIsRead()
        {
            // No event is paired with this request; Wait.Until polls only for V2's entry, and V1's
            // is read once that has appeared. By these asserts, EngineType 0 maps to REGULAR and 2
            // to TVE.
            _volumes.RequestEngineData();

            Assert.True(Wait.Until(() => _volumes.engineType.ContainsKey("V2")));
            Assert.Equal(EngineType.REGULAR, _volumes.engineType["V1"].enumEngineType);
            Assert.Equal(EngineType.TVE, _volumes.engineType["V2"].enumEngineType);
        }
    }
}
