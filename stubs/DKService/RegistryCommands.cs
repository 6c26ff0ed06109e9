// Stand-in for the product's DKService: the product's registry values, kept in registry.xml as
// <Registry><Value Path="\UserSettings" Key="..." >value</Value>...</Registry>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Diskeeper.Core;

namespace DKService
{
    public static class RegistryCommands
    {
        public const string Document = "registry";

        public static void Register(Dictionary<uint, CommandHandler> commands)
        {
            commands[(uint)RpcRequest.RequestRegistryData] = RequestRegistryData;
            commands[(uint)RpcRequest.SaveRegistryData] = SaveRegistryData;
        }

        /// <summary>
        /// The trial runs from InstallTime (seconds since 1970), which the service sets when it first starts.
        /// </summary>
        public static void SetInstallTimeOnFirstStart(StateStore state)
        {
            if (Lookup(state, "", "InstallTime") == null)
            {
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                Store(state, "", "InstallTime", now.ToString());
            }
        }

        public static string Lookup(StateStore state, string path, string key)
        {
            XElement value = Find(state.LoadOrNew(Document, "Registry"), path, key);
            return value == null ? null : value.Value;
        }

        public static void Store(StateStore state, string path, string key, string value)
        {
            XElement registry = state.LoadOrNew(Document, "Registry");
            XElement element = Find(registry, path, key);
            if (element == null)
            {
                element = new XElement("Value", new XAttribute("Path", path), new XAttribute("Key", key));
                registry.Add(element);
            }
            element.Value = value;
            state.Save(Document, registry);
        }

        private static XElement Find(XElement registry, string path, string key)
        {
            return registry.Elements("Value").FirstOrDefault(v => (string)v.Attribute("Path") == path && (string)v.Attribute("Key") == key);
        }

        private static void RequestRegistryData(Request request)
        {
            uint type = (uint)request.ArgNumber("type");
            string key = request.Arg("key");
            string value = Lookup(request.State, request.Arg("path"), key);

            XElement reply = new XElement("RegistryValue", new XElement("type", type), new XElement("key", key));
            if (value != null)
            {
                switch ((NSRegistryType)type)
                {
                    case NSRegistryType.REG_SZ:
                        reply.Add(new XElement("strvalue", value));
                        break;
                    case NSRegistryType.REG_DWORD:
                        reply.Add(new XElement("dWord", value));
                        break;
                    case NSRegistryType.REG_QWORD:
                        reply.Add(new XElement("qWord", value));
                        break;
                }
            }
            request.Reply((uint)DKUICOMMAND.CMD_GET_REGISTRYDATA, reply);
        }

        private static void SaveRegistryData(Request request)
        {
            // InstallTime is the service's own figure: the UI may read it, not save it
            if (request.Arg("path") == "" && request.Arg("key") == "InstallTime")
            {
                return;
            }
            bool isString = request.ArgNumber("type") == (long)NSRegistryType.REG_SZ;
            Store(request.State, request.Arg("path"), request.Arg("key"), request.Arg(isString ? "strvalue" : "dWord"));
        }
    }
}
