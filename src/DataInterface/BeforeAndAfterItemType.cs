/*
 * Measures compared before and after, numbered from 0 in declaration order.
 */
namespace IxtaNex.DataInterface
{
    public enum BeforeAndAfterItemType
    {
        IosToDrive,
        AverageIoTime,
        IOPS,
        IoAmountDone,
        CPU,
    }
}
