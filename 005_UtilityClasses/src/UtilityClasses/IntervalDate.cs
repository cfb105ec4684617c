/*
 * IntervalDate holds one reporting-interval record and turns it into DateTime values for its
 * frequency. The record is a day of simulation, month, day of month, daylight-savings flag, hour,
 * start and end minute, and weekday. Every constructor except the empty one goes through SetDate,
 * which also derives Timestep and TimestepsPerHour; parts a constructor does not take are set to
 * int.MinValue. StartDate pins the record to BaseYear and anchors DateAtInterval,
 * DateAtIntervalEnd, EndDate and NearestSundayBefore. Write and the BinaryReader constructor share
 * one field order. The static helpers OLETimestep, AddTimestep and StrDate work on plain DateTimes
 * per frequency.
 */
using DBUtil;
using System;
using System.Globalization;
using System.IO;

namespace UtilityClasses
{
    /// <summary>
    /// A holder class for dates which have intervals from one another,
    /// that is setDates for events occurring twice per hour, daily, monthly etc.
    /// </summary>
    public class IntervalDate
    {
        #region Properties and Constants

        /// <summary>
        /// Equals the number of Int32 fields that Write emits and the BinaryReader constructor
        /// reads.
        /// </summary>
        public const int DateFieldCount = 8;
        /// <summary>
        /// Every StartDate is built in this year, and StrDate numbers years relative to it.
        /// </summary>
        public const int BaseYear = 2002;

        /// <summary>
        /// Minutes per interval, derived in SetDate as EndMinute minus StartMinute for TimeStep
        /// frequency and 60 otherwise.
        /// </summary>
        public int Timestep { get; set; }
        /// <summary>
        /// 60 divided by Timestep in integer division, or 0 when Timestep is 0: 15 gives 4, 7 gives
        /// 8.
        /// </summary>
        public int TimestepsPerHour { get; set; }
        public int IntervalCount { get; set; }
        public FrequencyType Frequency { get; set; }
        /// <summary>
        /// Applies only to frequencies whose enum value lies from TimeStep to Annual inclusive;
        /// others give MaxValue. Example: Daily with IntervalCount 365 from 1 January 2002 gives 1
        /// January 2003.
        /// </summary>
        public DateTime EndDate => Frequency >= FrequencyType.TimeStep && Frequency <= FrequencyType.Annual ? DateAtInterval(IntervalCount) : DateTime.MaxValue;

