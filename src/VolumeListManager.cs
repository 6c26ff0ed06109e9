/*
 * Keeps one shared VolumeListManager whose public volumeList any code can read or replace;
 * GetInstance builds it on the first call and returns that same object afterwards.
 */
using System.Collections.Generic;

namespace IxtaNex
{
    /// <summary>
    /// The volumes the UI shows.
    /// </summary>
    public class VolumeListManager
    {
        private static VolumeListManager _volumeListManager = null;

        public List<VolumeData> volumeList = new List<VolumeData>();

        private VolumeListManager()
        {
        }

        public static VolumeListManager GetInstance()
        {
            if (_volumeListManager == null)
            {
                _volumeListManager = new VolumeListManager();
            }

            return _volumeListManager;
        }
    }
}
