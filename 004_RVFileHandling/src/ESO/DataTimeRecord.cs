/*
 * Holds the time stamp of one reporting interval: simulation day, calendar date, daylight-saving
 * flag, hour, minute range, day type and year.
 */
namespace RVFileHandling.ESO
{
    internal class DataTimeRecord
    {
        internal int Id { get; set; }
        internal int EnvironmentId { get; set; }
        internal int DayOfSim { get; set; }
        internal int Month { get; set; }
        internal int DayOfMonth { get; set; }
        internal bool DST { get; set; }
        internal int Hour { get; set; }
        /// <summary>
        /// Minutes are doubles, so an interval can start or end partway through a minute.
        /// </summary>
        internal double StartMinute { get; set; }
        internal double EndMinute { get; set; }
        internal string DayType { get; set; }
        public int CalendarYear { get; set; }
    }
}
