// Stand-in for the product's DKService: its configuration groups, kept in config.xml as the
// <Config> of the groups that the UI saved.
using System.Collections.Generic;
using System.Xml.Linq;

namespace DKService
{
    public static class ConfigCommands
    {
        private const string Document = "config";

        // Request id -> (reply id, group)
        private static readonly Dictionary<uint, KeyValuePair<uint, string>> _groups = new Dictionary<uint, KeyValuePair<uint, string>>
        {
            { 9468, new KeyValuePair<uint, string>(9461, "UpdateConfig") },
            { 9566, new KeyValuePair<uint, string>(9564, "PromoConfig") },
            { 8615, new KeyValuePair<uint, string>(8616, "LogOptions") },
            { 8531, new KeyValuePair<uint, string>(8533, "PowerOption") },
            { 9557, new KeyValuePair<uint, string>(9558, "VSSOption") },
            { 9473, new KeyValuePair<uint, string>(9475, "DataCollecion") },
            { 8521, new KeyValuePair<uint, string>(8522, "DefragOptions") },
            { 9547, new KeyValuePair<uint, string>(9548, "NewVolOptions") },
            { 9500, new KeyValuePair<uint, string>(9458, "DirConsolidate") },
            { 9504, new KeyValuePair<uint, string>(9483, "Admin_Permission") },
            { 8994, new KeyValuePair<uint, string>(8993, "GroupPolicy") },
        };

        public static void Register(Dictionary<uint, CommandHandler> commands)
        {
            foreach (uint requestId in _groups.Keys)
            {
                commands[requestId] = RequestGroup;
            }
            commands[(uint)Diskeeper.Core.RpcRequest.SaveConfigurations] = SaveConfigurations;
        }

        private static void RequestGroup(Request request)
        {
            KeyValuePair<uint, string> group = _groups[request.CmdId];
            XElement saved = request.State.LoadOrNew(Document, "Config").Element(group.Value);
            request.Reply(group.Key, saved ?? new XElement(group.Value));
        }

        private static void SaveConfigurations(Request request)
        {
            XElement config = request.State.LoadOrNew(Document, "Config");
            foreach (XElement group in request.Args.Elements())
            {
                XElement old = config.Element(group.Name);
                if (old != null)
                {
                    old.Remove();
                }
                config.Add(group);
            }
            request.State.Save(Document, config);
        }
    }
}
