// Stand-in for the product's DKService: the defrag engine is not rebuilt. A plain stand-in job walks
// the volume's document in volumes.xml and sends, a few progress steps apart, the notifications the
// real engine sends. volumes.xml:
// <Volumes><Volume Name="C:" FileSystem="NTFS" EngineType="0">
//   <Figures>DiskSize, BytesPerCluster, FreeSpace, LowPerfFilesSize, ... as DISPLAY_UPDATE names them</Figures>
//   <AfterDefrag>the figures that differ once defragmented</AfterDefrag>
//   <File>a most fragmented file: fileName, fileSizeInBytes, excessFragments</File>
//   <RecentlyFraggedFile>FileName, FileSize, FragmentsEliminated</RecentlyFraggedFile>
// </Volume></Volumes>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Diskeeper.Core;
using IxtaNex;

namespace DKService
{
    public static class EngineCommands
    {
        public const string VolumeDocument = "volumes";
        private const int ProgressSteps = 4;
        private const int StepMilliseconds = 100;

        private const uint Analyze = 0;
        private const uint Defrag = 1;
        private const uint Reclaim = 2;

        // The engine's volume states
        private const uint UserStopped = 1;
        private const uint Analyzing = 2;
        private const uint Analyzed = 3;
        private const uint Defragmenting = 5;
        private const uint Defragmented = 6;
        private const uint Reclaimed = 13;

        private static readonly Dictionary<string, EngineJob> _jobs = new Dictionary<string, EngineJob>();

        private class EngineJob
        {
            public XElement Volume;
            public uint Kind;
            public ServiceConnection Connection;
            public volatile bool Stopped;
            public readonly ManualResetEvent Running = new ManualResetEvent(true);
            public readonly ManualResetEvent Dimensioned = new ManualResetEvent(false);
            public long Width;
            public long Height;

            public string Name
            {
                get { return (string)Volume.Attribute("Name"); }
            }

            public void Send(XmlCmdId cmdId, XElement body)
            {
                Connection.Send((uint)cmdId, body);
            }
        }

        public static void Register(Dictionary<uint, CommandHandler> commands)
        {
            commands[(uint)RpcRequest.StartAnalysis] = request => StartJob(request, Analyze);
            commands[(uint)XmlCmdId.DISKEEPER_CMD_DEFRAG] = request => StartJob(request, Defrag);
            commands[(uint)XmlCmdId.DISKEEPER_CMD_START_RECLAM] = request => StartJob(request, Reclaim);
            commands[(uint)XmlCmdId.DISKEEPER_CMD_PAUSE] = Pause;
            commands[(uint)XmlCmdId.DISKEEPER_CMD_CONTINUE] = Continue;
            commands[(uint)XmlCmdId.DISKEEPER_CMD_STOP] = Stop;
            commands[(uint)RpcRequest.SetDispDimensions] = SetDispDimensions;
            commands[(uint)XmlCmdId.DISKEEPER_CMD_ENGINES] = RequestEngineTypes;
        }

        public static IEnumerable<XElement> Volumes(StateStore state)
        {
            return state.LoadOrNew(VolumeDocument, "Volumes").Elements("Volume");
        }

        public static XElement FindVolume(StateStore state, string name)
        {
            return Volumes(state).FirstOrDefault(v => (string)v.Attribute("Name") == name);
        }

        private static EngineJob FindJob(string name)
        {
            lock (_jobs)
            {
                EngineJob job;
                return _jobs.TryGetValue(name, out job) ? job : null;
            }
        }

        private static void StartJob(Request request, uint kind)
        {
            string name = request.Arg("Volume");
            XElement volume = FindVolume(request.State, name);
            lock (_jobs)
            {
                if (volume == null || _jobs.ContainsKey(name))
                {
                    bool known = volume != null;
                    request.Reply((uint)XmlCmdId.DISKEEPER_CMD_APP_ENGINE_QUEUE_FAIL, new XElement("Volume",
                        new XElement("cVolumeName", name),
                        new XElement("dwErrorCode", known ? ConstantAPP_STATUS._STATUS_DEVICE_RESOURCE_BUSY : ConstantAPP_STATUS._STATUS_NOT_FOUND),
                        new XElement("cErrorText", known ? "A job is already running on the volume" : "The service holds no such volume")));
                    return;
                }

                EngineJob job = new EngineJob { Volume = volume, Kind = kind, Connection = request.Connection };
                _jobs[name] = job;
                new Thread(() => Run(job)) { Name = "DKService engine " + name, IsBackground = true }.Start();
            }
        }

