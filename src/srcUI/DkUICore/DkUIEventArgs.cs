using System;

namespace Diskeeper.Core
{
    public delegate void UIUpdateEventHandler(object sender, DkUIEventArgs e);

    /// <summary>
    /// One message of the DKService link: the command id and its XML.
    /// </summary>
    public class DkUIEventArgs : EventArgs
    {
        private uint _cmdId;
        private string _cmdXml;

        public DkUIEventArgs(uint cmdId, string cmdXml)
        {
            _cmdId = cmdId;
            _cmdXml = cmdXml;
        }

        public uint CmdId
        {
            get { return _cmdId; }
        }

        public string CmdXml
        {
            get { return _cmdXml; }
        }
    }
}
