/*
 * Recommendation codes from 0 to 12 with no gaps. Codes 0 to 3 form one graded scale. Codes 4 to
 * 12 pair a critical level with one or two lesser levels for PF, LPFS, MFT and FS in turn. The
 * class is internal, so only this assembly sees these names.
 */
namespace IxtaNex
{
    static class Recomendation
    {
        public const int RECOMENDATION_NO = 0;
        public const int RECOMENDATION_MODERATE = 1;
        public const int RECOMENDATION_HEAVY = 2;
        public const int RECOMENDATION_VERY_HEAVY = 3;
        public const int PF_RECOMENDATION_CRITICAL = 4;
        public const int PF_RECOMENDATION_WARNING = 5;
        public const int LPFS_RECOMENDATION_CRITICAL = 6;
        public const int LPFS_RECOMENDATION_WARNING = 7;
        public const int MFT_RECOMENDATION_CRITICAL = 8;
        public const int MFT_RECOMENDATION_WARNING = 9;
        public const int FS_RECOMENDATION_CRITICAL = 10;
        public const int FS_RECOMENDATION_VERY_LOW = 11;
        public const int FS_RECOMENDATION_LOW = 12;
    }
}
