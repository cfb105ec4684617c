/*
 * Calendar fields of one reporting interval; DRBFile deduplicates on all seven and writes them
 * into block headers.
 */
namespace RVFileHandling.DRB
{
    class TimeRecord
    {
        internal int DayOfSim { get; set; }
        internal int Month { get; set; }
        internal int DayOfMonth { get; set; }
        internal int Hour { get; set; }
        internal int DST { get; set; }
        internal int StartMin { get; set; }
        internal int EndMin { get; set; }
    }
}
