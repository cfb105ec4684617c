/*
 * A plain holder of four settable integer index properties, with no behaviour.
 */
namespace DBResultsBinary
{
    public class ResultsVariable
    {
        public int AreaIndex { get; set; }
        public int ReportTypeIndex { get; set; }
        public int UnitIndex { get; set; }
        public int ScheduleIndex { get; set; }
    }
}
