/*
 * Job kinds where None is 0, and therefore the default value.
 */
namespace IxtaNex
{
    public enum DkJobType
    { 
        None = 0,
        AutomaticJob,
        BootTimeJob
    }
}
