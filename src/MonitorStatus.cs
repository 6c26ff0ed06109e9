/*
 * Three explicit states, with DISABLED as 0 and therefore the default.
 */
namespace IxtaNex
{
    public enum MonitorStatus
    {
        DISABLED = 0,
        ENABLED = 1,
        UNAVAILABLE = 2
    }
}
