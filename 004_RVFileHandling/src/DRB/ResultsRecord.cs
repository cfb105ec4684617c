/*
 * One stored value: its interval index within a frequency's time list plus four string-table ids.
 */
namespace RVFileHandling.DRB
{
    class ResultsRecord
    {
        internal int TimeIndex { get; set; }
        internal int Area { get; set; }
        internal int ReportType { get; set; }
        internal int Units { get; set; }
        internal int Schedule { get; set; }
        internal double Value { get; set; }
    }

}
