// Stand-in for the product's DKService: the exclusion list (exclusions.xml), the I-FAAST file list
// and measurement state (ifaast.xml), and the content of this machine's folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Diskeeper.Core;
using Dkcom;

namespace DKService
{
    public static class ListCommands
    {
        private const string ExclusionDocument = "exclusions";
        private const string IfaastDocument = "ifaast";

        public static void Register(Dictionary<uint, CommandHandler> commands)
        {
            commands[ServiceToUICmdId.SERVICE_GET_EXCLUDED_ITEMS] = GetExcludedItems;
            commands[(uint)RpcRequest.SaveExcludedItems] = SaveExcludedItems;
            commands[(uint)RpcRequest.RequestDirContent] = RequestDirContent;
            commands[(uint)RpcRequest.RequestIFAASTFile] = RequestIfaastFiles;
            commands[(uint)RpcRequest.SaveIFAASFile] = SaveIfaastFiles;
            commands[ServiceToUICmdId.SERVICE_START_IFAAST] = SetMeasurement;
            commands[ServiceToUICmdId.SERVICE_STOP_IFAAST] = SetMeasurement;
        }

        // "a<b<" -> a, b
        private static IEnumerable<string> Items(string list)
        {
            return list.Split(new[] { '<' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static void GetExcludedItems(Request request)
        {
            request.Reply(ServiceToUICmdId.SERVICE_REPORT_EXCLUDED_ITEMS, request.State.LoadOrNew(ExclusionDocument, "Exclusions"));
        }

        // "Directory\a<File\b<"
        private static void SaveExcludedItems(Request request)
        {
            XElement exclusions = new XElement("Exclusions");
            foreach (string item in Items(request.Arg("Items")))
            {
                int separator = item.IndexOf('\\');
                string kind = item.Substring(0, Math.Max(separator, 0));
                exclusions.Add(new XElement("ExcItem",
                    new XElement("Name", item.Substring(separator + 1)),
                    new XElement("Type", kind == "Directory" ? 1 : 0)));
            }
            request.State.Save(ExclusionDocument, exclusions);
        }

        private static void RequestDirContent(Request request)
        {
            XElement content = new XElement("DirContent");
            DirectoryInfo folder = new DirectoryInfo(request.Arg("Path"));
            if (folder.Exists)
            {
                foreach (FileSystemInfo entry in folder.EnumerateFileSystemInfos().OrderBy(e => e.Name))
                {
                    DirectoryInfo directory = entry as DirectoryInfo;
                    content.Add(new XElement("DirFile",
                        new XElement("Name", entry.Name),
                        new XElement("bDir", directory != null ? 1 : 0),
                        new XElement("bHasSubEntries", directory != null && HasEntries(directory) ? 1 : 0)));
                }
            }
            request.Reply(ServiceToUICmdId.SERVICE_REPORT_DIR_CONTENT, content);
        }

        private static bool HasEntries(DirectoryInfo directory)
        {
            try
            {
                return directory.EnumerateFileSystemInfos().Any();
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static XElement Ifaast(StateStore state)
        {
            return state.LoadOrNew(IfaastDocument, "Ifaast");
        }

        private static void RequestIfaastFiles(Request request)
        {
            request.Reply(ServiceToUICmdId.SERVICE_REPORT_IFAAST_DATA, new XElement("IfaastFiles", Ifaast(request.State).Elements("DirFile")));
        }

        private static void SaveIfaastFiles(Request request)
        {
            XElement ifaast = Ifaast(request.State);
            ifaast.Elements("DirFile").Remove();
            foreach (string file in Items(request.Arg("Files")))
            {
                ifaast.Add(new XElement("DirFile", new XElement("Name", file)));
            }
            request.State.Save(IfaastDocument, ifaast);
        }

        private static void SetMeasurement(Request request)
        {
            XElement ifaast = Ifaast(request.State);
            string volume = request.Arg("Volume");
            XElement measurement = ifaast.Elements("Measurement").FirstOrDefault(m => (string)m.Attribute("Volume") == volume);
            if (measurement == null)
            {
                measurement = new XElement("Measurement", new XAttribute("Volume", volume));
                ifaast.Add(measurement);
            }
            measurement.SetAttributeValue("State", request.CmdId == ServiceToUICmdId.SERVICE_START_IFAAST ? "Measuring" : "Stopped");
            request.State.Save(IfaastDocument, ifaast);
        }
    }
}
