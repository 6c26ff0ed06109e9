/*
 * Job kinds numbered 0 to 7. JOB_TYPES is 8, which equals the number of kinds declared before it.
 */
namespace IxtaNex
{
    public enum JOBTYPE
    {
        I_FAAST = 0,
        Automatic,
        Primary,
        Secondary,
        BootTime,
        Manual,
        AutoZeroOut,
        ManualZeroOut,
        JOB_TYPES
    }
}
