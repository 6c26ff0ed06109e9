/*
 * NA is 3, so a numeric greater-than comparison ranks it above Critical.
 */
namespace IxtaNex
{
    public enum eReliabilityLevel
    {
        Healthy = 0,
        Warning = 1,
        Critical = 2,
        NA = 3 // not Applicable
    }
}
