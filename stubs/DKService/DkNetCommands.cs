// Stand-in for the product's DKService: its side of the DK_Net link (destination and verb, UTF-16 XML
// content both ways). Reads answer the document of the --state folder as it stands, or the "not found"
// status while there is none; writes store the content and answer their status with no content.
//   telemetryconfig.xml, telemetry.xml                      Telemetry
//   diskhealth.xml, diskhealthconfig.xml, diskraw.xml,
//   alerts.xml (<Alerts><Data DiskGuid TimeStamp AlertLevel Description/></Alerts>)   DiskHealthMon
//   intellimemory.xml (<IntelliMemory Available="1"><TlIoData/><WeeklyStats/></IntelliMemory>)
//   service.xml (<Service RebootRequired="true"/>)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using IxtaNex;

namespace DKService
{
    public delegate void DkNetHandler(DkNetRequest request);

    /// <summary>
    /// One request of the DK_Net link.
    /// </summary>
    public class DkNetRequest
    {
        private const uint IntelliMemoryUnavailable = 0x2101F003;

        public ulong Id;
        public string Destination;
        public string Verb;
        public string Content;
        public StateStore State;
        public ServiceConnection Connection;

        public static DkNetRequest Parse(byte[] body)
        {
            DkNetRequest request = new DkNetRequest();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(body)))
            {
                request.Id = reader.ReadUInt64();
                request.Destination = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()));
                request.Verb = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()));
                request.Content = Encoding.Unicode.GetString(reader.ReadBytes(body.Length - (int)reader.BaseStream.Position));
            }
            return request;
        }

        public XElement ContentXml()
        {
            return XElement.Parse(Content);
        }

        public void Reply(uint status, string content)
        {
            byte[] text = Encoding.Unicode.GetBytes(content);
            byte[] body = new byte[8 + text.Length];
            BitConverter.GetBytes(Id).CopyTo(body, 0);
            text.CopyTo(body, 8);
            Connection.Send(status, body);
        }

        /// <summary>
        /// Answers the document NAME as it stands, or the "not found" status while there is none.
        /// </summary>
        public void ReplyDocument(string name)
        {
            string text = State.LoadText(name);
            Reply(text == null ? ConstantAPP_STATUS._STATUS_NOT_FOUND : ConstantAPP_STATUS._STATUS_SUCCESS, text ?? "");
        }

        /// <summary>
        /// Stores DOCUMENT as NAME and answers success with no content.
        /// </summary>
        public void SaveDocument(string name, XElement document)
        {
            State.Save(name, document);
            Reply(ConstantAPP_STATUS._STATUS_SUCCESS, "");
        }

        public static void Register(Dictionary<string, DkNetHandler> handlers)
        {
            const string Telemetry = "/localnet/DKService/Telemetry ";
            const string DiskHealth = "/localnet/DKService/DiskHealthMon ";
            const string IntelliMemory = "/localnet/DKService/IntelliMemory ";

            handlers[Telemetry + "TelemetryConfig-Read"] = r => r.ReplyDocument("telemetryconfig");
            handlers[Telemetry + "TelemetryConfig-Write"] = r => r.SaveDocument("telemetryconfig", r.ContentXml());
            handlers[Telemetry + "TelemetryData"] = r => r.ReplyDocument("telemetry");
            handlers[DiskHealth + "DiskHealthData"] = r => r.ReplyDocument("diskhealth");
            handlers[DiskHealth + "DiskHealthConfig-Read"] = r => r.ReplyDocument("diskhealthconfig");
            handlers[DiskHealth + "DiskHealthConfig-Write"] = SaveDiskHealthConfig;
            handlers[DiskHealth + "DiskHealthRawData"] = r => r.ReplyDocument("diskraw");
            handlers[DiskHealth + "RequestAlertHistory"] = RequestAlertHistory;
            handlers[DiskHealth + "ResponseAlertHistory"] = RequestAlertHistory;
            handlers[IntelliMemory + "IntelliMemory-Status"] = IntelliMemoryStatus;
            handlers[IntelliMemory + "IntelliMemory-History"] = r => r.ReplyDocument("intellimemory");
            handlers["/localnet/DKService IsRebootRequired"] = IsRebootRequired;
            BenefitAnalyzerCommands.Register(handlers, "/localnet/DKService/BenefitAnalyzer ");
        }

        // Keeps the configuration only when its mail password, encrypted for this machine, decrypts
        private static void SaveDiskHealthConfig(DkNetRequest request)
        {
            XElement config = request.ContentXml();
            XElement mail = config.Element("EmailConfig");
            try
            {
                ProtectedData.Unprotect(Convert.FromBase64String((string)mail.Attribute("Password")), null, DataProtectionScope.LocalMachine);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("DKService stand-in: the disk health mail password does not decrypt: {0}", ex.Message);
                request.Reply(ConstantAPP_STATUS._STATUS_INVALID_PARAMETER, "");
                return;
            }
            request.SaveDocument("diskhealthconfig", config);
        }

        // The filter of the last RequestAlertHistory, which ResponseAlertHistory repeats
        private static XElement _alertFilter = new XElement("Data");

        // The alerts of that disk (all disks for none) within the time frame's days (all for 0), at that level or above
        private static void RequestAlertHistory(DkNetRequest request)
        {
            if (request.Verb == "RequestAlertHistory")
            {
                _alertFilter = request.ContentXml().Element("Data");
            }

            string disk = (string)_alertFilter.Attribute("DiskGuid") ?? "";
            long level = (long?)_alertFilter.Attribute("AlertLevel") ?? 0;
            long days = (long?)_alertFilter.Attribute("TimeFrame") ?? 0;
            long since = days == 0 ? 0 : (long)(DateTime.UtcNow.AddDays(-days) - new DateTime(1970, 1, 1)).TotalSeconds;

            XElement alerts = request.State.LoadOrNew("alerts", "Alerts");
            XElement history = new XElement("AlertHistory", alerts.Elements("Data").Where(a =>
                (disk == "" || (string)a.Attribute("DiskGuid") == disk) &&
                (long)a.Attribute("AlertLevel") >= level &&
                (long)a.Attribute("TimeStamp") >= since));
            request.Reply(ConstantAPP_STATUS._STATUS_SUCCESS, history.ToString());
        }

        private static void IntelliMemoryStatus(DkNetRequest request)
        {
            XElement intelliMemory = request.State.LoadOrNew("intellimemory", "IntelliMemory");
            bool available = (string)intelliMemory.Attribute("Available") != "0";
            request.Reply(available ? ConstantAPP_STATUS._STATUS_SUCCESS : IntelliMemoryUnavailable,
                new XElement("IntelliMemoryStatus", new XAttribute("Available", available ? 1 : 0)).ToString());
        }

        private static void IsRebootRequired(DkNetRequest request)
        {
            bool required = (bool?)request.State.LoadOrNew("service", "Service").Attribute("RebootRequired") ?? false;
            request.Reply(ConstantAPP_STATUS._STATUS_SUCCESS, new XElement("RebootRequired", required ? "true" : "false").ToString());
        }
    }
}
