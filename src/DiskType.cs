/*
 * Disk kinds where DISK_UNKNOWN is 0, and therefore the default value.
 */
namespace IxtaNex
{
    public enum DiskType
    {
        DISK_UNKNOWN = 0,
        DISK_HDD,
        DISK_SSD
    }
}