        /// <summary>
        /// Reads only the parts its frequency needs. Those parts must be valid date values, or the
        /// DateTime constructor throws ArgumentOutOfRangeException; this includes the int.MinValue
        /// placeholders.
        /// </summary>
        public DateTime StartDate
        {
            get
            {
                switch (Frequency)
                {
                    case FrequencyType.TimeStep:
                    case FrequencyType.Hourly:
                    case FrequencyType.none:
                        return new DateTime(BaseYear, Month, DayOfMonth, Hour, StartMinute, 0);
                    case FrequencyType.Daily:
                        return new DateTime(BaseYear, Month, DayOfMonth);
                    case FrequencyType.Monthly:
                        return new DateTime(BaseYear, Month, 1);
                    case FrequencyType.RunPeriod:
                        return new DateTime(BaseYear, 1, 1);
                    case FrequencyType.Annual:
                        return new DateTime(BaseYear, 1, 1);
                    default:
                        return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Read for dates only by DateAtInterval under RunPeriod, as a day offset from 1 January.
        /// </summary>
        public int DayOfSim { get; set; }
        public int Month { get; set; }
        public int DayOfMonth { get; set; }
        /// <summary>
        /// Stored and serialised, but no date calculation here reads it.
        /// </summary>
        public int DaylightSavings { get; set; }
        public int Hour { get; set; }
        public int StartMinute { get; set; }
        public int EndMinute { get; set; }
        public DayOfWeek DayOfTheWeek { get; set; }
        /// <summary>
        /// True only for an interval covering a whole hour, from minute 0 to minute 60.
        /// </summary>
        public bool IsHourly => StartMinute == 0 && EndMinute == 60;

        #endregion

        #region Constructors

        /// <summary>
        /// SetDate is not called, so every number stays 0, including Timestep and TimestepsPerHour.
        /// </summary>
        public IntervalDate()
        {
        }

        public IntervalDate(FrequencyType freq, int dayOfSim, int month, int dayOfMonth, int daylightSavings, int hour,
            int startMinute, int endMinute, string dow)
        {
            SetDate(freq, dayOfSim, month, dayOfMonth, daylightSavings, hour, startMinute, endMinute, dow);
        }

        public IntervalDate(FrequencyType freq, int dayOfSim, int month, int dayOfMonth, int daylightSavings, string dow)
        {
            // With TimeStep frequency the placeholder minutes give Timestep of int.MinValue minus
            // int.MinValue, which is 0, so TimestepsPerHour is also 0.
            SetDate(freq, dayOfSim, month, dayOfMonth, daylightSavings, int.MinValue, int.MinValue, int.MinValue, dow);
        }

        public IntervalDate(FrequencyType freq, int dayOfSim, int month)
        {
            // The day name passed here matches no case in GetDayOfWeek, so DayOfTheWeek becomes
            // Sunday.
            SetDate(freq, dayOfSim, month, int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue, "");
        }

        public IntervalDate(FrequencyType freq, int dayOfSim)
        {
            SetDate(freq, dayOfSim, int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue, "");
        }

        public IntervalDate(FrequencyType freq, BinaryReader br)
        {
            // C# evaluates arguments left to right, so the eight reads fill the parameters in
            // Write's order. The weekday integer goes through its enum name back into
            // GetDayOfWeek; a value outside 0 to 6 becomes digits and maps to Sunday.
            SetDate(freq, br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), ((DayOfWeek)br.ReadInt32()).ToString());
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns one interval's width in days, the unit of OLE Automation dates.
        /// </summary>
        public static double OLETimestep(DateTime date, FrequencyType freq, int subHourTimestep)
        {
            //the timestep in days between intervals used for x axis range
            switch (freq)
            {
                case FrequencyType.TimeStep:
                    // Any step outside 1 to 59 falls back to 1.
                    subHourTimestep = subHourTimestep > 0 && subHourTimestep < 60 ? subHourTimestep : 1;
                    // Integer division first: 15 gives 60/15 = 4, so 1/96 of a day; 7 gives 8, so
                    // 1/192.
                    return 1 / (24.0 * (60 / subHourTimestep));
                case FrequencyType.Hourly:
                    // 24 / 576 is 1/24, one hour in days.
                    return 24 / (double)(24 * 24);
                case FrequencyType.Daily:
                    return 1;
                case FrequencyType.Monthly:
                    // Depends on the given date: February 2002 gives 28.
                    return DateTime.DaysInMonth(date.Year, date.Month);
                case FrequencyType.RunPeriod:
                    return DateTime.IsLeapYear(date.Year) ? 366 : 365;
                case FrequencyType.Annual:
                    return DateTime.IsLeapYear(date.Year) ? 366 : 365;
                default:
                    return double.MinValue;
            }
        }

        /// <summary>
        /// Add a time step to the requested date.
        /// </summary>
        /// <param name="dt">The day to add the date to</param>
        /// <param name="freq">The reporting frequency. Length of the time step to add.</param>
        /// <param name="subHourTimestep">The number of additional minutes for sub hour dates</param>
        /// <returns></returns>
        public static DateTime AddTimestep(DateTime dt, FrequencyType freq, int subHourTimestep)
        {
            // Unlike OLETimestep, TimeStep adds subHourTimestep minutes without clamping.
            // RunPeriod steps a year like Annual, and an unknown frequency returns dt unchanged.
            switch (freq)
            {
                case FrequencyType.TimeStep:
                    return dt.AddMinutes(subHourTimestep);
                case FrequencyType.Hourly:
                    return dt.AddHours(1);
                case FrequencyType.Daily:
                    return dt.AddDays(1);
                case FrequencyType.Monthly:
                    return dt.AddMonths(1);
                case FrequencyType.RunPeriod:
                    return dt.AddYears(1);
                case FrequencyType.Annual:
                    return dt.AddYears(1);
                default:
                    return dt;
            }
        }

        /// <summary>
        /// Labels a date at the given frequency. Year 2003 shows as the localised text for key
        /// 14680, a space and 2.
        /// </summary>
        public static string StrDate(DateTime dt, FrequencyType freq)
        {
            string monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(dt.Month);
            // The year count starts at BaseYear, so BaseYear itself reads as year 1.
            string yearString = LocalisedText.Current["14680", Constants.LocalisationPrefix] + " " + (dt.Year - BaseYear + 1);
            switch (freq)
            {
                case FrequencyType.TimeStep:
                    // This label carries no year and has two spaces before the time, for example
                    // "5 March  09:30" under an English culture.
                    return dt.Day + " " + monthName + "  " + dt.Hour.ToString("00") + ":" + dt.Minute.ToString("00");
                case FrequencyType.Hourly:
                    return dt.Day + " " + monthName + " " + yearString + " " + dt.Hour.ToString("00") + ":" + dt.Minute.ToString("00");
                case FrequencyType.Daily:
                    return dt.Day + " " + monthName + " " + yearString;
                case FrequencyType.Monthly:
                    return monthName + " " + yearString;
                case FrequencyType.RunPeriod:
                    return yearString;
                case FrequencyType.Annual:
                    return yearString;
                default:
                    return "";
            }
        }

        /// <summary>
        /// TimeStep multiplies Timestep by the interval: a 15-minute step at interval 4 lies 60
        /// minutes past StartDate. RunPeriod ignores the interval and offsets 1 January by DayOfSim
        /// days.
        /// </summary>
        public DateTime DateAtInterval(int interval)
        {
            switch (Frequency)
            {
                case FrequencyType.TimeStep:
                    return StartDate.AddMinutes(Timestep * interval);
                case FrequencyType.Hourly:
                    return StartDate.AddHours(interval);
                case FrequencyType.Daily:
                    return StartDate.AddDays(interval);
                case FrequencyType.Monthly:
                    return StartDate.AddMonths(interval);
                case FrequencyType.Annual:
                    return StartDate.AddYears(interval);
                case FrequencyType.RunPeriod:
                    return StartDate.AddDays(DayOfSim);
                default:
                    return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Takes the same offset as DateAtInterval, except that RunPeriod here adds years, then
        /// adds the interval length. Example: Hourly from 01:00 with minutes 0 to 60 at interval 2
        /// gives 04:00.
        /// </summary>
        public DateTime DateAtIntervalEnd(int interval)
        {
            switch (Frequency)
            {
                case FrequencyType.TimeStep:
                    return StartDate.AddMinutes(Timestep * interval).AddMinutes(EndMinute - StartMinute);
                case FrequencyType.Hourly:
                    return StartDate.AddHours(interval).AddMinutes(EndMinute - StartMinute);
                case FrequencyType.Daily:
                    return StartDate.AddDays(interval).AddMinutes(EndMinute - StartMinute);
                case FrequencyType.Monthly:
                    return StartDate.AddMonths(interval).AddMinutes(EndMinute - StartMinute);
                case FrequencyType.RunPeriod:
                    return StartDate.AddYears(interval).AddMinutes(EndMinute - StartMinute);
                case FrequencyType.Annual:
                    return StartDate.AddYears(interval).AddMinutes(EndMinute - StartMinute);
                default:
                    return DateTime.MinValue;
            }
        }

        /// <summary>
        /// The field order must match the BinaryReader constructor. Frequency is not written, so a
        /// reader supplies it.
        /// </summary>
        public void Write(BinaryWriter bw)
        {
            bw.Write(DayOfSim);
            bw.Write(Month);
            bw.Write(DayOfMonth);
            bw.Write(DaylightSavings);
            bw.Write(Hour);
            bw.Write(StartMinute);
            bw.Write(EndMinute);
            bw.Write((int)DayOfTheWeek);
        }

        public override string ToString()
        {
            // Every value prints in hexadecimal: Hour 14 shows as E, int.MinValue as 80000000, and
            // Saturday as 00000006.
            return $"day of sim={DayOfSim:X}, month={Month:X}, day of month={DayOfMonth:X}, daylight savings={DaylightSavings:X}" +
                  $", hour={Hour:X}, start minute={StartMinute:X}, end minute={EndMinute:X}, day={DayOfTheWeek:X}";
        }

        /// <summary>
        /// Compare this date to another.
        /// </summary>
        /// <param name="other"></param>
        /// <returns>true if they are equal</returns>
        public bool Compare(IntervalDate other)
        {
            // DayOfMonth, DaylightSavings and Frequency are not compared, and a null other throws
            // NullReferenceException.
            return DayOfTheWeek == other.DayOfTheWeek && Month == other.Month && DayOfSim == other.DayOfSim &&
                     Hour == other.Hour && StartMinute == other.StartMinute && EndMinute == other.EndMinute;
        }

        #endregion

        #region Private Methods

        private static DayOfWeek GetDayOfWeek(string dow)
        {
            // Matching ignores surrounding spaces and case, and any unmatched text falls to
            // Sunday.
            switch (dow.Trim().ToLower())
            {
                case "monday":
                    return DayOfWeek.Monday;
                case "tuesday":
                    return DayOfWeek.Tuesday;
                case "wednesday":
                    return DayOfWeek.Wednesday;
                case "thursday":
                    return DayOfWeek.Thursday;
                case "friday":
                    return DayOfWeek.Friday;
                case "saturday":
                    return DayOfWeek.Saturday;
                case "sunday":
                    return DayOfWeek.Sunday;
                default:
                    //this should never happen.
                    return DayOfWeek.Sunday;
            }
        }

        private void SetDate(FrequencyType freq, int dayOfSim, int month, int dayOfMonth, int daylightSavings, int hour,
            int startMinute, int endMinute, string dow)
        {
            DayOfSim = dayOfSim;
            Month = month;
            DayOfMonth = dayOfMonth;
            DaylightSavings = daylightSavings;
            Hour = hour;
            StartMinute = startMinute;
            EndMinute = endMinute;
            DayOfTheWeek = GetDayOfWeek(dow);
            // Frequency must be set before Timestep, which reads it. TimeStep with minutes 0 to 15
            // gives Timestep 15 and 4 per hour; Hourly gives 60 and 1.
            Frequency = freq;
            Timestep = Frequency == FrequencyType.TimeStep ? EndMinute - StartMinute : 60;
            TimestepsPerHour = Timestep == 0 ? 0 : 60 / Timestep;
        }

        /// <summary>
        /// Counts how often the date can step back seven days and stay in its month, which tells
        /// which occurrence of its weekday it is. The 15th steps to the 8th and the 1st, so it
        /// returns 3; any weekday gives the same kind of result.
        /// </summary>
        public int SundayInMonth(DateTime date)
        {
            int sundayInMonth = 0;
            DateTime start = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
            while (start.Month == date.Month)
            {
                sundayInMonth++;
                date = date.AddDays(-7);
            }

            return sundayInMonth;
        }

        public DateTime NearestSundayBefore(int year = -1)
        {
            DateTime dt;
            try
            {
                // -1 selects StartDate's year, which is BaseYear.
                int y = year == -1 ? StartDate.Year : year;
                // Any exception here, including one from StartDate, is printed to the console and
                // rethrown.
                dt = new DateTime(y, StartDate.Month, StartDate.Day, 1, 0, 0);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
            // Steps back at most six days, and returns the date unchanged if it is already a
            // Sunday: 15 March 2002, a Friday, gives 10 March at 01:00.
            while (dt.DayOfWeek != DayOfWeek.Sunday)
            {
                dt = dt.AddDays(-1);
            }
            return dt;
        }

        #endregion
    }
}
