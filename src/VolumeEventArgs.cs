using System;

namespace IxtaNex
{
    /// <summary>
    /// Event arguments carrying the GUID of a volume
    /// </summary>
    public class VolumeEventArgs : EventArgs
    {
        private string volGuid;

        public VolumeEventArgs(string volumeGuid)
        {
            // Stored as passed, with no null or format check.
            volGuid = volumeGuid;
        }

        public string VolumeGuid
        {
            get { return volGuid; }
            // Handlers can replace the GUID after construction.
            set { volGuid = value; }
        }
    }
}
