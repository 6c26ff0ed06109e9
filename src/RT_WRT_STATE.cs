/*
 * An enabled state, a plain disabled state and three disable reasons. RW_DISABLE is 0 and
 * therefore the default.
 */
namespace IxtaNex
{
    public enum RT_WRT_STATE
    {
        RW_DISABLE = 0,
        RW_ENABLE,
        RW_DISABLE_NON_NTFS,
        RW_DISABLE_FREESPACE,
        RW_DISABLE_SSD,    // FOR SSD Optimize
        RW_UNKNOWN
    }
}
