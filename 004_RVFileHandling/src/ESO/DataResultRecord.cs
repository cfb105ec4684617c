/*
 * Holds one numeric result Value, tagged with its environment, interval index and data Id.
 */
namespace RVFileHandling.ESO
{
    internal class DataResultRecord
    {
        internal int EnvironmentId { get; set; }
        internal int IntervalIndex { get; set; }
        internal int DataId { get; set; }
        internal double Value { get; set; }
    }
}
