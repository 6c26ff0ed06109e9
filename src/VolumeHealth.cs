/*
 * Health levels 0 to 3, with Healthy as 0 and therefore the default.
 */
namespace IxtaNex
{
    public enum VolumeHealth
    {
        Healthy = 0,
        Warning = 1,
        Critical = 2,
        VeryCritical = 3
    } ;
}
