/*
 * Run states numbered from 0, so NotStarted is also the default value.
 */
namespace IxtaNex.DataInterface
{
    public enum BenefitAnalyzerState
    {
        NotStarted,
        InProgress,
        Complete,
        Canceled,
        Paused
    }
}
