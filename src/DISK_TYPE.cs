/*
 * Disk kinds from 0 to 3, with unknown as 3, whereas DiskType uses 0 for unknown.
 */
namespace IxtaNex
{
    public enum DISK_TYPE
    {
        DISK_DASD = 0,
        DISK_RASD,
        DISK_SSD,
        DISK_UNKNOWN
    }
}
