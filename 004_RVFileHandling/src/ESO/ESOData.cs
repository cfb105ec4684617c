/*
 * Parses the data section of an ESO results file, one line at a time, into time records and value
 * records for each environment, grouped by reporting frequency. The first field of each line
 * chooses the path. Small reserved numbers start an environment or a time stamp of a given
 * frequency. Any other number is a dictionary id, and its value attaches to the most recent time
 * stamp. Counters, the current frequency, deferred time-stamp fields and daylight-saving state
 * carry over from line to line, so lines must be fed in file order. ProcessPrecisionData reads
 * Environments, so it produces values only after environment lines have been parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace RVFileHandling.ESO {
    /// <summary>
    /// One instance serves one load. Nothing resets the environment counter, the DST state or the
    /// result lists, so feeding a second file appends to the first.
    /// </summary>
    internal class ESOData {
        /// <summary>
        /// Frequency of the most recent time-stamp line, used to route value lines.
        /// TimestepOrHourly stays undecided until a value line's dictionary entry says which of the
        /// two it is.
        /// </summary>
        private enum IntervalType {
            None       = 0,
            TimestepOrHourly = 1,
            Daily      = 2,
            Monthly    = 3,
            Annual     = 4,
            RunPeriod  = 5
        }

        private int _currentEnvironment;
        /// <summary>
        /// Environment ids start at 1 and only grow, so each is unique within one load and matches
        /// EnvironmentId on every time and result record.
        /// </summary>
        private int _environmentIndex = 1;
        private IntervalType _currentIntervalType;
        /// <summary>
        /// Per-frequency ids of the latest time record in the current environment. Each Create
        /// method pre-increments its own counter, so the first record after an environment line
        /// gets 1, and value lines copy the current value as IntervalIndex.
        /// </summary>
        private int _timestepIndex;
        private int _hourlyIndex;
        private int _dailyIndex;
        private int _monthlyIndex;
        private int _annualIndex;
        private int _runPeriodIndex;
        /// <summary>
        /// _pending and _deferredFields hold a type-2 time-stamp line until the first value line
        /// reveals whether it is hourly or timestep. The time record is created only then, so a
        /// type-2 line with no value lines after it leaves no time record.
        /// </summary>
        private bool _pending;
        private string[] _deferredFields;
        private readonly ESODataDictionary _dataDictionary;
        /// <summary>
        /// Null until the first daily or sub-daily time record seeds it. After that it holds the
        /// last daylight-saving flag seen, kept across environments and frequencies.
        /// </summary>
        private bool? _currentDST;

        internal readonly List<EnvironmentRecord> Environments           = new List<EnvironmentRecord>();

        internal readonly List<DataTimeRecord>    TimestepTimes          = new List<DataTimeRecord>();
        internal List<DataResultRecord>           TimestepResults        = new List<DataResultRecord>();

        internal readonly List<DataTimeRecord>    HourlyTimes           = new List<DataTimeRecord>();
        internal readonly List<DataResultRecord>  HourlyResults         = new List<DataResultRecord>();

        internal readonly List<DataTimeRecord>    DailyTimes             = new List<DataTimeRecord>();
        internal List<DataResultRecord>           DailyResults           = new List<DataResultRecord>();

        internal readonly List<DataTimeRecord>    MonthlyTimes           = new List<DataTimeRecord>();
        internal List<DataResultRecord>           MonthlyResults         = new List<DataResultRecord>();

        internal readonly List<DataTimeRecord>    AnnualTimes            = new List<DataTimeRecord>();
        internal List<DataResultRecord>           AnnualResults          = new List<DataResultRecord>();

        internal readonly List<DataTimeRecord>    RunPeriodTimes         = new List<DataTimeRecord>();
        internal List<DataResultRecord>           RunPeriodResults       = new List<DataResultRecord>();

        /// <summary>
        /// Maps a dictionary id to a precision count. ProcessPrecisionData reads it and skips ids
        /// in the reserved record-type range.
        /// </summary>
        internal Dictionary<int, int>             DataPrecision          = new Dictionary<int,int>();

        /// <summary>
        /// Set when CheckDST sees the flag turn on or off. A later transition of the same kind
        /// overwrites the earlier one.
        /// </summary>
        internal UtilityClasses.IntervalDate DstStartInterval;
        internal UtilityClasses.IntervalDate DstEndInterval;

        /// <summary>
        /// This is the same dictionary object as the data dictionary's TypeIndex, taken by
        /// reference at construction. Entries the dictionary parses afterwards are therefore
        /// visible here, as long as that property is not reassigned.
        /// </summary>
        private readonly Dictionary<int, DRB.IntervalType> _typeIndex;

        public ESOData(ESODataDictionary dataDictionary) {
            _dataDictionary = dataDictionary;
            _typeIndex = dataDictionary.TypeIndex;
        }

        private void ResetIndexes() {
            _timestepIndex    = 0;
            _hourlyIndex      = 0;
            _dailyIndex       = 0;
            _monthlyIndex     = 0;
            _annualIndex      = 0;
            _runPeriodIndex   = 0;
        }

        /// <summary>
        /// Handles one data-section line and returns true only for the end marker, which is neither
        /// split nor parsed. Any parse failure shows a message box with the line number and text,
        /// then rethrows to the caller. This includes a value line whose id has no TypeIndex entry
        /// while the frequency is undecided.
        /// </summary>
        internal bool Parse(long lineNum, string line, bool hasAnnual) {
            bool result = line.Equals("End of Data");
            if(!result) {
                try {
                    // Value lines are id,value. Time-stamp lines carry their fields from index 1
                    // onward.
                    string[] fields = line.Split(new[] {','});
                    int intervalType = int.Parse(fields[0]);
                    switch(intervalType) {
                        case 1 :
                            CreateEnvironmentRecord(fields);
                            // On an environment line the counters restart, so the first time
                            // record of each environment gets Id 1. The frequency is cleared, so
                            // value lines arriving before any time stamp are ignored.
                            ResetIndexes();
                            _currentIntervalType = IntervalType.None;
                            break;
                        case 2 : // TimeStep or Hourly
                            _currentIntervalType  = IntervalType.TimestepOrHourly;
                            // Cloned so the stored fields stay independent of the array split for
                            // this line.
                            _deferredFields       = (string[])fields.Clone();
                            _pending = true;
                            break;
                        case 3 :
                            CreateDailyRecord(fields);
                            _currentIntervalType  = IntervalType.Daily;
                            break;
                        case 4 :
                            CreateMonthlyRecord(fields);
                            _currentIntervalType  = IntervalType.Monthly;
                            break;
                        case 5 :
                            CreateRunPeriodRecord(fields);
                            _currentIntervalType  = IntervalType.RunPeriod;
                            break;
                        default:
                            // Id 6 is an annual time stamp only when the info line reports annual
                            // output. Otherwise 6 falls through and is treated as a dictionary id.
                            if(intervalType == 6 && hasAnnual) {
                                CreateAnnualRecord(fields);
                                _currentIntervalType = IntervalType.Annual;
                                break;
                            }
                            // Any other leading number is a dictionary id, and its value attaches
                            // to the latest time record of the current frequency.
                            switch(_currentIntervalType) {
                                case IntervalType.None:
                                    break;
                                case IntervalType.TimestepOrHourly: {
                                    // The first value after a type-2 line decides that line's
                                    // frequency from the dictionary entry of the value's id. For
                                    // example, an id whose interval parsed as Hourly turns the
                                    // deferred line into an hourly time record with the next
                                    // hourly index.
                                    if(IsHourlyData(fields[0])) {
                                        if(_pending) {
                                            CreateHourlyRecord(_deferredFields);
                                            _pending = false;
                                        }
                                        HourlyResults.Add(new DataResultRecord {
                                            EnvironmentId = _currentEnvironment,
                                            IntervalIndex = _hourlyIndex,
                                            DataId        = int.Parse(fields[0]),
                                            Value         = double.Parse(fields[1], CultureInfo.InvariantCulture)
                                        });
                                    } else {
                                        if(_pending) {
                                            CreateTimeStepRecord(_deferredFields);
                                            _pending = false;
                                        }
                                        TimestepResults.Add(new DataResultRecord {
                                            EnvironmentId = _currentEnvironment,
                                            IntervalIndex = _timestepIndex,
                                            DataId        = int.Parse(fields[0]),
                                            Value         = double.Parse(fields[1], CultureInfo.InvariantCulture)
                                        });
                                    }
                                    break;
                                }
                                case IntervalType.Daily:
                                    DailyResults.Add(new DataResultRecord{
                                        EnvironmentId = _currentEnvironment,
                                        IntervalIndex = _dailyIndex,
                                        DataId        = int.Parse(fields[0]),
                                        Value         = double.Parse(fields[1], CultureInfo.InvariantCulture)
                                    });
                                    break;
                                case IntervalType.Monthly:
                                    MonthlyResults.Add(new DataResultRecord{
                                        EnvironmentId = _currentEnvironment,
                                        IntervalIndex = _monthlyIndex,
                                        DataId        = int.Parse(fields[0]),
                                        Value         = double.Parse(fields[1], CultureInfo.InvariantCulture)
                                    });
                                    break;
                                case IntervalType.Annual:
                                    AnnualResults.Add(new DataResultRecord{
                                        EnvironmentId = _currentEnvironment,
                                        IntervalIndex = _annualIndex,
                                        DataId        = int.Parse(fields[0]),
                                        Value         = double.Parse(fields[1], CultureInfo.InvariantCulture)
                                    });
                                    break;
                                case IntervalType.RunPeriod:
                                    RunPeriodResults.Add(new DataResultRecord{
                                        EnvironmentId = _currentEnvironment,
                                        IntervalIndex = _runPeriodIndex,
                                        DataId        = int.Parse(fields[0]),
                                        Value         = double.Parse(fields[1], CultureInfo.InvariantCulture)
                                    });
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                            break;
                    }
                } catch {
                    // The line number counts every line of the file, including the info and
                    // dictionary lines, so it matches the position in the file.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Failed to process line");
                    sb.AppendLine();
                    sb.AppendFormat("Line number : {0}", lineNum);
                    sb.AppendLine();
                    sb.AppendLine();
                    sb.AppendFormat("Line text   : {0}", line);
                    MessageBox.Show(sb.ToString(), "Failed to read ESO file", MessageBoxButtons.OK);
                    // Rethrowing keeps the original exception, so the load stops after the user
                    // has seen which line failed.
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// For every environment and every precision entry above the reserved ids, adds a
        /// run-period value holding the precision. It is stored under a synthetic dictionary id
        /// 10000 above the source id, so source id 57 gives 10057. The synthetic record is created
        /// on the first environment pass only, because later passes find it by id. A precision id
        /// missing from the dictionary throws; the exception is written to the console and
        /// rethrown.
        /// </summary>
        internal void ProcessPrecisionData(bool hasAnnual) {
            try {
                const int dataDictionaryOffset = 10000;
                int minId = hasAnnual ? 6 : 5;
                foreach(EnvironmentRecord dataEnvironment in Environments) {
                    _currentEnvironment = dataEnvironment.Id;
                    foreach(int dataDictionaryId in DataPrecision.Keys) {
                            // Ids up to 5, or up to 6 with annual output, are record-type markers
                            // rather than dictionary entries.
                            if(dataDictionaryId <= minId) {
                                continue;
                            }
                            int precision = DataPrecision[dataDictionaryId];
                            DataDictionaryRecord dataDictionaryRecord = _dataDictionary.GetDataDictionaryRecord(dataDictionaryId);
                            int id = dataDictionaryOffset + dataDictionaryRecord.Id;
                            if(_dataDictionary.GetDataDictionaryRecord(id) == null) {
                                string reportType = "Precision: " + dataDictionaryRecord.ReportType;
                                // The copy keeps the source's other properties but is relabelled:
                                // report type prefixed with "Precision: ", a fixed area, and
                                // RunPeriod as its interval.
                                DataDictionaryRecord rec = new DataDictionaryRecord(dataDictionaryRecord) {
                                    Id          = id,
                                    ReportType  = reportType,
                                    Area        = "RV Internal: ",
                                    Fields      = dataDictionaryRecord.Fields.Replace(dataDictionaryRecord.ReportType, reportType).Replace(dataDictionaryRecord.Area, "RV Internal: "),
                                    Interval    = "RunPeriod",
                                    PostPling   = "RunPeriod"
                                };
                                _dataDictionary.AddDataDictionaryRecord(rec);
                            }
                            // IntervalIndex 1 becomes zero-based index 0 when converted, which is
                            // the first run-period interval of the environment.
                            RunPeriodResults.Add(new DataResultRecord{
                                EnvironmentId = _currentEnvironment,
                                IntervalIndex = 1,
                                DataId        = id,
                                Value         = precision
                            });
                    }
                }
            } catch(Exception e) {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Throws for ids without a TypeIndex entry, reserved ids included. Parse's catch reports
        /// the failure.
        /// </summary>
        private bool IsHourlyData(string field) {
            int intervalIndex = int.Parse(field);
            return _typeIndex[intervalIndex] == DRB.IntervalType.Hourly;
        }

        /// <summary>
        /// Reads title, latitude, longitude, time zone and elevation from fields 1 to 5 in that
        /// order, parsing numbers in invariant culture. It then makes the new id current for the
        /// time and value lines that follow.
        /// </summary>
        private void CreateEnvironmentRecord(string[] fields) {
            int fieldIndex = 1;
            Environments.Add(new EnvironmentRecord{
                Id         = _environmentIndex,
                Title      = fields[fieldIndex++],
                Latitude   = double.Parse(fields[fieldIndex++], CultureInfo.InvariantCulture),
                Longitude  = double.Parse(fields[fieldIndex++], CultureInfo.InvariantCulture),
                TimeZone   = double.Parse(fields[fieldIndex++], CultureInfo.InvariantCulture),
                Elevation  = double.Parse(fields[fieldIndex],   CultureInfo.InvariantCulture),
            });
            _currentEnvironment = _environmentIndex++;
        }

        /// <summary>
        /// Field order from index 1: day of simulation, month, day of month, DST flag, hour, start
        /// minute, end minute, day type. The DST flag is true only when the trimmed text is exactly
        /// 1.
        /// </summary>
        private void CreateHourlyRecord(string[] fields) {
            int fieldIndex = 1;
            DataTimeRecord tr;
            HourlyTimes.Add(tr = new DataTimeRecord {
                Id            = ++_hourlyIndex,
                EnvironmentId = _currentEnvironment,
                DayOfSim      = int.Parse(fields[fieldIndex++]),
                Month         = int.Parse(fields[fieldIndex++]),
                DayOfMonth    = int.Parse(fields[fieldIndex++]),
                DST           = fields[fieldIndex++].Trim().Equals("1"),
                Hour          = int.Parse(fields[fieldIndex++]),
                StartMinute   = double.Parse(fields[fieldIndex++], CultureInfo.InvariantCulture),
                EndMinute     = double.Parse(fields[fieldIndex++], CultureInfo.InvariantCulture),
                DayType       = fields[fieldIndex]
            });
            CheckDST(UtilityClasses.FrequencyType.Hourly, tr);
        }

        /// <summary>
        /// Same layout as hourly time stamps. Only the list, the counter and the frequency passed
        /// to CheckDST differ.
        /// </summary>
        private void CreateTimeStepRecord(string[] fields) {
            int fieldIndex = 1;
            DataTimeRecord tr;
            TimestepTimes.Add(tr = new DataTimeRecord {
                Id            = ++_timestepIndex,
                EnvironmentId = _currentEnvironment,
                DayOfSim      = int.Parse(    fields[fieldIndex++]),
                Month         = int.Parse(    fields[fieldIndex++]),
                DayOfMonth    = int.Parse(    fields[fieldIndex++]),
                DST           = fields[fieldIndex++].Trim().Equals("1"),
                Hour          = int.Parse(    fields[fieldIndex++]),
                StartMinute   = double.Parse( fields[fieldIndex++], CultureInfo.InvariantCulture),
                EndMinute     = double.Parse( fields[fieldIndex++], CultureInfo.InvariantCulture),
                DayType       = fields[fieldIndex]
            });
            CheckDST(UtilityClasses.FrequencyType.Timestep, tr);
        }

        /// <summary>
        /// Daily stamps end after the DST flag, so the day type is field 5.
        /// </summary>
        private void CreateDailyRecord(string[] fields) {
            int fieldIndex = 1;
            DataTimeRecord tr;
            DailyTimes.Add(tr = new DataTimeRecord {
                Id            = ++_dailyIndex,
                EnvironmentId = _currentEnvironment,
                DayOfSim      = int.Parse(    fields[fieldIndex++]),
                Month         = int.Parse(    fields[fieldIndex++]),
                DayOfMonth    = int.Parse(    fields[fieldIndex++]),
                DST           = fields[fieldIndex++].Trim().Equals("1"),
                DayType       = fields[fieldIndex]
            });
            CheckDST(UtilityClasses.FrequencyType.Daily, tr);
        }

        /// <summary>
        /// Monthly, annual and run-period stamps carry no DST flag, so they skip CheckDST.
        /// </summary>
        private void CreateMonthlyRecord(string[] fields) {
            int fieldIndex = 1;
            MonthlyTimes.Add(new DataTimeRecord {
                Id            = ++_monthlyIndex,
                EnvironmentId = _currentEnvironment,
                DayOfSim      = int.Parse(    fields[fieldIndex++]),
                Month         = int.Parse(    fields[fieldIndex])
            });
        }

        /// <summary>
        /// Annual stamps hold only the calendar year, in field 1.
        /// </summary>
        private void CreateAnnualRecord(string[] fields) {
            int fieldIndex = 1;
            AnnualTimes.Add(new DataTimeRecord {
                Id            = ++_annualIndex,
                EnvironmentId = _currentEnvironment,
                CalendarYear  = int.Parse(fields[fieldIndex])
            });
        }

        private void CreateRunPeriodRecord(string[] fields) {
            int fieldIndex = 1;
            RunPeriodTimes.Add(new DataTimeRecord {
                Id            = ++_runPeriodIndex,
                EnvironmentId = _currentEnvironment,
                DayOfSim      = int.Parse(fields[fieldIndex])
            });
        }

        /// <summary>
        /// The first record seen only sets the state. After that, an off-to-on change stores the
        /// record's date as DstStartInterval and an on-to-off change stores it as DstEndInterval;
        /// an unchanged flag does nothing. For example, hourly flags 0, 0, 1 set the start at the
        /// third record.
        /// </summary>
        private void CheckDST(UtilityClasses.FrequencyType type, DataTimeRecord record) {
            if(_currentDST.HasValue) {
                if(_currentDST.Value == false && record.DST) {
                    _currentDST = true;
                    Console.WriteLine("Daylight savings changed to {0} : Month {1}, Day {2}, Day of Sim {3}", "On", record.Month, record.DayOfMonth, record.DayOfSim);
                    DstStartInterval = GetIntervalDate(type, record);
                } else {
                    if(_currentDST.Value && record.DST != true) {
                        _currentDST = false;
                        Console.WriteLine("Daylight savings changed to {0} : Month {1}, Day {2}, Day of Sim {3}", "Off", record.Month, record.DayOfMonth, record.DayOfSim);
                        DstEndInterval = GetIntervalDate(type, record);
                    }
                }
            } else {
                _currentDST = record.DST;
            }
        }

        /// <summary>
        /// Builds the date of a DST change. The hour is made zero-based (hour 1 becomes 0) and the
        /// minutes are truncated to int. Daily dates omit time of day. Other types give null, but
        /// CheckDST is only called for timestep, hourly and daily records.
        /// </summary>
        private UtilityClasses.IntervalDate GetIntervalDate(UtilityClasses.FrequencyType type, DataTimeRecord record) {
            UtilityClasses.IntervalDate result = null;

            switch(type) {
                case UtilityClasses.FrequencyType.Timestep :
                    result = new UtilityClasses.IntervalDate(type, record.DayOfSim, record.Month, record.DayOfMonth, record.DST ? 1 : 0,
                        record.Hour - 1, (int)record.StartMinute, (int)record.EndMinute, record.DayType);
                    break;
                case UtilityClasses.FrequencyType.Hourly :
                    result = new UtilityClasses.IntervalDate(type, record.DayOfSim, record.Month, record.DayOfMonth, record.DST ? 1 : 0,
                        record.Hour - 1, (int)record.StartMinute, (int)record.EndMinute, record.DayType);
                    break;
                case UtilityClasses.FrequencyType.Daily :
                    result = new UtilityClasses.IntervalDate(type, record.DayOfSim, record.Month, record.DayOfMonth,
                        record.DST ? 1 : 0, record.DayType);
                    break;
            }

            return result;
        }
    }
}
