/*
 * Result codes for heatmap checks: success, or a mismatched count, unit or number of plots.
 */
namespace DBResultsGraph
{
    public enum HeatmapStatus
    {
        Success,
        MismatchCount,
        MismatchUnit,
        WrongNoPlots
    }
}