        private static void Pause(Request request)
        {
            EngineJob job = FindJob(request.Arg("Volume"));
            if (job != null)
            {
                job.Running.Reset();
                job.Send(XmlCmdId.DISKEEPER_CMD_PAUSED, new XElement("Volume", new XElement("VolumeName", job.Name)));
            }
        }

        private static void Continue(Request request)
        {
            EngineJob job = FindJob(request.Arg("Volume"));
            if (job != null)
            {
                job.Running.Set();
                job.Send(XmlCmdId.DISKEEPER_CMD_CONTINUED, new XElement("Volume", new XElement("VolumeName", job.Name)));
            }
        }

        private static void Stop(Request request)
        {
            EngineJob job = FindJob(request.Arg("Volume"));
            if (job != null)
            {
                job.Stopped = true;
                job.Running.Set();
            }
        }

        private static void SetDispDimensions(Request request)
        {
            EngineJob job = FindJob(request.Arg("Volume"));
            if (job != null)
            {
                job.Width = request.ArgNumber("Width");
                job.Height = request.ArgNumber("Height");
                job.Dimensioned.Set();
            }
        }

        private static void RequestEngineTypes(Request request)
        {
            foreach (XElement volume in Volumes(request.State))
            {
                request.Reply((uint)XmlCmdId.DISKEEPER_CMD_ENGINE_TYPE, new XElement("EngineType", new XElement("Volume",
                    new XElement("cVolumeName", (string)volume.Attribute("Name")),
                    new XElement("enumEngineType", (int?)volume.Attribute("EngineType") ?? 0))));
            }
        }

        private static long Figure(XElement figures, string name)
        {
            return (long?)figures.Element(name) ?? 0;
        }

        private static XElement ScanVolume(EngineJob job, uint state)
        {
            return new XElement("Volume",
                new XElement("VolumeName", job.Name),
                new XElement("FileSystem", (string)job.Volume.Attribute("FileSystem")),
                new XElement("dwAnalyzeOrDefrag", job.Kind),
                new XElement("dwState", state));
        }

        private static void Run(EngineJob job)
        {
            XElement figures = job.Volume.Element("Figures") ?? new XElement("Figures");
            job.Send(XmlCmdId.DISKEEPER_CMD_ENGINE_NOTIFY, ScanVolume(job, 0));
            job.Send(XmlCmdId.DISKEEPER_CMD_BEGIN_SCAN, ScanVolume(job, 0));
            job.Dimensioned.WaitOne(2000);

            for (int step = 1; step <= ProgressSteps && !job.Stopped; step++)
            {
                Thread.Sleep(StepMilliseconds);
                job.Running.WaitOne();
                if (!job.Stopped)
                {
                    SendProgress(job, figures, step);
                }
            }

            // The volume is free again before the UI hears that the job ended
            lock (_jobs)
            {
                _jobs.Remove(job.Name);
            }

            if (job.Stopped)
            {
                job.Send(XmlCmdId.DISKEEPER_CMD_ABORTED, ScanVolume(job, UserStopped));
            }
            else
            {
                Finish(job, figures);
            }
        }

