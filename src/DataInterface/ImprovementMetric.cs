/*
 * Improvement figures numbered 0 to 7 in declaration order, with CachingImprovement as the
 * default.
 */
namespace IxtaNex.DataInterface
{
    public enum ImprovementMetric
    {
        CachingImprovement,
        FragMitigationImprovement,
        AvgIoThroughput,
        AvgIoTime,
        AvgIosPerSec,
        IosSaved,
        DriveLifeSpan,
        FragsPreventedPercent,
    }
}
