/*
 * Same values as MonitorStatus, but a distinct type, so converting between them needs a cast.
 */
namespace IxtaNex
{
    public enum SmartStatus
    {
        DISABLED = 0,
        ENABLED = 1,
        UNAVAILABLE = 2
    }
}
