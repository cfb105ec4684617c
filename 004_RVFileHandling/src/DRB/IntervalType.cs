/*
 * Reporting frequencies, each with its own lists in DRBFile; Unknown is rejected.
 */
namespace RVFileHandling.DRB
{
    public enum IntervalType
    {
        Unknown,
        TimeStep,
        Hourly,
        Daily,
        Monthly,
        Annual,
        RunPeriod
    }
}
