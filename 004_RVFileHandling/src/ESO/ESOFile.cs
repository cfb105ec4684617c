/*
 * Loads an ESO results file on a background worker and converts it to one DRBFile per simulation
 * environment. Load walks the file as a state machine: one info line, then dictionary lines until
 * their end marker, then data lines until the data end marker, reporting progress by stream
 * position. ConvertToDRB needs a completed Load. For each environment it adds every frequency's
 * time records as intervals, then that frequency's values as variables, reporting progress by
 * results processed. Both phases share the parsed dictionary and data objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using RVFileHandling.DRB;
using UtilityClasses;

namespace RVFileHandling.ESO {
    internal class ESOFile {
        private enum ESOSection {
            Info,
            DataDictionary,
            Data,
            Complete
        }

        private readonly EsoInfo _info = new EsoInfo();
        private ESOData  _data;
        private readonly ESODataDictionary _dataDictionary = new ESODataDictionary();
        private ESOSection _section;
        /// <summary>
        /// Counts every line read, starting at 1, so error messages give the file line number.
        /// </summary>
        private long _lineNum = 1;
        /// <summary>
        /// Last reported percentage, shared by loading and conversion so that each reports only
        /// when the value changes.
        /// </summary>
        private int _oldProgress = -1;
        private readonly List<DRBFile> _drbs = new List<DRBFile>();

        public string Status { get; set; }

        /// <summary>
        /// Throws "Load incomplete" when the file ends before the data end marker or when the
        /// worker is cancelled. A cancelled load therefore also surfaces as an exception.
        /// </summary>
        internal void Load(BackgroundWorker worker, string fn) {
            _data = new ESOData(_dataDictionary);

            using(StreamReader sr = new StreamReader(fn)) {
                string line;
                long fileLength = sr.BaseStream.Length;
                while(_section != ESOSection.Complete && (line = sr.ReadLine()) != null) {
                    ProcessLine(line);
                    // Scales byte position into the load share. With a share of 40, a position
                    // halfway through the file gives 20. Position reflects what StreamReader has
                    // buffered, so it can run ahead of the line just processed.
                    int progress = (int)(((sr.BaseStream.Position * Importer.ProgressLoadPercentage) / fileLength));
                    if(progress != _oldProgress) {
                        worker.ReportProgress(progress, Status);
                        _oldProgress = progress;
                    }
                    if(worker.CancellationPending) {
                        break;
                    }
                }

                if(_section != ESOSection.Complete) {
                    throw new Exception("Load incomplete");
                }
            }
        }

        private void ProcessLine(string line) {
            switch(_section) {
                // Only the first line is treated as info; the section moves on after it regardless
                // of content.
                case ESOSection.Info:
                    _info.Parse(line);
                    _section = ESOSection.DataDictionary;
                    Status = "Loading Data Dictionary";
                    break;
                case ESOSection.DataDictionary:
                    if(_dataDictionary.Parse(line, _info.HasAnnual)) {
                        _section = ESOSection.Data;
                        Status = "Loading Interval Data";
                    }
                    break;
                case ESOSection.Data:
                    if(_data.Parse(_lineNum, line, _info.HasAnnual)) {
                        Status = "ESO Loading complete.";
                        _section = ESOSection.Complete;
                    }
                    break;
                case ESOSection.Complete:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            _lineNum++;
        }

        private int _progressPerEnvironment;
        private long _totalResultCount;
        private long _currentResultCount;
        private int _currentProgress;
        /// <summary>
        /// Returns one DRB for each environment reached before cancellation. An environment
        /// cancelled partway through contributes null.
        /// </summary>
        internal List<DRBFile> ConvertToDRB(BackgroundWorker worker) {
            int currentProgress = 0;
            // With more than 40 runs the integer division gives 0.
            _progressPerEnvironment = Importer.ProgressConvertPercentage / Math.Max(1, _data.Environments.Count);
            // Total of all values across all frequencies and environments, used as the denominator
            // in UpdateProgress. _currentResultCount rises across the whole conversion and is
            // never reset, so the conversion share goes from empty to full once over all
            // environments.
            _totalResultCount =
                 _data.TimestepResults.Count +
                 _data.HourlyResults.Count +
                 _data.DailyResults.Count +
                 _data.MonthlyResults.Count +
                 _data.RunPeriodResults.Count +
                 _data.AnnualResults.Count
            ;

            foreach(EnvironmentRecord environment in _data.Environments) {
                if(worker.CancellationPending) {
                    break;
                }
                _currentProgress = currentProgress;
                _drbs.Add(CreateDRBForEnvironment(worker, environment));
                currentProgress += _progressPerEnvironment;
            }

            return _drbs;
        }

        /// <summary>
        /// Converts the frequencies in a fixed order and returns null as soon as cancellation is
        /// seen. It then attaches the DST start and end found during parsing, which are the same
        /// for every environment.
        /// </summary>
        private DRBFile CreateDRBForEnvironment(BackgroundWorker worker, EnvironmentRecord environment) {
            DRBFile result = new DRBFile{
                SourceType = DRBSourceType.ESO,
                Environment = environment.Title
            };

            string status = "Processing Environment \"" + environment.Title + "\" : TimeStep results";
            // Each stage is logged with the time elapsed since the import's start stamp.
            Log.Add($"{status} - {DateTime.Now - Importer.TimeStampStart}");
            ConvertIntervalData(worker, result, DRB.IntervalType.TimeStep, environment, _data.TimestepTimes, _data.TimestepResults, status);
            if(worker != null && worker.CancellationPending) {
                return null;
            }

            status = "Processing Environment \"" + environment.Title + "\" : Hourly results";
            Log.Add($"{status} - {DateTime.Now - Importer.TimeStampStart}");
            ConvertIntervalData(worker, result, DRB.IntervalType.Hourly, environment, _data.HourlyTimes, _data.HourlyResults, status);
            if(worker != null && worker.CancellationPending) {
                return null;
            }

            status = "Processing Environment \"" + environment.Title + "\" : Daily results";
            Log.Add($"{status} - {DateTime.Now - Importer.TimeStampStart}");
            ConvertIntervalData(worker, result, DRB.IntervalType.Daily, environment, _data.DailyTimes, _data.DailyResults, status);
            if(worker != null && worker.CancellationPending) {
                return null;
            }

            status = "Processing Environment \"" + environment.Title + "\" : Monthly results";
            Log.Add($"{status} - {DateTime.Now - Importer.TimeStampStart}");
            ConvertIntervalData(worker, result, DRB.IntervalType.Monthly, environment, _data.MonthlyTimes, _data.MonthlyResults, status);
            if(worker != null && worker.CancellationPending) {
                return null;
            }

            status = "Processing Environment \"" + environment.Title + "\" : Annual results";
            Log.Add($"{status} - {DateTime.Now - Importer.TimeStampStart}");
            ConvertIntervalData(worker, result, DRB.IntervalType.Annual, environment, _data.AnnualTimes, _data.AnnualResults, status);
            if(worker != null && worker.CancellationPending) {
                return null;
            }

            status = "Processing Environment \"" + environment.Title + "\" : Run Period results";
            Log.Add($"{status} - {DateTime.Now - Importer.TimeStampStart}");
            ConvertIntervalData(worker, result, DRB.IntervalType.RunPeriod, environment, _data.RunPeriodTimes, _data.RunPeriodResults, status);
            if(worker != null && worker.CancellationPending) {
                return null;
            }

            result.AddDSTTimes(_data.DstStartInterval, _data.DstEndInterval);

            return result;
        }

        private void ConvertIntervalData(BackgroundWorker worker, DRBFile drb, DRB.IntervalType type, EnvironmentRecord environment, List<DataTimeRecord> dataTimes, List<DataResultRecord> dataResults, string status) {
            Log.Add($"Before Interval Record creation - {DateTime.Now - Importer.TimeStampStart}");
            // Intervals are added in time-record order, so the Nth interval added for this
            // environment and frequency is the record with Id N. This matches the zero-based
            // IntervalIndex - 1 used below; IntervalIndex 3 becomes 2.
            foreach(DataTimeRecord record in dataTimes.Where(dr => dr.EnvironmentId == environment.Id)) {
                if(worker.CancellationPending) {
                    return;
                }
                CreateIntervalRecord(type, record, drb);
            }

            Log.Add($"After Interval Record creation - time {DateTime.Now - Importer.TimeStampStart}");

            // Values are processed in parse order. Ids with no dictionary record are skipped,
            // while precision values resolve through their synthetic records.
            List<DataResultRecord> rows = dataResults.Where(dr => dr.EnvironmentId == environment.Id).ToList();
            long numRows = rows.Count();
            long rowNum = 1;
            Log.Add($"Before Add Variables - {DateTime.Now - Importer.TimeStampStart}");
            foreach(DataResultRecord rec in rows) {
                UpdateProgress(worker, status, _currentResultCount++, _totalResultCount, rowNum++, numRows);
                if(worker.CancellationPending) {
                    return;
                }
                DataDictionaryRecord ddRecord = _dataDictionary.GetDataDictionaryRecord(rec.DataId);
                if(ddRecord != null) {
                    string units = ddRecord.Units;
                    string reportType = ddRecord.ReportType;
                    string area = ddRecord. Area;
                    string schedule = ddRecord.Schedule;

                    // The value goes into the interval at zero-based position IntervalIndex - 1,
                    // labelled with the dictionary record's report type, area, units and schedule.
                    drb.AddVariable(type, rec.IntervalIndex - 1, reportType, area, units, schedule, rec.Value);
                }
            }
            Log.Add($"After Add Variables - {DateTime.Now - Importer.TimeStampStart}");
        }

        /// <summary>
        /// Maps the overall result position into the conversion share that follows the load share.
        /// With load 40 and convert 60, result 500 of 1000 gives 70. This is only called for
        /// existing rows, so the total is never zero here.
        /// </summary>
        private void UpdateProgress(BackgroundWorker worker, string status, long overallResultIndex, long overallResultCount, long intervalResultIndex, long intervalResultCount) {
            _currentProgress = (int)(Importer.ProgressLoadPercentage + ((Importer.ProgressConvertPercentage * overallResultIndex) / overallResultCount));
            if(_currentProgress != _oldProgress) {
                _oldProgress = _currentProgress;
                worker.ReportProgress(_currentProgress, $"{status} : {intervalResultIndex} of {intervalResultCount}");
            }
        }

        /// <summary>
        /// Fields the frequency lacks stay 0, and year is the base year only for timestep, hourly
        /// and daily intervals. The hour is made zero-based, minutes are truncated, and annual
        /// intervals carry the calendar year in the day-of-simulation slot.
        /// </summary>
        private void CreateIntervalRecord(DRB.IntervalType type, DataTimeRecord row, DRBFile drb) {
            int month      = 0;
            int day        = 0;
            int dayOfSim   = 0;
            int hour       = 0;
            int startMin   = 0;
            int endMin     = 0;
            int year       = 0;
            int dst        = 0;

            switch(type) {
                case DRB.IntervalType.TimeStep :
                case DRB.IntervalType.Hourly :
                    month       = row.Month;
                    day         = row.DayOfMonth;
                    dayOfSim    = row.DayOfSim;
                    dst         = row.DST ? 1 : 0;
                    hour        = row.Hour - 1;
                    startMin    = (int)row.StartMinute;
                    endMin      = (int)row.EndMinute;
                    year        = IntervalDate.BaseYear;
                    break;
                case DRB.IntervalType.Daily :
                    month       = row.Month;
                    day         = row.DayOfMonth;
                    dayOfSim    = row.DayOfSim;
                    dst         = row.DST ? 1 : 0;
                    year        = IntervalDate.BaseYear;
                    break;
                case DRB.IntervalType.Monthly :
                    month       = row.Month;
                    dayOfSim    = row.DayOfSim;
                    break;
                case DRB.IntervalType.Annual :
                    dayOfSim    = row.CalendarYear;
                    break;
                case DRB.IntervalType.RunPeriod :
                    dayOfSim    = row.DayOfSim;
                    break;
                // Unknown adds an interval with every field 0.
                case DRB.IntervalType.Unknown :
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }

            drb.AddInterval(type, year, month, dayOfSim, day, hour, dst, startMin, endMin);
        }
    }
}
