/*
 * Collects simulation results in memory, grouped by reporting frequency, and then writes them to
 * one binary file. Callers first call AddInterval, which returns a stable index within that
 * frequency's time list, and then call AddVariable to store a value against that index along with
 * four descriptive strings, each turned into a small integer id. Write then emits, in order, a
 * header, an offset table, two DST records, one data block per non-empty frequency and the string
 * tables. The offsets are computed from counts before any data is written, so all intervals and
 * values must be added before Write is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using UtilityClasses;
using UtilityClasses.Extensions;

namespace RVFileHandling.DRB
{
    public class DRBFile
    {
        /// <summary>
        /// Each variable in a block ends with four int string ids (Area, ReportType, Units,
        /// Schedule), which is 16 bytes; WriteVariableIndexes writes them.
        /// </summary>
        private const int StringTablePointersSize = 16;
        /// <summary>
        /// Size of the header WriteIntervalHeader writes: a 16-byte label (a one-byte length prefix
        /// plus 15 characters), three ints (12 bytes) and two runs of eight ints (64 bytes), 92 in
        /// all.
        /// </summary>
        private const int FrequencyBlockHeaderSize = 92;

        /// <summary>
        /// Each map gives a string its interned id; ids are assigned 0, 1, 2… in first-seen order
        /// by GetStringIndex.
        /// </summary>
        private readonly Dictionary<string, int> _reportTypeStrings = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _areaStrings = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _unitStrings = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _scheduleStrings = new Dictionary<string, int>();
        /// <summary>
        /// The time and result lists come in one pair per frequency; a ResultsRecord.TimeIndex is a
        /// position in the time list of the same pair.
        /// </summary>
        private readonly List<TimeRecord> _timestepTimes = new List<TimeRecord>();
        private readonly List<ResultsRecord> _timestepResults = new List<ResultsRecord>();
        private readonly List<TimeRecord> _hourlyTimes = new List<TimeRecord>();
        private readonly List<ResultsRecord> _hourlyResults = new List<ResultsRecord>();
        private readonly List<TimeRecord> _dailyTimes = new List<TimeRecord>();
        private readonly List<ResultsRecord> _dailyResults = new List<ResultsRecord>();
        private readonly List<TimeRecord> _monthlyTimes = new List<TimeRecord>();
        private readonly List<ResultsRecord> _monthlyResults = new List<ResultsRecord>();
        private readonly List<TimeRecord> _annualTimes = new List<TimeRecord>();
        private readonly List<ResultsRecord> _annualResults = new List<ResultsRecord>();
        private readonly List<TimeRecord> _runPeriodTimes = new List<TimeRecord>();
        private readonly List<ResultsRecord> _runPeriodResults = new List<ResultsRecord>();
        /// <summary>
        /// Set only for the length of Write's using block; the private Write* helpers depend on it
        /// and must not be called outside it.
        /// </summary>
        private BinaryWriter _drbOut;
        /// <summary>
        /// Byte position of the first data block: a 12-byte header, a 56-byte offset table (seven
        /// longs) and a 64-byte DST section add up to 132. WriteOffsetBlock moves it forward past
        /// each block.
        /// </summary>
        private long _currentOffset = 132;

        /// <summary>
        /// Null until AddDSTTimes is called; WriteDST writes filler words for a bound that is still
        /// null.
        /// </summary>
        private IntervalDate _dstStart;
        private IntervalDate _dstEnd;

        private string _drbFileName;

        #region Public Members
        internal string Environment { get; set; }
        internal DRBSourceType SourceType { get; set; }

        public void AddDSTTimes(IntervalDate startDST, IntervalDate endDST)
        {
            _dstStart = startDST;
            _dstEnd = endDST;
        }
        /// <summary>
        /// Maps the frequency to its time list and returns the interval's index in it;
        /// IntervalType.Unknown throws.
        /// </summary>
        public int AddInterval(IntervalType type, int year, int month, int dayOfSim, int day, int hour, int dst, int startMin, int endMin)
        {
            switch (type)
            {
                case IntervalType.TimeStep: return GetTimeIndex(_timestepTimes, month, dayOfSim, day, hour, dst, startMin, endMin);
                case IntervalType.Hourly: return GetTimeIndex(_hourlyTimes, month, dayOfSim, day, hour, dst, startMin, endMin);
                case IntervalType.Daily: return GetTimeIndex(_dailyTimes, month, dayOfSim, day, hour, dst, startMin, endMin);
                case IntervalType.Monthly: return GetTimeIndex(_monthlyTimes, month, dayOfSim, day, hour, dst, startMin, endMin);
                case IntervalType.Annual: return GetTimeIndex(_annualTimes, month, dayOfSim, day, hour, dst, startMin, endMin);
                case IntervalType.RunPeriod: return GetTimeIndex(_runPeriodTimes, month, dayOfSim, day, hour, dst, startMin, endMin);
                default: throw new Exception("Bad interval");
            }
        }

        /// <summary>
        /// Linear search on all seven fields. An exact repeat returns the existing index, so adding
        /// the same interval twice leaves one entry. Entries are never removed, so an index stays
        /// valid.
        /// </summary>
        private int GetTimeIndex(IList<TimeRecord> timesList, int month, int dayOfSim, int day, int hour, int dst, int startMin, int endMin)
        {
            var time = timesList.FirstOrDefault(
                t => t.DayOfSim == dayOfSim &&
                     t.Month == month &&
                     t.DayOfMonth == day &&
                     t.DST == dst &&
                     t.EndMin == endMin &&
                     t.StartMin == startMin &&
                     t.Hour == hour);

            if (time == null)
            {
                timesList.Add(new TimeRecord
                {
                    DayOfSim = dayOfSim,
                    Month = month,
                    DayOfMonth = day,
                    DST = dst,
                    EndMin = endMin,
                    StartMin = startMin,
                    Hour = hour
                });
                // The new record is the last element, so its index is Count - 1.
                return timesList.Count - 1;
            }

            return timesList.IndexOf(time);
        }

        /// <summary>
        /// Interns the four strings first, so a throw from the switch (Unknown type) can still
        /// leave newly added strings in the tables. A null string throws from the dictionary
        /// lookup.
        /// </summary>
        public void AddVariable(IntervalType type, int timeIndex, string reportType, string area, string unit, string schedule, double value)
        {
            var reportTypeRef = GetStringIndex(reportType, _reportTypeStrings);
            var areaRef = GetStringIndex(area, _areaStrings);
            var unitRef = GetStringIndex(unit, _unitStrings);
            var scheduleRef = GetStringIndex(schedule, _scheduleStrings);
            switch (type)
            {
                case IntervalType.TimeStep:
                    _timestepResults.Add(new ResultsRecord
                    {
                        TimeIndex = timeIndex,
                        Area = areaRef,
                        ReportType = reportTypeRef,
                        Units = unitRef,
                        Schedule = scheduleRef,
                        Value = value
                    });
                    break;
                case IntervalType.Hourly:
                    _hourlyResults.Add(new ResultsRecord
                    {
                        TimeIndex = timeIndex,
                        Area = areaRef,
                        ReportType = reportTypeRef,
                        Units = unitRef,
                        Schedule = scheduleRef,
                        Value = value
                    });
                    break;

                case IntervalType.Daily:
                    _dailyResults.Add(new ResultsRecord
                    {
                        TimeIndex = timeIndex,
                        Area = areaRef,
                        ReportType = reportTypeRef,
                        Units = unitRef,
                        Schedule = scheduleRef,
                        Value = value
                    });
                    break;

                case IntervalType.Monthly:
                    _monthlyResults.Add(new ResultsRecord
                    {
                        TimeIndex = timeIndex,
                        Area = areaRef,
                        ReportType = reportTypeRef,
                        Units = unitRef,
                        Schedule = scheduleRef,
                        Value = value
                    });
                    break;
                case IntervalType.Annual:
                    _annualResults.Add(new ResultsRecord
                    {
                        TimeIndex = timeIndex,
                        Area = areaRef,
                        ReportType = reportTypeRef,
                        Units = unitRef,
                        Schedule = scheduleRef,
                        Value = value
                    });
                    break;
                case IntervalType.RunPeriod:
                    _runPeriodResults.Add(new ResultsRecord
                    {
                        TimeIndex = timeIndex,
                        Area = areaRef,
                        ReportType = reportTypeRef,
                        Units = unitRef,
                        Schedule = scheduleRef,
                        Value = value
                    });
                    break;
                default:
                    throw new Exception("Bad interval");
            }
        }

        /// <summary>
        /// Returns the existing id, or gives a new string the next id, which equals the current
        /// count: three strings seen in the order a, b, a get ids 0, 1, 0.
        /// </summary>
        private static int GetStringIndex(string value, Dictionary<string, int> valueList)
        {
            if (!valueList.ContainsKey(value))
            {
                valueList[value] = valueList.Count;
            }
            return valueList[value];
        }

        public string Status { get; set; }
        /// <summary>
        /// Last percentage sent to the worker; progress is only reported when the rounded value
        /// changes, which keeps ReportProgress calls down.
        /// </summary>
        private int _currentProgress;
        private int _oldProgress;

        /// <summary>
        /// Total results across all frequencies and the running count written so far; both are
        /// reset in WriteIntervalData.
        /// </summary>
        private long _overallResultsCount;
        private long _overallResultsIndex;

        private int preFill;
        private int inFill;
        private int postFill;

        /// <summary>
        /// The write phase's share is scaled by the fraction of results written, added on top of
        /// the load and convert shares. For example, with a quarter of the results written, a
        /// quarter of the write share is added. It is only called from inside the results loop, so
        /// the total is at least one and the division cannot be by zero.
        /// </summary>
        private void UpdateProgress(BackgroundWorker worker, long intervalResultIndex, long intervalResultCount)
        {
            _currentProgress = (int)(Importer.ProgressLoadPercentage + Importer.ProgressConvertPercentage + (Importer.ProgressDrbWritePercentage * _overallResultsIndex / _overallResultsCount));
            if (worker != null && _currentProgress != _oldProgress)
            {
                _oldProgress = _currentProgress;
                worker.ReportProgress(_currentProgress, $@"{Status} : {intervalResultIndex} of {intervalResultCount}");
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. The steps run in a fixed order because each
        /// section's position is set by the one before it. Any exception is printed to the console
        /// and then rethrown to the caller.
        /// </summary>
        internal void Write(BackgroundWorker worker, string fn)
        {
            _drbFileName = fn;

            Status = $@"Generating DRB file {Path.GetFileName(fn)}";
            try
            {
                using (var fs = new FileStream(_drbFileName, FileMode.Create, FileAccess.ReadWrite))
                using (_drbOut = new BinaryWriter(fs))
                {
                    WriteHeader();
                    WriteOffsetBlocks();
                    WriteDST();
                    WriteIntervalData(worker, Path.GetFileName(fn));
                    // After a cancellation during WriteIntervalData the string tables are left
                    // out, and the file ends after the last data written.
                    if (worker == null || !worker.CancellationPending)
                    {
                        WriteStringTables();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        #endregion Public Members

        #region Private Members

        /// <summary>
        /// Writes 12 bytes: a four-byte int marker, the text "004" as a length-prefixed string (one
        /// length byte plus three characters), and two shorts, the first being the source type.
        /// </summary>
        private void WriteHeader()
        {
            _drbOut.Write(777143638);
            _drbOut.Write("004");
            _drbOut.Write((short) SourceType);
            _drbOut.Write((short) 0);
        }

        /// <summary>
        /// Writes six longs, one per frequency, in the order Timestep, Hourly, Daily, Monthly,
        /// RunPeriod, Annual. This order must match WriteIntervalData.
        /// </summary>
        private void WriteOffsetBlocks()
        {
            WriteOffsetBlock(_timestepResults, _timestepTimes);
            WriteOffsetBlock(_hourlyResults, _hourlyTimes);
            WriteOffsetBlock(_dailyResults, _dailyTimes);
            WriteOffsetBlock(_monthlyResults, _monthlyTimes);
            WriteOffsetBlock(_runPeriodResults, _runPeriodTimes);
            WriteOffsetBlock(_annualResults, _annualTimes);
            // The seventh long is the offset reached after all blocks, which is where
            // WriteStringTables begins.
            _drbOut.Write(_currentOffset);
        }
        /// <summary>
        /// For a frequency that has results, records where its block starts and then moves the
        /// offset forward by that block's size.
        /// </summary>
        private void WriteOffsetBlock(List<ResultsRecord> results, List<TimeRecord> times)
        {
            var numRes = results.Count;

            if (numRes > 0)
            {
                _drbOut.Write(_currentOffset);
                var numValueRecords = GetNumVariables(results);
                // For example, 3 variables over 24 hourly intervals give 92 + 3*24*8 + 3*16 = 716
                // bytes.
                _currentOffset += FrequencyBlockHeaderSize + (numValueRecords * times.Count * 8) + (numValueRecords * StringTablePointersSize);
            }
            else
            {
                // long.MinValue marks a frequency with no results; WriteSingleIntervalData writes
                // no block for it.
                _drbOut.Write(long.MinValue);
            }
        }

        private int GetNumVariables(List<ResultsRecord> results)
        {
            return GetVariablesUsed(results).Count;
        }

        /// <summary>
        /// A variable is a distinct combination of the four string ids; the count of these equals
        /// the number of groups that WriteSingleIntervalData produces.
        /// </summary>
        private IList<ResultsRecord> GetVariablesUsed(IEnumerable<ResultsRecord> results)
        {
            return
                results.DistinctBy(
                    r => new
                    {
                        r.ReportType,
                        r.Area,
                        r.Units,
                        r.Schedule
                    }).ToList();
        }


        /// <summary>
        /// Writes the start record and then the end record, each as eight fields read from
        /// IntervalDate.
        /// </summary>
        private void WriteDST()
        {
            if (_dstStart != null)
            {
                _drbOut.Write(_dstStart.DayOfSim);
                _drbOut.Write(_dstStart.Month);
                _drbOut.Write(_dstStart.DayOfMonth);
                _drbOut.Write(_dstStart.DaylightSavings);
                _drbOut.Write(_dstStart.Hour);
                _drbOut.Write(_dstStart.StartMinute);
                _drbOut.Write(_dstStart.EndMinute);
                _drbOut.Write((int) _dstStart.DayOfTheWeek);
            }
            else
            {
                // Filler for a missing start bound takes the same eight four-byte slots, so the
                // 132-byte start of the data does not move.
                for (int i = 0; i < 8; i++)
                {
                    _drbOut.Write((uint)0xd1d1d1d1);
                }
            }

            if (_dstEnd != null)
            {
                _drbOut.Write(_dstEnd.DayOfSim);
                _drbOut.Write(_dstEnd.Month);
                _drbOut.Write(_dstEnd.DayOfMonth);
                _drbOut.Write(_dstEnd.DaylightSavings);
                _drbOut.Write(_dstEnd.Hour);
                _drbOut.Write(_dstEnd.StartMinute);
                _drbOut.Write(_dstEnd.EndMinute);
                _drbOut.Write((int) _dstEnd.DayOfTheWeek);
            }
            else
            {
                // The end bound uses its own filler word, so a missing start and a missing end can
                // be told apart.
                for (int i = 0; i < 8; i++)
                {
                    _drbOut.Write((uint)0xd2d2d2d2);
                }
            }
        }

        private void WriteIntervalData(BackgroundWorker worker, string filename)
        {
            // This total is the denominator UpdateProgress uses for the overall percentage.
            _overallResultsCount = _timestepResults.Count + _hourlyResults.Count + _dailyResults.Count + _monthlyResults.Count + _runPeriodResults.Count + _annualResults.Count;
                _overallResultsIndex = 0;

                //TimeStep
                Status = $@"Generating DRB file {filename} : Writing TimeStep results";
                // The blocks follow the same frequency order as the offset table. Each label is
                // exactly 15 characters, which keeps the header at 92 bytes.
                WriteSingleIntervalData(worker, @"=== Timestep ==", _timestepResults, _timestepTimes);

                //Hourly
                Status = "Generating DRB file " + filename + " : Writing Hourly results";
                WriteSingleIntervalData(worker, @"=== Hourly ====", _hourlyResults, _hourlyTimes);

                //Daily
                Status = "Generating DRB file " + filename + " : Writing Daily results";
                WriteSingleIntervalData(worker, @"=== Daily =====", _dailyResults, _dailyTimes);

                //Monthly
                Status = "Generating DRB file " + filename + " : Writing Monthly results";
                WriteSingleIntervalData(worker, @"=== Monthly ===", _monthlyResults, _monthlyTimes);

                //RunPeriod
                Status = "Generating DRB file " + filename + " : Writing Run Period results";
                WriteSingleIntervalData(worker, @"=== Run period=", _runPeriodResults, _runPeriodTimes);

                //Annual
                Status = "Generating DRB file " + filename + " : Writing Annual results";
                WriteSingleIntervalData(worker, @"=== Annual ====", _annualResults, _annualTimes);
        }

        /// <summary>
        /// For each variable, writes one double per interval in the order the variables first
        /// appear, then writes the variables' id quadruples in the same order. A frequency with no
        /// results, or with no intervals, writes nothing.
        /// </summary>
        private void WriteSingleIntervalData(BackgroundWorker worker, string intervalStr, List<ResultsRecord> results, List<TimeRecord> times)
        {
            Log.Add($@"{Status} - {DateTime.Now - Importer.TimeStampStart}");
            if (results.Count > 0)
            {
                var numVars = GetVariablesUsed(results).Count;

                var numIntervals = times.Count;

                if (numIntervals > 0)
                {
                    WriteIntervalHeader(intervalStr, numVars, numIntervals, times[0], times[times.Count - 1]);
                    IList<ResultsRecord> varIndexes = new List<ResultsRecord>();

                    // Used only to show per-frequency progress as "i of n".
                    long overallResultsCount = times.Count*numVars;
                    long intervalResultIndex = 1;
                    // GroupBy keeps the order in which each key first appears, so the data rows
                    // and varIndexes line up one to one.
                    foreach (var resultsGroup in
                        results.GroupBy(
                            r => new
                            {
                                r.ReportType,
                                r.Area,
                                r.Units,
                                r.Schedule
                            }))
                    {
                        // Any record in the group carries the same four ids; the first one
                        // supplies them to WriteVariableIndexes.
                        varIndexes.Add(resultsGroup.ElementAt(0));

                        var curTime = 0;

                        // More results than intervals in a group means a time index repeats or the
                        // results spill past the list; this is only logged.
                        if(resultsGroup.Count() > numIntervals)
                        {
                            Console.WriteLine("Too many intervals for group {0}", resultsGroup.Count());
                        }

                        foreach (var r in resultsGroup)
                        {
                            _overallResultsIndex++;
                            UpdateProgress(worker, intervalResultIndex++, overallResultsCount);

                            // Fills each gap before a value with double.MinValue. With four
                            // intervals and values at indexes 1 and 3, the output is MinValue, v1,
                            // MinValue, v3. This gives exactly one slot per interval only when a
                            // group's TimeIndex values rise strictly.
                            for (; curTime < r.TimeIndex; curTime++)
                            {
                                preFill++;
                                _drbOut.Write(double.MinValue);
                            }
                            inFill++;
                            _drbOut.Write(r.Value);
                            curTime++;
                        }
                        // Pads after the group's last value, so every variable row ends with one
                        // slot per interval.
                        for (; curTime < times.Count; curTime++)
                        {
                            postFill++;
                            _drbOut.Write(double.MinValue);
                        }
                    }
                    WriteVariableIndexes(varIndexes);
                }
            }
        }

        /// <summary>
        /// The first and last time records are written as the range the block covers; each run is
        /// seven fields followed by an int.MinValue slot.
        /// </summary>
        private void WriteIntervalHeader(string intervalStr, int numVars, int numIntervals, TimeRecord firstTimesRow, TimeRecord lastTimesRow)
            {
            _drbOut.Write(intervalStr);
            _drbOut.Write(numVars); // 4 bytes
            _drbOut.Write(numIntervals); //4 bytes

            _drbOut.Write(8);

            _drbOut.Write(firstTimesRow.DayOfSim);//4 bytes
            _drbOut.Write(firstTimesRow.Month);//4 bytes
            _drbOut.Write(firstTimesRow.DayOfMonth);//4 bytes
            _drbOut.Write(firstTimesRow.DST);//4 bytes
            _drbOut.Write(firstTimesRow.Hour);//4 bytes
            _drbOut.Write(firstTimesRow.StartMin);//4 bytes
            _drbOut.Write(firstTimesRow.EndMin);//4 bytes
            _drbOut.Write(int.MinValue); //Placeholder for asIntervalSimIndex

            _drbOut.Write(lastTimesRow.DayOfSim);//4 bytes
            _drbOut.Write(lastTimesRow.Month);//4 bytes
            _drbOut.Write(lastTimesRow.DayOfMonth);//4 bytes
            _drbOut.Write(lastTimesRow.DST);//4 bytes
            _drbOut.Write(lastTimesRow.Hour);//4 bytes
            _drbOut.Write(lastTimesRow.StartMin);//4 bytes
            _drbOut.Write(lastTimesRow.EndMin);//4 bytes
            _drbOut.Write(int.MinValue); //Placeholder for (int) asIntervalSimIndex
            }


        /// <summary>
        /// Writes 16 bytes per variable, with the fields in the order Area, ReportType, Units,
        /// Schedule. WriteStringTables uses the same order.
        /// </summary>
        private void WriteVariableIndexes(IList<ResultsRecord> indexList)
        {
            foreach (var index in indexList)
            {
                _drbOut.Write(index.Area);
                _drbOut.Write(index.ReportType);
                _drbOut.Write(index.Units);
                _drbOut.Write(index.Schedule);
            }
        }

        private void WriteStringTables()
        {
            WriteStringTable(_areaStrings);
            WriteStringTable(_reportTypeStrings);
            WriteStringTable(_unitStrings);
            WriteStringTable(_scheduleStrings);
        }

        /// <summary>
        /// Writes the count and then each key as a length-prefixed string, in the dictionary's Keys
        /// enumeration order.
        /// </summary>
        private void WriteStringTable(Dictionary<string, int> stringList)
        {
            _drbOut.Write(stringList.Count);
            foreach (var key in stringList.Keys)
            {
                _drbOut.Write(key);
            }
        }
        #endregion Private Members
    }
}
