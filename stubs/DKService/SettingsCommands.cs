// Stand-in for the product's DKService: the proxy settings (proxy.xml, <ProxyData>) and the
// schedule (schedule.xml, <Scheduler>), each returned as it was last saved.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Diskeeper.Core;

namespace DKService
{
    public static class SettingsCommands
    {
        private const string ProxyDocument = "proxy";
        private const string ScheduleDocument = "schedule";

        public static void Register(Dictionary<uint, CommandHandler> commands)
        {
            commands[(uint)DKUICOMMAND.CMD_FETCH_PROXY_DATA] = FetchProxyData;
            commands[(uint)RpcRequest.SaveProxyData] = SaveProxyData;
            commands[9524] = RequestSchedule;
            commands[(uint)RpcRequest.SaveSchedule] = SaveSchedule;
        }

        private static void FetchProxyData(Request request)
        {
            request.Reply((uint)DKUICOMMAND.CMD_FETCH_PROXY_DATA_RESPONSE, request.State.LoadOrNew(ProxyDocument, "ProxyData"));
        }

        private static void SaveProxyData(Request request)
        {
            request.State.Save(ProxyDocument, new XElement("ProxyData", request.Args.Elements()));
        }

        private static void RequestSchedule(Request request)
        {
            request.Reply(9525, request.State.LoadOrNew(ScheduleDocument, "Scheduler"));
        }

        private static void SaveSchedule(Request request)
        {
            request.State.Save(ScheduleDocument, XDocument.Parse(request.Arg("Schedule")).Root);
        }
    }
}
