// Stand-in for the product's DKService: its state, one XML document a thing it holds, in the --state folder.
using System.IO;
using System.Xml.Linq;

namespace DKService
{
    public class StateStore
    {
        private readonly string _folder;
        private readonly object _lock = new object();

        public StateStore(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// The document NAME.xml, or null while the folder has none.
        /// </summary>
        public XElement Load(string name)
        {
            lock (_lock)
            {
                string path = PathOf(name);
                return File.Exists(path) ? XElement.Load(path) : null;
            }
        }

        /// <summary>
        /// The document NAME.xml, or an empty ROOT element while the folder has none.
        /// </summary>
        public XElement LoadOrNew(string name, string root)
        {
            return Load(name) ?? new XElement(root);
        }

        /// <summary>
        /// The text of NAME.xml as it stands, or null while the folder has none.
        /// </summary>
        public string LoadText(string name)
        {
            lock (_lock)
            {
                string path = PathOf(name);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
        }

        public void Save(string name, XElement document)
        {
            lock (_lock)
            {
                document.Save(PathOf(name));
            }
        }

        private string PathOf(string name)
        {
            return Path.Combine(_folder, name + ".xml");
        }
    }
}