        private static void SendProgress(EngineJob job, XElement figures, int step)
        {
            long percent = step * 100 / ProgressSteps;
            if (job.Kind == Reclaim)
            {
                long freeClusters = Figure(figures, "FreeSpace") / Math.Max(1, Figure(figures, "BytesPerCluster"));
                job.Send(XmlCmdId.DISKEEPER_CMD_RECLAM_NOTIFY, new XElement("Volume",
                    new XElement("VolumeID", job.Name),
                    new XElement("uPercentReclaiming", percent),
                    new XElement("ClusterProcessed", freeClusters * percent / 100)));
                return;
            }

            if (job.Kind == Defrag && (int?)job.Volume.Attribute("EngineType") == (int)EngineType.TVE)
            {
                long fraggedFiles = Figure(figures, "NumFraggedFiles") * percent / 100;
                job.Send(XmlCmdId.DISKEEPER_CMD_TVE_PROGRESS_NOTIFY, new XElement("Volume",
                    new XElement("VolumeID", job.Name),
                    new XElement("ullFragsEliminated", Figure(figures, "NumExcessFrags") * percent / 100),
                    new XElement("ullTotalFilesMoved", fraggedFiles),
                    new XElement("ullFragFilesMoved", fraggedFiles),
                    new XElement("ullContigousFilesMoved", 0),
                    new XElement("ullFileSkipped", 0),
                    new XElement("ullFilesPartiallyDefragged", 0)));
                return;
            }

            // The file being moved: the most fragmented ones in turn
            XElement[] files = job.Volume.Elements("File").ToArray();
            XElement file = job.Kind == Defrag && files.Length > 0 ? files[(step - 1) % files.Length] : new XElement("File");
            long fileSize = (long?)file.Element("fileSizeInBytes") ?? 0;
            job.Send(XmlCmdId.DISKEEPER_CMD_ENGINE_PROGRESS_NOTIFY, new XElement("Status",
                new XElement("Name", job.Name),
                new XElement("PercentDone", percent),
                new XElement("EngineState", job.Kind == Defrag ? Defragmenting : Analyzing),
                new XElement("DfragPhase", (int)(job.Kind == Defrag ? DEFRAG_PHASE.MOVING : DEFRAG_PHASE.SEARCHING)),
                new XElement("FileName", (string)file.Element("fileName") ?? ""),
                new XElement("FileSize", fileSize),
                new XElement("FileSizeMoved", fileSize * percent / 100)));
        }

        private static void Finish(EngineJob job, XElement figures)
        {
            XElement display = new XElement(figures);
            XElement afterDefrag = job.Volume.Element("AfterDefrag");
            if (job.Kind == Defrag && afterDefrag != null)
            {
                foreach (XElement figure in afterDefrag.Elements())
                {
                    display.SetElementValue(figure.Name, figure.Value);
                }
            }

            XElement volume = new XElement("Volume", new XElement("Name", job.Name), new XElement("FileSystem", (string)job.Volume.Attribute("FileSystem")));
            volume.Add(display.Elements());
            AddClusterMap(job, volume, display);
            job.Send(XmlCmdId.DISKEEPER_CMD_DISPLAY_UPDATE, volume);

            uint endState = Reclaimed;
            if (job.Kind == Analyze)
            {
                job.Send(XmlCmdId.DISKEEPER_CMD_ANALYSIS_REPORT_COMPLETE, volume);
                job.Send(XmlCmdId.DISKEEPER_CMD_MOST_FRAGMENTED_FILE_LIST_AVAILABLE_NOTIFY, new XElement("MostFragmentedFiles",
                    new XElement("Volume", new XElement("VolumeName", job.Name)),
                    job.Volume.Elements("File")));
                endState = Analyzed;
            }
            else if (job.Kind == Defrag)
            {
                endState = Defragmented;
            }
            job.Send(XmlCmdId.DISKEEPER_CMD_END_SCAN, ScanVolume(job, endState));
        }

        /// <summary>
        /// The cluster map, Width x Height cells of colour ids: fragmented files, then used space, then free space.
        /// </summary>
        private static void AddClusterMap(EngineJob job, XElement volume, XElement figures)
        {
            long cells = job.Width * job.Height;
            if (cells == 0)
            {
                return;
            }

            long diskSize = Math.Max(1, Figure(figures, "DiskSize"));
            long clusters = diskSize / Math.Max(1, Figure(figures, "BytesPerCluster"));
            long fragmentedCells = cells * Figure(figures, "LowPerfFilesSize") / diskSize;
            long freeCells = cells * Figure(figures, "FreeSpace") / diskSize;

            byte[] map = new byte[cells];
            for (long cell = 0; cell < cells; cell++)
            {
                map[cell] = cell < fragmentedCells ? ConstantMapColor.FragmentColor
                    : cell >= cells - freeCells ? ConstantMapColor.FreeSpaceColor
                    : ConstantMapColor.UsedSpaceColor;
            }

            long clusterFactor = (clusters + cells - 1) / cells;
            volume.Add(new XElement("dwAnalyzeNumLines", job.Height), new XElement("dwAnalyzeClusterFactor", clusterFactor),
                       new XElement("dwDefragNumLines", job.Height), new XElement("dwDefragClusterFactor", clusterFactor),
                       new XElement("LineArray", Convert.ToBase64String(map)));
        }
    }
}
