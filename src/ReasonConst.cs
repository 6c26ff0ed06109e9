/*
 * Reliability reason codes from 0 to 11, held as Int32 constants in an internal class named
 * ReasonConstant. The values have no gaps, so they can index a twelve-entry table directly.
 */
using System;

namespace IxtaNex
{
    static class ReasonConstant
    {
        // defragmenting
        public const Int32 IDS_RELIAB_HEALTHY_NOISSUES = 0;
        public const Int32 IDS_RELIAB_MFTFRAGMENTED_REASON = 1;
        public const Int32 IDS_RELIAB_PAGEFILEFRAGMENTED_REASON = 2;
        public const Int32 IDS_RELIAB_PAGEFILEPEAKUSAGE_REASON = 3;
        public const Int32 IDS_RELIAB_PAGEFILE_MEMORYCOMMIT_REASON = 4;
        public const Int32 IDS_RELIAB_VOLUME_FRAGMENTED_WARNING = 5;
        public const Int32 IDS_RELIAB_VOLUME_FRAGMENTED_REASON_NEW = 6;
        public const Int32 IDS_RELIAB_VOLUME_FRAGMENTED_MODERATELY = 7;
        public const Int32 IDS_RELIAB_VOLUME_FRAGMENTED_HEAVILY = 8;
        public const Int32 IDS_RELIAB_FREESPACE_REASON = 9;
        public const Int32 IDS_RELIAB_LPFS_WARNING = 10;
        public const Int32 IDS_RELIAB_LPFS_CRITICAL = 11;
    };
}
