/*
 * Members start at 1, so default(DSHBrdMemoryStatus), which is 0, matches no name.
 */
namespace IxtaNex
{
    public enum DSHBrdMemoryStatus
    {
        Normal = 1,
        Warning,
        Error
    };
}
