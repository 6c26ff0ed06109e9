/*
 * Grouping choices whose values are day counts: 1, 7 and 30.
 */
namespace IxtaNex
{
    public enum VIEW_BY
    {
        Day = 1,
        Week = 7,
        Month = 30
    }
}
