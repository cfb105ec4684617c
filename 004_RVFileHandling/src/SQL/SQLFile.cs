/*
 * Loads an SQLite results file into SQLData and converts it to DRB files, one per environment
 * period. Load opens the database and reads the data dictionary. It then reads each period's
 * intervals frequency by frequency, tracking DST for the three finest, and attaches every result
 * row to its interval, reporting progress from 0 to 40. ConvertToDRB then walks each period: for
 * each of six frequencies it adds one interval record per interval, then one variable per result
 * tagged with its interval's position, reporting from 40 to 80. Load must run before ConvertToDRB,
 * and both share the progress counters. Both return early once cancellation is pending.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using RVFileHandling.DRB;
using RVFileHandling.ESO;
using UtilityClasses;

namespace RVFileHandling.SQL;

public class SQLFile
{
    /// <summary>
    /// Last percentage sent to the worker, so repeated values are not reported again. It starts at
    /// -1 so the first computed value is always sent.
    /// </summary>
    private int _oldProgress = -1;

    private SQLData _data;
    private string _status;
    /// <summary>
    /// Running record counter. During Load it counts dictionary items, intervals and results;
    /// ConvertToDRB resets it to count converted results.
    /// </summary>
    private int _curRecord;
    /// <summary>
    /// Denominator for progress. Load sets it from database row counts, and ConvertToDRB replaces
    /// it with the in-memory result total.
    /// </summary>
    private int _totalRecordCount;

    private int _currentProgress;
    /// <summary>
    /// Forty divided by the number of periods, using integer division: three periods give 13 each.
    /// </summary>
    private int _progressPerEnvironment;

    /// <summary>
    /// Connection string template; the database file path is substituted for {0}.
    /// </summary>
    private const string _dsn = "Data Source={0};Version=3;New=False;Compress=True;Max Pool Size=100;";

    /// <summary>
    /// Throws FileNotFoundException for a missing file. That is an IOException, so the importer
    /// reports it through its file-in-use message.
    /// </summary>
    internal void Load(System.ComponentModel.BackgroundWorker worker, string fn)
    {
        if (!File.Exists(fn))
        {
            throw new FileNotFoundException();
        }
        // The connection is disposed when Load returns, including the early cancel returns. Every
        // iterator over it is fully consumed inside this method.
        using var databaseConnection = new SQLiteConnection(string.Format(_dsn, fn));
        databaseConnection.Open();
        _data = new SQLData(databaseConnection);
        // Sums the Time, ReportData and dictionary row counts, matching the three passes below,
        // each of which advances progress once per row.
        _totalRecordCount = _data.GetSQLIntervalsCount() + _data.GetSQLResultsCount() + _data.GetSQLResultsDictionaryCount();
        SQLIntervalType[] intervalTypes =
        {
            SQLIntervalType.TimeStep,
            SQLIntervalType.Hourly,
            SQLIntervalType.Daily,
            SQLIntervalType.Monthly,
            SQLIntervalType.Annual,
            SQLIntervalType.RunPeriod
        };

        // Read the datadictionary
        _status = "Loading Data Dictionary";
        // The dictionary is read first because ResultsEnumerator looks up each result's item in
        // it.
        foreach (var record in _data.ResultsDictionaryEnumerator())
        {
            _data.ResultsDictionary.Add(record.Index, record);
            UpdateLoadProgress(worker);
            if (worker.CancellationPending)
            {
                return;
            }
        }

        _status = "Loading Interval Data";
        foreach (var env in _data.EnvironmentPeriodsEnumerator())
        {
            foreach (var intervalType in intervalTypes)
            {
                // DST switches are taken from one frequency's rows in time order, so the state
                // starts afresh for each frequency.
                _data._currentDST = null;
                // Only TimeStep, Hourly and Daily rows are passed to CheckDST below. The coarser
                // frequencies never affect the DST dates.
                foreach (var interval in _data.IntervalsEnumerator(env.Index, intervalType))
                {
                    switch (intervalType)
                    {
                        case SQLIntervalType.TimeStep:
                            env.TimeStepIntervals.Add(interval);
                            _data.CheckDST(SQLIntervalType.TimeStep, interval);
                            break;

                        case SQLIntervalType.Hourly:
                            env.HourlyIntervals.Add(interval);
                            _data.CheckDST(SQLIntervalType.Hourly, interval);
                            break;

                        case SQLIntervalType.Daily:
                            env.DailyIntervals.Add(interval);
                            _data.CheckDST(SQLIntervalType.Daily, interval);
                            break;

                        case SQLIntervalType.Monthly:
                            env.MonthlyIntervals.Add(interval);
                            break;

                        case SQLIntervalType.Annual:
                            env.AnnualIntervals.Add(interval);
                            break;

                        case SQLIntervalType.RunPeriod:
                            env.RunPeriodIntervals.Add(interval);
                            break;
                    }
                    // Every interval is indexed whatever its frequency, so results of any
                    // frequency can find it. A repeated Time index makes Add throw
                    // ArgumentException.
                    _data.IntervalsDictionary.Add(interval.Index, interval);
                    UpdateLoadProgress(worker);
                    if (worker.CancellationPending)
                    {
                        return;
                    }
                }
            }

            // A period is added only after all its frequencies have loaded, so a cancel in
            // mid-period leaves it out.
            _data.EnvironmentPeriods.Add(env);
        }

        // read results
        _status = "Loading Results Data";
        foreach (var result in _data.ResultsEnumerator())
        {
            // Results are appended to their interval in ReportData row order.
            result.IntervalTime.Results.Add(result);
            UpdateLoadProgress(worker);
            if (worker.CancellationPending)
            {
                return;
            }
        }
        if (worker.CancellationPending)
        {
            return;
        }
        // Reports exactly 40 when loading finishes, whatever the last per-row value was.
        worker.ReportProgress(Importer.ProgressLoadPercentage, "SQL Loading complete");
    }

    /// <summary>
    /// Builds one DRB file per loaded period, in list order, stopping at the next period once
    /// cancellation is pending. If a cancel hits in mid-period, CreateDRBForEnvironment returns
    /// null and that null is still added to the list.
    /// </summary>
    internal List<DRBFile> ConvertToDRB(System.ComponentModel.BackgroundWorker worker)
    {
        var files = new List<DRBFile>();

        // Determine number of data records
        int envPercent = 0;
        _curRecord = 0;
        _oldProgress = -1;
        // With no environment periods, this division throws DivideByZeroException.
        _progressPerEnvironment = Importer.ProgressConvertPercentage / _data.EnvironmentPeriods.Count;
        // The counters restart here so conversion progress runs from 40 over the in-memory result
        // total.
        _totalRecordCount = _data.GetTotalResultsCount();
        foreach (var env in _data.EnvironmentPeriods)
        {
            if (worker.CancellationPending)
            {
                break;
            }
            _currentProgress = envPercent;
            files.Add(CreateDRBForEnvironment(worker, env));
            envPercent += _progressPerEnvironment;
        }
        return files;
    }


    /// <summary>
    /// Fills one DRB file with the period's six frequencies, finest first, and returns null at the
    /// first cancel. The DST dates added at the end are the shared SQLData values, so every
    /// period's file gets the same pair.
    /// </summary>
    private DRBFile CreateDRBForEnvironment(System.ComponentModel.BackgroundWorker worker, SQLEnvironmentPeriod environment)
    {
        var drb = new DRBFile { SourceType = DRBSourceType.SQL, Environment = environment.Title };

        _status = "Processing Environment \"" + environment.Title + "\" : TimeStep results";
        Log.Add(_status + " - " +(DateTime.Now - Importer.TimeStampStart));
        ConvertIntervalData(worker, drb, SQLIntervalType.TimeStep, environment, environment.TimeStepIntervals);
        if (worker != null && worker.CancellationPending)
        {
            return null;
        }
        _status = "Processing Environment \"" + environment.Title + "\" : Hourly results";
        Log.Add(_status + " - " + (DateTime.Now - Importer.TimeStampStart));
        ConvertIntervalData(worker, drb, SQLIntervalType.Hourly, environment, environment.HourlyIntervals);
        if (worker != null && worker.CancellationPending)
        {
            return null;
        }
        _status = "Processing Environment \"" + environment.Title + "\" : Daily results";
        Log.Add(_status + " - " + (DateTime.Now - Importer.TimeStampStart));
        ConvertIntervalData(worker, drb, SQLIntervalType.Daily, environment, environment.DailyIntervals);
        if (worker != null && worker.CancellationPending)
        {
            return null;
        }
        _status = "Processing Environment \"" + environment.Title + "\" : Monthly results";
        Log.Add(_status + " - " + (DateTime.Now - Importer.TimeStampStart));
        ConvertIntervalData(worker, drb, SQLIntervalType.Monthly, environment, environment.MonthlyIntervals);
        if (worker != null && worker.CancellationPending)
        {
            return null;
        }
        _status = "Processing Environment \"" + environment.Title + "\" : Annual results";
        Log.Add(_status + " - " + (DateTime.Now - Importer.TimeStampStart));
        ConvertIntervalData(worker, drb, SQLIntervalType.Annual, environment, environment.AnnualIntervals);
        if (worker != null && worker.CancellationPending)
        {
            return null;
        }
        _status = "Processing Environment \"" + environment.Title + "\" : Run Period results";
        Log.Add(_status + " - " + (DateTime.Now - Importer.TimeStampStart));
        ConvertIntervalData(worker, drb, SQLIntervalType.RunPeriod, environment, environment.RunPeriodIntervals);
        if (worker != null && worker.CancellationPending)
        {
            return null;
        }

        drb.AddDSTTimes(_data.DSTStartInterval, _data.DSTEndInterval);
        return drb;
    }

    /// <summary>
    /// Works in two passes over the collection. The first adds an interval record for each interval
    /// in order. The second numbers the intervals from 0 in that same order and passes the position
    /// with each result, so a result is tied to the record made for its interval.
    /// </summary>
    private void ConvertIntervalData(System.ComponentModel.BackgroundWorker worker, DRBFile drb, SQLIntervalType type,
        SQLEnvironmentPeriod environment, SQLIntervalCollection intervals)
    {
        Log.Add("Before Interval Record creation - time " + (DateTime.Now - Importer.TimeStampStart));
        foreach (var interval in intervals)
        {
            if (worker.CancellationPending)
            {
                return;
            }
            CreateIntervalRecord(type, interval, drb);
        }
        Log.Add("After Interval Record creation - time " + (DateTime.Now - Importer.TimeStampStart));

        // Starts at 1 so the status text reads "1 of N" for the first result.
        long resultIndex = 1;
        var resultCount = intervals.GetResultsCount();

        Log.Add("Before Add Variables - " + (DateTime.Now - Importer.TimeStampStart));
        int intervalIndex = 0;
        foreach (var interval in intervals)
        {
            foreach (var result in interval.Results)
            {
                // Progress advances before the cancel check and before the dictionary check, so
                // results that are skipped still count toward the bar.
                UpdateConvertProgress(worker, _curRecord++, _totalRecordCount, resultIndex++, resultCount);
                if (worker.CancellationPending)
                {
                    return;
                }
                var dictionaryItem = result.DictionaryItem;
                // The dictionary item is null when the ReportData row's dictionary column is NULL.
                // Such results add no variable.
                if (dictionaryItem != null)
                {
                    drb.AddVariable(ConvertIntervalType(type), 
                        intervalIndex, dictionaryItem.Name, dictionaryItem.KeyValue, 
                        dictionaryItem.Units, dictionaryItem.ScheduleName, 
                        result.Value);
                }
            }
            intervalIndex++;
        }
        Log.Add("After Add Variables - " + (DateTime.Now - Importer.TimeStampStart));
    }

    /// <summary>
    /// None and any value outside the six known frequencies map to IntervalType.Unknown.
    /// </summary>
    private IntervalType ConvertIntervalType(SQLIntervalType intervalType)
    {
        switch (intervalType)
        {
            case SQLIntervalType.None:
                return IntervalType.Unknown;

            case SQLIntervalType.TimeStep:
                return IntervalType.TimeStep;

            case SQLIntervalType.Hourly:
                return IntervalType.Hourly;

            case SQLIntervalType.Daily:
                return IntervalType.Daily;

            case SQLIntervalType.Monthly:
                return IntervalType.Monthly;

            case SQLIntervalType.Annual:
                return IntervalType.Annual;

            case SQLIntervalType.RunPeriod:
                return IntervalType.RunPeriod;

            default:
                return IntervalType.Unknown;
        }
    }

    /// <summary>
    /// Copies only the fields that make sense for the frequency and leaves the rest at 0. For
    /// example, a TimeStep interval starting at 00:45 with Interval 15 gives startMin 45 and endMin
    /// 60. Annual intervals put Year into the simulation-days slot. The default branch throws only
    /// for None or an undefined value, since the caller passes just the six frequencies.
    /// </summary>
    private void CreateIntervalRecord(SQLIntervalType type, SQLInterval interval, DRBFile drb)
    {
        int month = 0;
        int day = 0;
        int simDays = 0;
        int hour = 0;
        int startMin = 0;
        int endMin = 0;
        int dst = 0;
        int year = 0;

        switch (type)
        {
            case SQLIntervalType.TimeStep:
            case SQLIntervalType.Hourly:
                month = interval.Month;
                day = interval.Day;
                simDays = interval.SimulationDay;
                dst = interval.DST ? 1 : 0;
                hour = interval.Hour;
                startMin = interval.Minute;
                endMin = interval.EndMinute;
                year = interval.Year;
                break;

            case SQLIntervalType.Daily:
                month = interval.Month;
                day = interval.Day;
                simDays = interval.SimulationDay;
                dst = interval.DST ? 1 : 0;
                year = interval.Year;
                break;

            case SQLIntervalType.Monthly:
                month = interval.Month;
                simDays = interval.SimulationDay;
                break;

            case SQLIntervalType.Annual:
                simDays = interval.Year;
                break;

            case SQLIntervalType.RunPeriod:
                simDays = interval.SimulationDay;
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
        drb.AddInterval(ConvertIntervalType(type), year, month, simDays, day, hour, dst, startMin, endMin);
    }



    /// <summary>
    /// Each call advances _curRecord. With 1000 records, the 500th call gives 500 * 40 / 1000 = 20.
    /// A report goes out only when this integer percentage changes, so the worker sees about 41
    /// reports in all. The product is int arithmetic and passes int.MaxValue once _curRecord
    /// exceeds about 53.6 million.
    /// </summary>
    private void UpdateLoadProgress(System.ComponentModel.BackgroundWorker worker)
    {
        // Load is 40% 
        int progress = _curRecord++ * Importer.ProgressLoadPercentage / _totalRecordCount;
        if (progress != _oldProgress)
        {
            _oldProgress = progress;
            worker.ReportProgress(progress, _status);
        }
    }

    private void UpdateConvertProgress(
        System.ComponentModel.BackgroundWorker worker, 
        long overallResultIndex, long overallResultCount, 
        long intervalResultIndex, long intervalResultCount)
    {
        // Computed in long, so large counts do not overflow. Example: 250 of 1000 results gives 40
        // + 40 * 250 / 1000 = 50.
        _currentProgress = (int) (Importer.ProgressLoadPercentage + (Importer.ProgressConvertPercentage * overallResultIndex / overallResultCount));
        if (_currentProgress == _oldProgress)
        {
            return;
        }
        _oldProgress = _currentProgress;
        // The status gains a per-frequency counter, such as "... : Hourly results : 3 of 120".
        worker.ReportProgress(_currentProgress, _status + " : " + intervalResultIndex + " of " + intervalResultCount);
    }
}

/// <summary>
/// One ReportData row, linked to its interval and dictionary item after lookup.
/// </summary>
public class SQLResult
{
    internal int Index { get; set; }
    internal double Value { get; set; }
    internal SQLInterval IntervalTime { get; set; }
    internal SQLResultDictionaryItem DictionaryItem { get; set; }
}

/// <summary>
/// One ReportDataDictionary row. KeyValue may be derived from Name and Units when the column was
/// empty.
/// </summary>
public class SQLResultDictionaryItem
{
    internal int Index { get; set; }
    internal bool IsMeter { get; set; }
    internal string Type { get; set; }
    internal string IndexGroup { get; set; }
    internal string TimeStepType { get; set; }
    internal string KeyValue { get; set; }
    internal string Name { get; set; }
    internal string ReportingFrequency { get; set; }
    internal string ScheduleName { get; set; }
    internal string Units { get; set; }
}

public class SQLIntervalCollection : List<SQLInterval>
{
    /// <summary>
    /// Total results across this collection's intervals. ConvertIntervalData shows it as the "of N"
    /// figure in its status text.
    /// </summary>
    internal int GetResultsCount()
    {
        return this.Sum(interval => interval.Results.Count);
    }
}
