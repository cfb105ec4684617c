/*
 * Reads an SQLite results database into memory. It counts rows of the Time, ReportData,
 * EnvironmentPeriods and ReportDataDictionary tables, and streams each table's rows as objects
 * through lazy iterator methods. The caller must fill ResultsDictionary and IntervalsDictionary
 * before enumerating ReportData, because each result row looks up its interval and its dictionary
 * item by index in them. Environment periods own six interval collections, one per reporting
 * frequency, and each interval owns its results; the Get*ResultsCount methods sum over this tree.
 * CheckDST watches intervals fed to it in order and records the first daylight-saving start and
 * end dates.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;
using UtilityClasses;

namespace RVFileHandling.SQL
{
    /// <summary>
    /// Holds the open connection plus the lookup tables and period list built from it by
    /// SQLFile.Load.
    /// </summary>
    public class SQLData
    {
        /// <summary>
        /// Supplied by the caller. The iterator methods run their queries lazily against it, so it
        /// must stay open until every enumeration has finished.
        /// </summary>
        SQLiteConnection _con;

        /// <summary>
        /// Filled only with periods whose intervals were fully loaded. The Get*ResultsCount methods
        /// and the DRB conversion walk this list.
        /// </summary>
        internal List<SQLEnvironmentPeriod> EnvironmentPeriods { get; } = new List<SQLEnvironmentPeriod>();

        /// <summary>
        /// Maps a Time table index to its interval, across all periods and frequencies.
        /// ResultsEnumerator resolves each result's time column through it.
        /// </summary>
        internal Dictionary<int, SQLInterval> IntervalsDictionary { get; } = new Dictionary<int, SQLInterval>();

        /// <summary>
        /// Maps a ReportDataDictionary index (column 0) to its item. ResultsEnumerator resolves
        /// each result's dictionary column through it.
        /// </summary>
        internal Dictionary<int, SQLResultDictionaryItem> ResultsDictionary { get; } = new Dictionary<int, SQLResultDictionaryItem>();

        internal SQLData(SQLiteConnection con)
        {
            _con = con;
        }

        /// <summary>
        /// COUNT returns a single row, so the loop assigns once and the result stays 0 only if no
        /// row comes back. COUNT(column) skips rows where that column is NULL. The next three
        /// methods follow the same pattern for the other tables.
        /// </summary>
        internal int GetSQLIntervalsCount()
        {
            var result = 0;
            using (var cmd = new SQLiteCommand(@"SELECT COUNT(TimeIndex) FROM Time", _con))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        result = rdr.GetInt32(0);
                    }
                }
            }
            return result;
        }

        internal int GetSQLResultsCount()
        {
            var result = 0;
            using (var cmd = new SQLiteCommand(@"SELECT COUNT(ReportDataIndex) FROM ReportData", _con))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        result = rdr.GetInt32(0);
                    }
                }
            }
            return result;
        }

        internal int GetSQLEnvironmentsCount()
        {
            var result = 0;
            using (var cmd = new SQLiteCommand(@"SELECT COUNT(EnvironmentPeriodIndex) FROM EnvironmentPeriods", _con))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        result = rdr.GetInt32(0);
                    }
                }
            }
            return result;
        }

        internal int GetSQLResultsDictionaryCount()
        {
            var result = 0;
            using (var cmd = new SQLiteCommand(@"SELECT COUNT(ReportDataDictionaryIndex) FROM ReportDataDictionary", _con))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        result = rdr.GetInt32(0);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike the GetSQL* methods, this queries nothing. It sums results already attached to
        /// loaded intervals, so it returns 0 until SQLFile.Load has run its results pass.
        /// ConvertToDRB uses it as the overall progress denominator.
        /// </summary>
        internal int GetTotalResultsCount()
        {
            return GetTimeStepResultsCount() + GetHourlyResultsCount() + GetDailyResultsCount() + GetMonthlyResultsCount() +
                GetRunPeriodResultsCount() + GetAnnualResultsCount();
        }

        /// <summary>
        /// Adds up the result counts of every TimeStep interval in every loaded period. The five
        /// methods after it repeat this over the other frequency collections.
        /// </summary>
        internal int GetTimeStepResultsCount()
        {
            var result = 0;
            foreach (var environmentPeriod in EnvironmentPeriods)
            {
                foreach (var interval in environmentPeriod.TimeStepIntervals)
                {
                    result += interval.Results.Count;
                }
            }
            return result;
        }

        internal int GetHourlyResultsCount()
        {
            var result = 0;
            foreach (var environmentPeriod in EnvironmentPeriods)
            {
                foreach (var interval in environmentPeriod.HourlyIntervals)
                {
                    result += interval.Results.Count;
                }
            }
            return result;
        }

        internal int GetDailyResultsCount()
        {
            var result = 0;
            foreach (var environmentPeriod in EnvironmentPeriods)
            {
                foreach (var interval in environmentPeriod.DailyIntervals)
                {
                    result += interval.Results.Count;
                }
            }
            return result;
        }

        internal int GetMonthlyResultsCount()
        {
            var result = 0;
            foreach (var environmentPeriod in EnvironmentPeriods)
            {
                foreach (var interval in environmentPeriod.MonthlyIntervals)
                {
                    result += interval.Results.Count;
                }
            }
            return result;
        }

        internal int GetAnnualResultsCount()
        {
            var result = 0;
            foreach (var environmentPeriod in EnvironmentPeriods)
            {
                foreach (var interval in environmentPeriod.AnnualIntervals)
                {
                    result += interval.Results.Count;
                }
            }
            return result;
        }

        internal int GetRunPeriodResultsCount()
        {
            var result = 0;
            foreach (var environmentPeriod in EnvironmentPeriods)
            {
                foreach (var interval in environmentPeriod.RunPeriodIntervals)
                {
                    result += interval.Results.Count;
                }
            }
            return result;
        }

        /// <summary>
        /// Null means no interval has been seen yet for the frequency being loaded. SQLFile.Load
        /// resets it before each frequency so switches are detected within one frequency's rows.
        /// </summary>
        internal bool? _currentDST;
        /// <summary>
        /// The first interval only records its DST flag. After that, an off-to-on change sets
        /// DSTStartInterval if still unset, and an on-to-off change sets DSTEndInterval if still
        /// unset. Example with flags 0,0,1,1,0: the third interval becomes the start and the fifth
        /// the end. The state does not flip on a change whose date is already recorded, and both
        /// dates are shared by all frequencies and periods, so only the first transitions found are
        /// kept.
        /// </summary>
        internal void CheckDST(SQLIntervalType intervalType, SQLInterval interval)
        {
            if (_currentDST.HasValue)
            {
                if (_currentDST.Value == false && interval.DST && DSTStartInterval == null)
                {
                    _currentDST = true;
                    Console.WriteLine("Daylight savings changed to {0} : Month {1}, Day {2}, Day of Sim {3}", "On", 
                        interval.Month, interval.Day, interval.SimulationDay);
                    DSTStartInterval = GetIntervalDate(intervalType, interval);
                }
                else if (_currentDST.Value == true && interval.DST == false && DSTEndInterval == null)
                {
                    _currentDST = false;
                    Console.WriteLine("Daylight savings changed to {0} : Month {1}, Day {2}, Day of Sim {3}", "Off", 
                        interval.Month, interval.Day, interval.SimulationDay);
                    DSTEndInterval = GetIntervalDate(intervalType, interval);
                }
            }
            else
            {
                _currentDST = interval.DST;
            }
        }

        /// <summary>
        /// Only TimeStep, Hourly and Daily produce a date; every other frequency returns null. The
        /// date carries the simulation day, month, day, DST as 1 or 0, and the day type, with the
        /// remaining three numeric arguments zero.
        /// </summary>
        UtilityClasses.IntervalDate GetIntervalDate(SQLIntervalType intervalType, SQLInterval interval)
        {
            UtilityClasses.IntervalDate intervalDate = null;
            switch (intervalType)
            {
                case SQLIntervalType.TimeStep:
                    intervalDate = new UtilityClasses.IntervalDate(FrequencyType.Timestep, interval.SimulationDay, interval.Month, 
                        interval.Day, interval.DST ? 1 : 0, 0, 0, 0, interval.DayType);
                    break;
                case SQLIntervalType.Hourly:
                    intervalDate = new UtilityClasses.IntervalDate(FrequencyType.Hourly, interval.SimulationDay, interval.Month, 
                        interval.Day, interval.DST ? 1 : 0, 0, 0, 0, interval.DayType);
                    break;
                case SQLIntervalType.Daily:
                    intervalDate = new UtilityClasses.IntervalDate(FrequencyType.Daily, interval.SimulationDay, interval.Month, 
                        interval.Day, interval.DST ? 1 : 0, 0, 0, 0, interval.DayType);
                    break;
            }
            return intervalDate;
        }

        /// <summary>
        /// Stays null when no on-to-off switch was found. SQLFile passes it to the DRB file
        /// together with the start date.
        /// </summary>
        internal UtilityClasses.IntervalDate DSTEndInterval { get; set; }

        /// <summary>
        /// Stays null when no off-to-on switch was found.
        /// </summary>
        internal UtilityClasses.IntervalDate DSTStartInterval { get; set; }

        /// <summary>
        /// Lazily yields one object per ReportData row in the order the query returns them. The
        /// command and reader stay open until the caller finishes or disposes the enumeration.
        /// Columns are read by position: index, time index, dictionary index, value.
        /// </summary>
        internal IEnumerable<SQLResult> ResultsEnumerator()
        {
            using (var cmd = new SQLiteCommand("SELECT * FROM ReportData", _con))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            // A NULL time or dictionary column gives a null reference, and a NULL
                            // value reads as 0.0. A non-null index missing from its lookup throws
                            // KeyNotFoundException, which ends the enumeration.
                            yield return new SQLResult
                            {
                                Index = rdr.IsDBNull(0) ? -1 : rdr.GetInt32(0),
                                IntervalTime = rdr.IsDBNull(1) ? null : IntervalsDictionary[rdr.GetInt32(1)],
                                DictionaryItem = rdr.IsDBNull(2) ? null : ResultsDictionary[rdr.GetInt32(2)],
                                Value = rdr.IsDBNull(3) ? 0.0 : rdr.GetDouble(3),
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields one period per EnvironmentPeriods row, reading columns by position: index,
        /// simulation index, title, type. The interval collections start empty and are filled by
        /// SQLFile.Load.
        /// </summary>
        internal IEnumerable<SQLEnvironmentPeriod> EnvironmentPeriodsEnumerator()
        {
            using (var cmd = new SQLiteCommand(@"SELECT * FROM EnvironmentPeriods", _con))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            yield return new SQLEnvironmentPeriod
                            {
                                Index = rdr.IsDBNull(0) ? -1 : rdr.GetInt32(0),
                                SimulationIndex = rdr.IsDBNull(1) ? -1 : rdr.GetInt32(1),
                                Title = rdr.IsDBNull(2) ? string.Empty : rdr.GetString(2),
                                Type = rdr.IsDBNull(3) ? 0 : rdr.GetInt32(3),
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields one item per ReportDataDictionary row, with columns read by position. NULL text
        /// columns become empty strings, and IsMeter is true only for a non-null value above 0.
        /// </summary>
        internal IEnumerable<SQLResultDictionaryItem> ResultsDictionaryEnumerator()
        {
            using (var cmd = new SQLiteCommand(@"SELECT * FROM ReportDataDictionary", _con))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            var sqlResultDictionaryItem = new SQLResultDictionaryItem
                            {
                                Index = rdr.IsDBNull(0) ? -1 : rdr.GetInt32(0),
                                IsMeter = !rdr.IsDBNull(1) && (rdr.GetInt32(1) > 0),
                                Type = rdr.IsDBNull(2) ? string.Empty : rdr.GetString(2),
                                IndexGroup = rdr.IsDBNull(3) ? string.Empty : rdr.GetString(3),
                                TimeStepType = rdr.IsDBNull(4) ? string.Empty : rdr.GetString(4),
                                KeyValue = rdr.IsDBNull(5) ? string.Empty : rdr.GetString(5),
                                Name = rdr.IsDBNull(6) ? string.Empty : rdr.GetString(6),
                                ReportingFrequency = rdr.IsDBNull(7) ? string.Empty : rdr.GetString(7),
                                ScheduleName = rdr.IsDBNull(8) ? string.Empty : rdr.GetString(8),
                                Units = rdr.IsDBNull(9) ? string.Empty : rdr.GetString(9)
                            };

                            // Supplies a KeyValue when the column is empty, because the conversion
                            // uses it as the variable's key. A Name containing '#' gives the text
                            // between the first and second '#', so "A#B" gives "B". Otherwise Name
                            // and Units are combined, so Name "Energy" with Units "J" gives
                            // "Energy[J]".
                            if (string.IsNullOrEmpty(sqlResultDictionaryItem.KeyValue))
                            {
                                if (sqlResultDictionaryItem.Name.Contains("#"))
                                {
                                    var parts = sqlResultDictionaryItem.Name.Split('#');
                                    sqlResultDictionaryItem.KeyValue = parts[1];
                                }
                                else
                                {
                                    sqlResultDictionaryItem.KeyValue = sqlResultDictionaryItem.Name + "["
                                        + sqlResultDictionaryItem.Units + "]";
                                }
                            }

                            yield return sqlResultDictionaryItem;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Yields the Time rows of one period and one frequency. Both filter values are integers
        /// placed straight into the SQL text.
        /// </summary>
        internal IEnumerable<SQLInterval> IntervalsEnumerator(int environmentPeriodIndex, SQLIntervalType intervalType)
        {
            using (var cmd = new SQLiteCommand(@"SELECT * FROM Time " +
                       $@"WHERE IntervalType = {(int) intervalType} " +
                       $@"AND EnvironmentPeriodIndex = {environmentPeriodIndex}", _con))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            var sqlInterval = new SQLInterval
                            {
                                Index = rdr.IsDBNull(0) ? -1 : rdr.GetInt32(0),
                                Year = rdr.IsDBNull(1) ? 0 : rdr.GetInt32(1),
                                Month = rdr.IsDBNull(2) ? 0 : rdr.GetInt32(2),
                                Day = rdr.IsDBNull(3) ? 0 : rdr.GetInt32(3),
                                Hour = rdr.IsDBNull(4) ? 0 : rdr.GetInt32(4),
                                Minute = rdr.IsDBNull(5) ? 0 : rdr.GetInt32(5),
                                DST = !rdr.IsDBNull(6) && (rdr.GetInt32(6) > 0),
                                Interval = rdr.IsDBNull(7) ? 0 : rdr.GetInt32(7),
                                IntervalType = (SQLIntervalType) (rdr.IsDBNull(8) ? 0 : rdr.GetInt32(8)),
                                SimulationDay = rdr.IsDBNull(9) ? 0 : rdr.GetInt32(9),
                                DayType = rdr.IsDBNull(10) ? string.Empty : rdr.GetString(10),
                                EnvironmentPeriodIndex = rdr.IsDBNull(11) ? -1 : rdr.GetInt32(11)
                            };

                            // Rows with year, month and day all non-zero get moved from the end of
                            // their interval to its start: the stored hour and minute mark the
                            // end, and Interval is the length in minutes. Rows with any of those
                            // three at zero keep their stored values.
                            if (sqlInterval.Year != 0 && sqlInterval.Month != 0 && sqlInterval.Day != 0)
                            {
                                var timeSpan = TimeSpan.FromMinutes(sqlInterval.Interval);
                                DateTime dt;
                                // DateTime cannot hold hour 24, so 23:mm plus one hour is used.
                                // Example: Hour 24, Minute 0, Interval 60 gives midnight of the
                                // next day minus 60 minutes, which is 23:00 on the stored day.
                                if (sqlInterval.Hour == 24)
                                {
                                    dt = new DateTime(sqlInterval.Year, sqlInterval.Month, sqlInterval.Day, 23, sqlInterval.Minute, 0) + TimeSpan.FromHours(1) - timeSpan;
                                }
                                else
                                {
                                    // Example: Hour 1, Minute 0, Interval 15 gives 00:45. Hour 0
                                    // with Interval 60 on 1 January rolls back to 23:00 on 31
                                    // December, which is why Year, Month and Day are all rewritten
                                    // below.
                                    dt = new DateTime(sqlInterval.Year, sqlInterval.Month, sqlInterval.Day, sqlInterval.Hour, sqlInterval.Minute, 0) - timeSpan;
                                }
                                sqlInterval.Year = dt.Year;
                                sqlInterval.Month = dt.Month;
                                sqlInterval.Day = dt.Day;
                                sqlInterval.Hour = dt.Hour;
                                sqlInterval.Minute = dt.Minute;
                                // Replaces the stored day type with the weekday name of the
                                // shifted start date, such as "Monday".
                                sqlInterval.DayType = dt.DayOfWeek.ToString();
                            }

                            yield return sqlInterval;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// One Time table row. After shifting, Hour and Minute mark the start of the interval.
    /// </summary>
    public class SQLInterval
    {
        internal int Index { get; set; }

        internal bool DST { get; set; }

        internal string DayType { get; set; }

        internal int Year { get; set; }

        internal int Month { get; set; }

        internal int Day { get; set; }

        internal int Hour { get; set; }

        internal int Minute { get; set; }

        internal int SimulationDay { get; set; }

        /// <summary>
        /// Length of the interval in minutes, as read from column 7 and applied through
        /// TimeSpan.FromMinutes.
        /// </summary>
        internal int Interval { get; set; }

        /// <summary>
        /// Derived end minute, which can pass 59: a start at 00:45 with Interval 15 gives 60.
        /// </summary>
        internal int EndMinute { get { return Minute + Interval; } }

        internal SQLIntervalType IntervalType { get; set; }

        internal int EnvironmentPeriodIndex { get; set; }

        /// <summary>
        /// Filled by SQLFile.Load with every ReportData row that points at this interval.
        /// </summary>
        internal List<SQLResult> Results { get; } = new List<SQLResult>();
    }

    /// <summary>
    /// One EnvironmentPeriods row. SQLFile.Load sorts its Time rows into these six collections by
    /// frequency.
    /// </summary>
    public class SQLEnvironmentPeriod
    {
        internal string Title { get; set; }

        internal int Type { get; set; }

        internal int Index { get; set; }

        internal int SimulationIndex { get; set; }

        internal SQLIntervalCollection TimeStepIntervals { get; } = new SQLIntervalCollection();

        internal SQLIntervalCollection HourlyIntervals { get; } = new SQLIntervalCollection();

        internal SQLIntervalCollection DailyIntervals { get; } = new SQLIntervalCollection();

        internal SQLIntervalCollection MonthlyIntervals { get; } = new SQLIntervalCollection();

        internal SQLIntervalCollection AnnualIntervals { get; } = new SQLIntervalCollection();

        internal SQLIntervalCollection RunPeriodIntervals { get; } = new SQLIntervalCollection();
    }
}
