/*
 * Reads a DRB binary results file into per-frequency tables of result variables, and converts an
 * EnergyPlus ESO text file into a DRB file that it then loads. Reading starts in InitialiseDRB. It
 * takes the version from the header, and the matching ReadVersionN loads the six dataset offsets,
 * the four string tables and the DST dates. ReadReportVariableInfo then reads each present
 * dataset's header and its index records. The query methods work on those in-memory tables and
 * reopen the file only to fetch one variable's values. Writing makes two passes over the ESO file:
 * the first declares variables and counts intervals, InitialiseMainBlocks lays out the whole file
 * with placeholders, and the second pass in ImportESOResults seeks to and overwrites each value
 * before end dates, DST dates and string tables are filled in. Both directions share _fields,
 * _epReportCode, _currentEsoRecord and the single reader or writer field, so calls on one object
 * must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using RVFileHandling.DRB;
using UtilityClasses;
using UtilityClasses.Exceptions;
using DBUtil;

namespace DBResultsBinary
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated for COM, so COM clients reach
    /// this object through the interfaces it implements, such as IDBResultsFile.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class DBResultsFile : IDBResultsFile
    {
        #region DRB Accessors

        /// <summary>
        /// Number of frequency slots. Both _readerDatasets after a read and _writerDatasets hold
        /// this many entries, so a FrequencyType cast to int indexes them directly.
        /// </summary>
        private const int FrequencyCount = 6;
        /// <summary>
        /// InitialiseMainBlocks fills the DST start and end blocks with eight copies of these
        /// values. If no DST change is found, the marker bytes stay in the file, and the getters
        /// turn a date whose Month equals the marker into null.
        /// </summary>
        private const uint DstStartMarker = 0xD1D1D1D1;
        private const uint DstEndMarker = 0xD2D2D2D2;
        /// <summary>
        /// Selected frequency. IntervalCount, StartDate, EndDate, TimestepDate and
        /// GetVariableResults use it as the index into _readerDatasets.
        /// </summary>
        private FrequencyType _frequency;

        /// <summary>
        /// Path of the DRB file. InitialiseDRB, DumpFile and GetVariableResults open it, and
        /// ImportESOResults sets it to the output path before writing.
        /// </summary>
        public string FileName { get; set; }

        //
        // *** Interface IDBResultsFile ***
        //
        public FrequencyType Frequency
        {
            get
            {
                return _frequency;
            }
            set
            {
                _frequency = value;
            }
        }

        /// <summary>
        /// Checks only that the value lies in the enum range TimeStep..Annual. It does not check
        /// whether the file holds data for that frequency; HasResults and GetReportFreqObject do
        /// that.
        /// </summary>
        public bool FrequencyIsValid
        {
            get
            {
                return Frequency >= FrequencyType.TimeStep && Frequency <= FrequencyType.Annual;
            }
        }

        /// <summary>
        /// When true, DisplayConversionError shows a message box before it throws.
        /// </summary>
        public bool UIAvailable { get; set; }

        /// <summary>
        /// Set by InitialiseDRB from the header string, or 1 when the file does not start with the
        /// header tag.
        /// </summary>
        public int Version { get; private set; }
        

        /// <summary>
        /// The four string tables are indexed by position. Every variable record stores int indexes
        /// into them, and reader and writer both handle them in the order area, report type, unit,
        /// schedule.
        /// </summary>
        private readonly IndexedString _areas = new IndexedString();
        private readonly IndexedString _reportTypes = new IndexedString();
        private readonly IndexedString _units = new IndexedString();
        private readonly IndexedString _schedules = new IndexedString();

        /// <summary>
        /// Filled in frequency order by ReadVersionN, so the list position equals
        /// (int)FrequencyType. It holds six entries after a successful read and is empty after
        /// Close, when the properties below that index it throw.
        /// </summary>
        private readonly List<ReaderDataset> _readerDatasets = new List<ReaderDataset>();

        /// <summary>
        /// Set at the end of InitialiseDRB from the datasets in memory. It stays null if reading
        /// the file throws.
        /// </summary>
        public FrequencyType[] PossibleRFs { get; private set; }
        /// <summary>
        /// These three index the list by Frequency, so they throw ArgumentOutOfRangeException while
        /// no file is loaded.
        /// </summary>
        public int IntervalCount { get { return _readerDatasets[(int)Frequency].IntervalCount; } }
        public DateTime StartDate { get { return _readerDatasets[(int)Frequency].StartDate.StartDate; } }
        public IntervalDate EndDate { get { return _readerDatasets[(int)Frequency].EndDate; } }
        private IntervalDate _dstStart;
        private IntervalDate _dstEnd;

        public IntervalDate DstStartDate
        {
            get
            {
                // The Month is cast to uint because the marker does not fit in a signed int. A
                // date that is still all marker bytes is reported as absent, like a null date.
                return _dstStart != null ? (uint)_dstStart.Month == DstStartMarker ? null : _dstStart : null;
            }
            set
            {
                _dstStart = value;
            }
        }

        public IntervalDate DstEndDate
        {
            get
            {
                // Same rule as DstStartDate, with the end marker.
                return _dstEnd != null ? (uint)_dstEnd.Month == DstEndMarker ? null : _dstEnd : null;
            }
            set { _dstEnd = value; }
        }

        /// <summary>
        /// Returns the whole start IntervalDate of the selected dataset, while StartDate returns
        /// only its DateTime.
        /// </summary>
        public IntervalDate TimestepDate { get { return _readerDatasets[(int)Frequency].StartDate; } }
        /// <summary>
        /// Filtering removes entries, so positions in this array no longer match the stored
        /// AreaIndex values. Code that maps an index to a name uses AllAreas instead.
        /// </summary>
        public string[] Areas { get { return _areas.StringArray.ToList().Where(a=>a!="RV Internal: ").ToArray(); } } // Exclude RV_Internal here
        public string[] AllAreas { get { return _areas.StringArray; } } // Include RV_Internal here
        /// <summary>
        /// Same filtering as Areas, on exact match with "Precision: ". Stored ReportTypeIndex
        /// values refer to AllReportTypes.
        /// </summary>
        public string[] ReportTypes { get { return _reportTypes.StringArray.ToList().Where(a=>a!="Precision: ").ToArray(); } } // Exclude Precision result track
        public string[] AllReportTypes { get { return _reportTypes.StringArray; } } // Include Precision result track
        /// <summary>
        /// Units and Schedules are unfiltered, so a stored UnitIndex or ScheduleIndex can index
        /// them directly.
        /// </summary>
        public string[] Units { get { return _units.StringArray; } }
        public string[] Schedules { get { return _schedules.StringArray; } }
        public DRBSourceType SourceType { get; set; }

        /// <summary>
        /// Scans every dataset, not just the selected frequency. The flags are set in
        /// ReadReportVariableInfo when a report type name contains "CIBSE TM52".
        /// </summary>
        public bool HasTM52()
        {
            foreach (var dataset in _readerDatasets)
            {
                if (dataset.HasTM52) return true;
            }

            return false;
        }

        /// <summary>
        /// Same as HasTM52, for report type names containing "CIBSE TM59".
        /// </summary>
        public bool HasTM59()
        {
            foreach (var dataset in _readerDatasets)
            {
                if (dataset.HasTM59) return true;
            }

            return false;
        }

        /// <summary>
        /// Closes the ESO input and the DRB reader, then empties the datasets and all four string
        /// tables. Version, PossibleRFs and the DST dates are left as they were.
        /// </summary>
        public void Close()
        {
            _epInput?.Close();
            if (_resultsIn != null)
            {
                _resultsIn.Close();
                _resultsIn = null;
            }
            // A later InitialiseDRB on this object reads its file afresh.
            _readerDatasets.Clear();
            _areas.Clear();
            _reportTypes.Clear();
            _units.Clear();
            _schedules.Clear();
        }

        /// <summary>
        /// Writes a text listing of the DRB file by walking it from the start. It labels variables
        /// with the string tables already in memory, so InitialiseDRB must have loaded the same
        /// file first, or the index lookups can fail.
        /// </summary>
        public void DumpFile(string dumpFile)
        {
            _resultsIn = new BinaryReader(new FileStream(FileName, FileMode.Open, FileAccess.Read));
            try
            {
                // The header is read the same way as in InitialiseDRB: the tag, then a version
                // string, or version 1 when the tag is absent.
                _resultsIn.BaseStream.Position = 0L;
                var freqOffsets = new List<long>();
                using (TextWriter tw = new StreamWriter(new FileStream(dumpFile, FileMode.Create)))
                {
                    int version;  // NOSONAR
                    if (_resultsIn.ReadInt32() == DrbConstants.HeaderTag)
                    {
                        var major = _resultsIn.ReadString();
                        version = StrToInt32(major);
                    }
                    else
                    {
                        version = 1;
                    }
                    tw.WriteLine("***** DRB Version: {0}", version);
                    if (version == 4)
                    {
                        // Only version 4 stores an Int16 source type after the version string.
                        var sourceType = (DRBSourceType)_resultsIn.ReadInt16();
                        tw.WriteLine($"  Source File type: {sourceType}");
                    }
                    // The offset table starts at a version-dependent position: six Int64 dataset
                    // offsets, then the string table offset.
                    _resultsIn.BaseStream.Position = DrbConstants.GetOffsetForFrequencyBlock(version);
                    tw.Write("Frequency offsets: ");
                    for (var i = 0; i < FrequencyCount; i++)
                    {
                        freqOffsets.Add(_resultsIn.ReadInt64());
                        tw.Write("{0:X16}, ", freqOffsets[i]);
                    }
                    tw.WriteLine("");
                    tw.WriteLine("String tables offset: {0:X16}", _resultsIn.ReadInt64());
                    // Versions 2 and up have the two DST dates here, directly after the offset
                    // table, so the reader is already positioned on them.
                    if (version > 1)
                    {
                        var dstStart = new IntervalDate(FrequencyType.Annual, _resultsIn);
                        tw.WriteLine("***** Daylight Savings Start Date = " + dstStart);
                        var dstEnd = new IntervalDate(FrequencyType.Annual, _resultsIn);
                        tw.WriteLine("***** Daylight Savings End Date = " + dstEnd);
                    }
                    // The blocks are read one after another from the current position, not by
                    // seeking to freqOffsets; the offsets are only printed.
                    for (var i = 0; i < FrequencyCount; i++)
                    {
                        tw.WriteLine();
                        // long.MinValue is the placeholder InitialiseMainBlocks writes for a
                        // frequency that has no dataset.
                        if (freqOffsets[i] == long.MinValue)
                        {
                            tw.WriteLine("***** Report Frequency {0} was not requested", i);
                        }
                        else
                        {
                            // Kept only so the block's start can be printed.
                            var currentOffset = _resultsIn.BaseStream.Position;
                            if (version == 4)
                            {
                                // Version 4 blocks begin with the file name string that
                                // WriterDataset.WriteHeader writes.
                                _resultsIn.ReadString(); // File name
                            }
                            // Block header: variable count, interval count, and bytes per value
                            // (the writer stores 8).
                            int variableCount = _resultsIn.ReadInt32(),
                                intervalCount = _resultsIn.ReadInt32(),
                                dataSize = _resultsIn.ReadInt32();
                            tw.WriteLine("***** Report Frequency(offset={4:X}) {0}: variables={1}, intervals={2}, data size={3}", (FrequencyType)i, variableCount, intervalCount, dataSize, currentOffset);
                            var startDate = new IntervalDate(FrequencyType.Annual, _resultsIn);
                            tw.WriteLine("***** Start Date = " + startDate);
                            if (version > 1)
                            {
                                var endDate = new IntervalDate(FrequencyType.Annual, _resultsIn);
                                tw.WriteLine("***** End Date = " + endDate);
                            }
                            // Values are stored variable by variable, each with intervalCount
                            // doubles in a row. double.MinValue is the writer's fill for a slot no
                            // ESO line wrote, and is shown as MV.
                            for (var j = 0; j < variableCount; j++)
                            {
                                tw.Write("Report Variable(offset={1}) {0}:  ", j, _resultsIn.BaseStream.Position);
                                for (var k = 0; k < intervalCount; k++)
                                {
                                    var d = _resultsIn.ReadDouble();
                                    tw.Write("{0}, ", d.Equals(double.MinValue) ? "MV" : d.ToString(CultureInfo.InvariantCulture));
                                }
                                tw.WriteLine("");
                            }
                            tw.WriteLine();
                            tw.Write("String tables indexes (offset={0}): ", _resultsIn.BaseStream.Position);
                            var expandedIndexes = new Dictionary<string, List<string>>();
                            // One record per variable follows the values: area, report type and
                            // unit indexes, plus a schedule index in version 4. int.MinValue is
                            // printed when the file has no schedule index.
                            for (var k = 0; k < variableCount; k++)
                            {
                                var areaIndex = _resultsIn.ReadInt32();
                                var reportTypeIndex = _resultsIn.ReadInt32();
                                var unitIndex = _resultsIn.ReadInt32();
                                var scheduleIndex = int.MinValue;
                                if (version == 4)
                                    scheduleIndex = _resultsIn.ReadInt32();
                                tw.Write(k + "=(" + areaIndex + "," + reportTypeIndex + "," + unitIndex + ","+scheduleIndex+ "), ");
                                // Entries are grouped by the upper-cased area name, so areas that
                                // differ only in case share one group.
                                var expFieldText = k + " = " + AllReportTypes[reportTypeIndex] + "(" + Units[unitIndex] + ")";
                                var expKey = AllAreas[areaIndex].ToUpper();
                                if (!expandedIndexes.ContainsKey(expKey))
                                {
                                    expandedIndexes.Add(expKey, new List<string>());
                                }
                                expandedIndexes[expKey].Add(expFieldText);
                            }
                            tw.WriteLine("");
                            tw.WriteLine("Indexes by Area, expanded:");
                            foreach (var keyValuePair in expandedIndexes)
                            {
                                tw.WriteLine(keyValuePair.Key + ":");
                                foreach (var s in keyValuePair.Value)
                                {
                                    tw.WriteLine("\t" + s);
                                }
                            }
                            tw.WriteLine();
                        }
                    }
                    // The string tables are read from wherever the last block ended. The offset
                    // argument is only printed.
                    DumpStringTable(tw, "Area", _resultsIn.BaseStream.Position);
                    DumpStringTable(tw, "Report Type", _resultsIn.BaseStream.Position);
                    DumpStringTable(tw, "Unit", _resultsIn.BaseStream.Position);
                    DumpStringTable(tw, "Schedule", _resultsIn.BaseStream.Position);
                }
            }
            finally
            {
                _resultsIn?.Dispose();
            }
        }

        /// <summary>
        /// Resolves the three names to indexes, finds the first variable of the selected frequency
        /// matching all three (the unit is not part of the key) and reads that variable's run of
        /// doubles. It returns false, with results null, for an absent frequency or any name or
        /// combination not found.
        /// </summary>
        public bool GetVariableResults(string reportType, string area, string schedule, out double[] results)
        {
            results = null;
            if (!HasResults(Frequency))
            {
                return false;
            }
            var reportFreq = GetReportFreqObject(Frequency);
            if (reportFreq == null)
            {
                return false;
            }
            var areaIndex = _areas.GetIndex(area);
            if (areaIndex == -1)
            {
                return false;
            }
            var reportIndex = _reportTypes.GetIndex(reportType);
            if (reportIndex == -1)
            {
                return false;
            }
            // For files older than version 4 every ScheduleIndex is 0, so the schedule passed must
            // be the name at index 0, which is the empty string when the file had no schedules.
            var scheduleIndex = _schedules.GetIndex(schedule);
            if (scheduleIndex == -1)
            {
                return false;
            }
            var varIndex = reportFreq.GetIndex(areaIndex, reportIndex, scheduleIndex);
            if (varIndex == -1)
            {
                return false;
            }
            // A new reader is opened for each call, because InitialiseDRB disposes its reader once
            // loading is done.
            using (_resultsIn = new BinaryReader(new FileStream(FileName, FileMode.Open, FileAccess.Read)))
            {
                // Example: DataStart 200, varIndex 2, 8760 intervals, 8 bytes each, gives 200 + 2
                // * 8760 * 8 = 140,360.
                _resultsIn.BaseStream.Position = reportFreq.DataStart + varIndex * reportFreq.IntervalCount * reportFreq.DataSize;
                var resultsList = new List<double>();
                for (var i = 0; i < reportFreq.IntervalCount; i++)
                {
                    resultsList.Add(_resultsIn.ReadDouble());
                }
                results = resultsList.ToArray();
            }

            return true;
        }

        /// <summary>
        ///  Gets a list of areas taken from the result variables of the supplied report frequency
        /// </summary>
        /// <param name="reportFreq">Frequency of the reports from which results are extracted</param>
        /// <returns></returns>
        public string[] GetAreas(FrequencyType reportFreq)
        {
            // Returns null when the frequency has no dataset. Otherwise it returns the distinct
            // area names used by that frequency's variables, sorted with the default string
            // comparer; unlike Areas, "RV Internal: " is kept.
            var reportFreqObject = GetReportFreqObject(reportFreq);
            if (reportFreqObject == null)
            {
                return null;
            }

            var items = new List<string>();
            foreach (var item in reportFreqObject.Variables)
            {
                var area = _areas[item.AreaIndex];
                if (!items.Contains(area))
                {
                    items.Add(area);
                }
            }
            items.Sort();
            return items.ToArray();
        }

        public string[] GetReportTypes(FrequencyType reportFreq, string area, string schedule)
        {
            var reportFreqObject = GetReportFreqObject(reportFreq);
            if (reportFreqObject == null)
            {
                return null;
            }

            // A name not in the table gives index -1, which matches no variable, so the result is
            // an empty array rather than null. Report types are not de-duplicated here, unlike
            // GetSchedules.
            var areaIndex = _areas.GetIndex(area);
            var scheduleIndex = _schedules.GetIndex(schedule);            
            List<string> items = 
                reportFreqObject.Variables
                    .Where(i=>i.AreaIndex==areaIndex && i.ScheduleIndex==scheduleIndex)
                    .Select(i=>_reportTypes[i.ReportTypeIndex])
                    .ToList();
            items.Sort();
            return items.ToArray();
        }

        public string[] GetSchedules(FrequencyType reportFreq, string area)
        {
            var reportFreqObject = GetReportFreqObject(reportFreq);
            if (reportFreqObject == null)
            {
                return null;
            }

            // Distinct schedule names of the area's variables, sorted. An unknown area gives an
            // empty array.
            var areaIndex = _areas.GetIndex(area);
            List<string> items =             
                reportFreqObject.Variables
                    .Where(i=>i.AreaIndex==areaIndex)                    
                    .Select(i=>_schedules[i.ScheduleIndex])
                    .Distinct()
                    .ToList();
            items.Sort();
            return items.ToArray();
        }

        public string GetUnits(FrequencyType reportFreq, string area, string reportType)
        {
            // Returns null for an absent frequency, or the empty string when no variable has this
            // area and report type. The schedule is ignored, so the first match decides the unit.
            var reportFreqObject = GetReportFreqObject(reportFreq);
            if (reportFreqObject == null)
            {
                return null;
            }
            var areaIndex = _areas.GetIndex(area);
            var reportTypeIndex = _reportTypes.GetIndex(reportType);    
            var unit = string.Empty;
            var item = reportFreqObject.Variables.FirstOrDefault(i=>i.AreaIndex==areaIndex && i.ReportTypeIndex==reportTypeIndex);
            if (item != null)
            {
                unit = Units[item.UnitIndex];
            }
            return unit;
        }

        public void InitialiseDRB(string file)
        {
            // Replaces whatever this object held with the contents of the given file.
            FileName = file;
            InitialiseDRB();
        }

        public int GetIntervalCount(FrequencyType reportFreq)
        {
            var report = GetReportFreqObject(reportFreq);
            // Zero when the frequency has no dataset.
            return report?.IntervalCount ?? 0;
        }

        public IntervalDate GetStartDate(FrequencyType reportFreq)
        {
            var report = GetReportFreqObject(reportFreq);
            return report?.StartDate ?? null;
        }

        /// <summary>
        /// For files older than version 4 this count includes the empty name added when the file
        /// had no schedules.
        /// </summary>
        public int GetNumSchedules()
        {
            return _schedules.Count; 
        }

        /// <summary>
        /// Explicit interface member that returns the same DateTime as the public StartDate, for
        /// the selected frequency.
        /// </summary>
        DateTime IDBResultsFile.StartDate
        {
            get
            {
                return StartDate;
            }
        }

        /// <summary>
        /// This class returns metadata for E+ result variables
        /// Specifically the result id (from 0 to N), error type, area, and result units
        /// This can then be sent to a script to identify specific variables and extract the results.
        /// In this class the results are collated per frequency class.
        /// </summary>
        /// <param name="freq"></param>
        /// <returns>List of E+ result variables with their output data types, areas and units</returns>
        public List<ResultVar> GetResultsVariableLabels(FrequencyType freq)
        {
            // Throws for out-of-range values. An absent frequency has no variables read, so it
            // yields an empty list.
            if (freq < FrequencyType.TimeStep || freq > FrequencyType.Annual)
            {
                throw new Exception("Invalid frequency supplied");
            }
            var resultVarList = new List<ResultVar>();
            // The id is the variable's position in this frequency's list, the same varIndex that
            // GetVariableResults uses to find its values.
            int i = 0;
            foreach (var variable in _readerDatasets[(int) freq].Variables)
            {
                resultVarList.Add(new ResultVar()
                                      {
                                          id = i,
                                          reportType = _reportTypes[variable.ReportTypeIndex],
                                          area = _areas[variable.AreaIndex],
                                          Schedule = _schedules[variable.ScheduleIndex],
                                          unit = _units[variable.UnitIndex]
                                      });
                i++;
            }

            return resultVarList;

        }

        #endregion

        /// <summary>
        /// Loads the file named by FileName. The reader is disposed in the finally block, so a
        /// failed read leaves PossibleRFs null. PossibleRFs is computed after the file is closed
        /// because it uses only the tables in memory.
        /// </summary>
        private void InitialiseDRB()
        {
            // Whatever an earlier file loaded into this object is dropped first.
            Close();
            Version = 1;  // NOSONAR

            _resultsIn = new BinaryReader(new FileStream(FileName, FileMode.Open, FileAccess.Read));
            try
            {
                PossibleRFs = null;

                _resultsIn.BaseStream.Position = 0L;
                // The first Int32 decides the layout. Without the tag the file is treated as
                // version 1, and the seek below repositions the stream anyway.
                if (_resultsIn.ReadInt32() == DrbConstants.HeaderTag)
                {
                    // The version is stored as a length-prefixed string. A value that does not
                    // parse goes through DisplayConversionError and ends in LoadFailedException.
                    Version = StrToInt32(_resultsIn.ReadString());
                }

                if (Version == 4)
                {
                    SourceType = (DRBSourceType)_resultsIn.ReadInt16();
                }

                // Each ReadVersionN starts reading the Int64 offsets at this position.
                _resultsIn.BaseStream.Position = DrbConstants.GetOffsetForFrequencyBlock(Version);
                switch (Version)
                {
                    case 1:
                        ReadVersion1();
                        break;
                    case 2:
                        ReadVersion2();
                        break;
                    case 3:
                        ReadVersion3();
                        break;
                    case 4:
                        ReadVersion4();
                        break;
                    default:
                        throw new Exception($"Unknown DRB version ({Version})");
                }

                // Runs after the string tables are loaded, because it looks up report type names
                // to set the TM52 and TM59 flags.
                ReadReportVariableInfo(Version);
            }
            finally
            {
                _resultsIn?.Dispose();
            }

            PossibleRFs = GetPossibleReportFrequencies();
        }

        /// <summary>
        /// Version 1 has results per frequency type TimeStep to RunPeriod
        /// </summary>
        private void ReadVersion1()
        {
            // Version 1 holds offsets for the first five frequencies only. An Annual entry with
            // offset long.MinValue is appended so the list still has six entries and Annual counts
            // as absent.
            for (var i = 0; i < 5; i++)
            {
                _readerDatasets.Add(new ReaderDataset { Offset = _resultsIn.ReadInt64(), Type = (FrequencyType)i });
            }
            _readerDatasets.Add(new ReaderDataset { Offset = long.MinValue, Type = FrequencyType.Annual, DataSize = 0, IsRequired = false });

        // The Int64 after the dataset offsets is the position of the string tables.
        _resultsIn.BaseStream.Position = _resultsIn.ReadInt64();
            ReadStringTable(_areas);
            ReadStringTable(_reportTypes);
            ReadStringTable(_units);
            ReadStringTable(_schedules);
            // Versions before 4 give every variable ScheduleIndex 0, so an empty name is added
            // when the file has no schedules, to make that index resolve.
            if (_schedules.Count==0) _schedules.Add(string.Empty); // NOSONAR
        }

        /// <summary>
        /// Version 2 added the date of the DST start and end
        /// </summary>
        private void ReadVersion2()
        {
            // Same layout as version 1. The DST dates sit at a fixed offset, so the reader seeks
            // back to them after the string tables.
            ReadVersion1();
            _resultsIn.BaseStream.Position = DrbConstants.GetOffsetForDstBlock(2);
            DstStartDate = new IntervalDate(FrequencyType.Hourly, _resultsIn);
            DstEndDate = new IntervalDate(FrequencyType.Hourly, _resultsIn);
        }

        /// <summary>
        /// Version 3 adds support for annual results and migrates dst date to DST only
        /// </summary>
        private void ReadVersion3()
        {
            // Version 3 stores all six offsets, Annual included, then the string tables, then the
            // DST dates at their fixed position.
            for (var i = 0; i < FrequencyCount; i++)
            {
                _readerDatasets.Add(new ReaderDataset { Offset = _resultsIn.ReadInt64(), Type = (FrequencyType)i });
            }

            _resultsIn.BaseStream.Position = _resultsIn.ReadInt64();
            ReadStringTable(_areas);
            ReadStringTable(_reportTypes);
            ReadStringTable(_units);
            ReadStringTable(_schedules);
            if (_schedules.Count == 0) _schedules.Add(string.Empty); // NOSONAR

            _resultsIn.BaseStream.Position = DrbConstants.GetOffsetForDstBlock(3);
            DstStartDate = new IntervalDate(FrequencyType.Hourly, _resultsIn);
            DstEndDate = new IntervalDate(FrequencyType.Hourly, _resultsIn);
        }
        /// <summary>
        /// Version 4 makes all dataset file-per-processor binary compatible with serial version.
        /// </summary>
        private void ReadVersion4()
        {
            // The schedule table is not padded here, because version 4 records carry their own
            // schedule index.
            for (var i = 0; i < FrequencyCount; i++)
            {
                _readerDatasets.Add(new ReaderDataset { Offset = _resultsIn.ReadInt64(), Type = (FrequencyType)i });
            }

            _resultsIn.BaseStream.Position = _resultsIn.ReadInt64();
            ReadStringTable(_areas);
            ReadStringTable(_reportTypes);
            ReadStringTable(_units);
            ReadStringTable(_schedules);

            _resultsIn.BaseStream.Position = DrbConstants.GetOffsetForDstBlock(4);
            DstStartDate = new IntervalDate(FrequencyType.Hourly, _resultsIn);
            DstEndDate = new IntervalDate(FrequencyType.Hourly, _resultsIn);
        }

        /// <summary>
        /// The table is a count followed by that many length-prefixed strings, read from the
        /// current position.
        /// </summary>
        private void DumpStringTable(TextWriter output, string name, long offset)
        {
            output.WriteLine();
            output.WriteLine("***** " + name + " string table(offset={0}):", offset);
            var length = _resultsIn.ReadInt32();
            for (var i = 0; i < length; i++)
            {
                output.WriteLine("{0}: \"{1}\"", i, _resultsIn.ReadString());
            }
        }

        private FrequencyType[] GetPossibleReportFrequencies()
        {
            // get the required (not 'null') data
            var reportFrequencies = _readerDatasets.Where(rf => rf.IsRequired).Select(rf => rf.Type);

            // A frequency is listed only if its dataset has an offset and at least one variable
            // outside "RV Internal: ". For example, an Hourly dataset with only RV Internal
            // variables, or with no variables at all, is left out.
            IList<FrequencyType> items = new List<FrequencyType>();

            foreach (var frequency in reportFrequencies)
            {
                // Now check that a dataset with only RV Internal results is excluded.
                // The first non-RV Internal variable encountered sets the count to 1
                int count = 0;
                foreach (var variable in _readerDatasets[(int)frequency].Variables)
                {
                    if (!AllAreas[variable.AreaIndex].Equals("RV Internal: "))
                    {
                        count++;
                        break;
                    }
                }

                // If no non-RV_Internal variables have been encountered the set is omitted
                if (count != 0)
                {
                    items.Add(frequency);
                }
            }

            return items.ToArray();
        }

        private bool HasResults(FrequencyType freq)
        {
            // long.MinValue is the placeholder written for a frequency with no dataset.
            return _readerDatasets[(int)freq].Offset != long.MinValue;
        }

        /// <summary>
        /// For each present dataset it seeks to the dataset's offset, reads the header, remembers
        /// where the values start, skips past them and reads one index record per variable. For
        /// example, 3 variables x 8760 intervals x 8 bytes means the index records start 210,240
        /// bytes after DataStart.
        /// </summary>
        private void ReadReportVariableInfo(int version)
        {
            foreach (var reportFreq in _readerDatasets.Where(dataSet => dataSet.IsRequired))
            {
                _resultsIn.BaseStream.Position = reportFreq.Offset;
                if (version == 4)
                {
                    _resultsIn.ReadString(); // File name, not needed
                }
                reportFreq.ResultVariableCount = _resultsIn.ReadInt32();
                reportFreq.IntervalCount = _resultsIn.ReadInt32();
                reportFreq.DataSize = _resultsIn.ReadInt32();
                // The interval count is copied onto both dates after they are read from the
                // stream.
                reportFreq.StartDate = new IntervalDate(reportFreq.Type, _resultsIn) { IntervalCount = reportFreq.IntervalCount };
                if (version > 1)
                {
                    reportFreq.EndDate = new IntervalDate(reportFreq.Type, _resultsIn) { IntervalCount = reportFreq.IntervalCount };
                }
                // GetVariableResults computes a variable's position from this value.
                reportFreq.DataStart = _resultsIn.BaseStream.Position;
                // Skip the result values to reach the variable indexes
                _resultsIn.BaseStream.Position = reportFreq.DataStart + reportFreq.ResultVariableCount * reportFreq.IntervalCount * reportFreq.DataSize;
                for (var k = 0; k < reportFreq.ResultVariableCount; k++)
                {
                    var variable = new ResultsVariable
                    {
                        AreaIndex = _resultsIn.ReadInt32(),
                        ReportTypeIndex = _resultsIn.ReadInt32(),
                        UnitIndex = _resultsIn.ReadInt32(),
                        ScheduleIndex = (version >= 4) ? _resultsIn.ReadInt32() : 0
                    };
                    reportFreq.Variables.Add(variable);
                    // A substring match on the report type name, so any report type containing the
                    // text sets the flag for this dataset.
                    if (AllReportTypes[variable.ReportTypeIndex].Contains("CIBSE TM59"))
                    {
                        reportFreq.HasTM59 = true;
                    }

                    if (AllReportTypes[variable.ReportTypeIndex].Contains("CIBSE TM52"))
                    {
                        reportFreq.HasTM52 = true;
                    }
                }
            }
        }

        /// <summary>
        /// Appends to what the table already holds, so the tables have to be empty first; Close,
        /// called at the start of InitialiseDRB, clears them.
        /// </summary>
        private void ReadStringTable(IndexedString table)
        {
            var length = _resultsIn.ReadInt32();
            for (var i = 0; i < length; i++)
            {
                table.Add(_resultsIn.ReadString());
            }
        }

        /// <summary>
        /// Returns null for a frequency without a dataset. It throws when no file is loaded, since
        /// the list is then empty.
        /// </summary>
        private ReaderDataset GetReportFreqObject(FrequencyType freq)
        {
            var reportFreqObject = _readerDatasets[(int)freq];
            return reportFreqObject.IsRequired ? reportFreqObject : null;
        }


        #region DRB Write

        /// <summary>
        /// One frequency's block as read from a file: its offset, header values, where its values
        /// start and its variable index records.
        /// </summary>
        private class ReaderDataset : DatasetBase
        {
            public ReaderDataset()
            {
                Variables = new List<ResultsVariable>();
            }

            public int DataSize { get; set; }
            public long DataStart { get; set; }

            /// <summary>
            /// Presence follows only from the offset: long.MinValue means the file has no block for
            /// this frequency.
            /// </summary>
            public override bool IsRequired => Offset != long.MinValue;

            public FrequencyType Type { get; set; }
            public List<ResultsVariable> Variables { get; private set; }
            public bool HasTM52 { get; set; }
            public bool HasTM59 { get; set; }

            /// <summary>
            /// Linear search that returns the first variable matching all three indexes, or -1. The
            /// unit index is not compared.
            /// </summary>
            public int GetIndex(int area, int reportType, int schedule)
            {
                for (var i = 0; i < Variables.Count; i++)
                {
                    if (Variables[i].AreaIndex == area
                        && Variables[i].ReportTypeIndex == reportType
                        && Variables[i].ScheduleIndex == schedule)
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// This class specific to writing from ESO files
        /// </summary>
        private class WriterDataset : DatasetBase
        {
            #region Variables

            /// <summary>
            /// Eight Int32 copies of these markers reserve room for the start and end dates in the
            /// block header. WriteStartDate and WriteEndDate overwrite them later through the saved
            /// offsets.
            /// </summary>
            private const int StartDateMarker = 0x53535353;
            private const int EndDateMarker = 0x45454545;

            /// <summary>
            /// Variables keyed by ESO report code. _resultIds keeps the order of declaration, and a
            /// variable's position in it is where its values sit in the block.
            /// </summary>
            readonly Dictionary<int, WriterResultsVariable> _resultsVariables =
                new Dictionary<int, WriterResultsVariable>();

            readonly List<int> _resultIds = new List<int>();

            #endregion

            /// <summary>
            /// IntervalCount stays int.MinValue until the counting pass sets it. Offset stays
            /// long.MinValue unless WriteHeader runs, so an unwritten block leaves the absent
            /// marker in the offset table. CurrentInterval starts at -1 so the first timestamp line
            /// raises it to 0, which IsFirstInterval detects.
            /// </summary>
            public WriterDataset()
            {
                IntervalCount = int.MinValue;  // NOSONAR
                Offset = long.MinValue;        // NOSONAR
                CurrentInterval = -1;          // NOSONAR
            }

            #region Properties

            /// <summary>
            /// Stream positions of the reserved date areas, recorded by WriteHeader.
            /// </summary>
            private long StartDateOffset { get; set; }
            private long EndDateOffset { get; set; }

            /// <summary>
            /// A block is written only when the counting pass found at least one interval for this
            /// frequency.
            /// </summary>
            public override bool IsRequired => IntervalCount > 0;

            public bool IsFirstInterval => CurrentInterval == 0;

            public int CurrentInterval { get; set; }
            public long ResultsOffset { get; private set; }

            public override int ResultVariableCount => _resultIds.Count;

            #endregion

            #region Methods

            /// <summary>
            /// Maps a position in declaration order to its variable; InitialiseMainBlocks uses this
            /// to write the index records in that order.
            /// </summary>
            public WriterResultsVariable GetResultByIndex(int index)
            {
                return _resultsVariables[_resultIds[index]];
            }

            /// <summary>
            /// Maps an ESO report code to its position in the block. The code must have been
            /// declared for this frequency, or the dictionary throws KeyNotFoundException.
            /// </summary>
            public int GetResultIndex(int reportCode)
            {
                return _resultsVariables[reportCode].EPlusIndex;
            }

            /// <summary>
            /// The new variable's position is the count after appending, minus one; for the first
            /// variable added it is 0.
            /// </summary>
            public void Add(int reportCode, int areaId, int reportTypeId, int unitId, int scheduleId, int dataFieldsExpected)
            {
                _resultIds.Add(reportCode);
                var variable = new WriterResultsVariable(_resultIds.Count - 1, areaId, reportTypeId, unitId, scheduleId, dataFieldsExpected);
                _resultsVariables.Add(reportCode, variable);
            }

            #region Writers

            /// <summary>
            /// Writes the date into the reserved area and restores the stream position, so it can
            /// be called in the middle of writing values. It does nothing while StartDate is null.
            /// </summary>
            public void WriteStartDate(BinaryWriter bw)
            {
                if (StartDate != null)
                {
                    var saveOffset = bw.BaseStream.Position;
                    bw.BaseStream.Position = StartDateOffset;
                    StartDate.Write(bw);
                    bw.BaseStream.Position = saveOffset;
                }
            }

            /// <summary>
            /// Same pattern as WriteStartDate, for the end date. It is called once after the last
            /// line, when EndDate holds the final interval.
            /// </summary>
            public void WriteEndDate(BinaryWriter bw)
            {
                if (EndDate != null)
                {
                    var saveOffset = bw.BaseStream.Position;
                    bw.BaseStream.Position = EndDateOffset;
                    EndDate.Write(bw);
                    bw.BaseStream.Position = saveOffset;
                }
            }

            /// <summary>
            /// Block layout, in the order the version 4 reader reads it: file name, variable count,
            /// interval count, value size 8, start date area, end date area. ResultsOffset is where
            /// the values begin. Interval count and variables must be known before this is called.
            /// </summary>
            public void WriteHeader(BinaryWriter bw, string fileName)
            {
                Offset = bw.BaseStream.Position;
                bw.Write(fileName);
                bw.Write(_resultIds.Count);
                bw.Write(IntervalCount);
                bw.Write(8);
                StartDateOffset = bw.BaseStream.Position;
                for (var i = 0; i < 8; i++)
                {
                    bw.Write(StartDateMarker);
                }
                EndDateOffset = bw.BaseStream.Position;
                for (var i = 0; i < 8; i++)
                {
                    bw.Write(EndDateMarker);
                }
                ResultsOffset = bw.BaseStream.Position;
            }

            #endregion

            #endregion
        }
        #endregion

        #region ESO  Read

        /// <summary>
        /// ESO report code to frequency slot, filled while the data dictionary is parsed. Both
        /// passes use it to send a value line to its dataset.
        /// </summary>
        private readonly Dictionary<int, EsoHeaderRecord> _headerRecords = new Dictionary<int, EsoHeaderRecord>();

        /// <summary>
        /// The names accepted as an interval in the data dictionary. Membership is checked by name,
        /// and the name is then parsed as FrequencyType to give the slot.
        /// </summary>
        private enum AllowedFrequencyTypes
        {
            TimeStep, Hourly, Daily, Monthly, RunPeriod, Annual
        }
        
        /// <summary>
        /// One writer dataset per frequency, created anew at the start of each counting pass.
        /// </summary>
        private readonly WriterDataset[] _writerDatasets = new WriterDataset[FrequencyCount];


        /// <summary>
        /// A declared variable with its indexes into the string tables.
        /// </summary>
        private class WriterResultsVariable : ResultsVariable
        {
            public WriterResultsVariable(int eplusIndex, int areaId, int reportTypeId, int unitId, int scheduleId, int expectedFields)
            {
                EPlusIndex = eplusIndex;
                AreaIndex = areaId;
                ReportTypeIndex = reportTypeId;
                UnitIndex = unitId;
                ScheduleIndex = scheduleId;
                ExpectedFields = expectedFields;
            }

            /// <summary>
            /// The variable's position within its frequency block, not the ESO report code.
            /// </summary>
            public int EPlusIndex { get; private set; }

            private int ExpectedFields { get; set; }

        }

        /// <summary>
        /// What the data dictionary said about one report code: the frequency slot its values
        /// belong to.
        /// </summary>
        private class EsoHeaderRecord
        {
            public int Interval { get; set; }
        }


        // ReSharper disable once InconsistentNaming
        public void ImportESOResults(string inFile)
        {
            // The output is the name Disc.GetFileNameWithoutExtension gives for inFile, plus
            // ".drb", in inFile's directory. A null directory becomes "", which gives a relative
            // path.
            var path = Path.GetDirectoryName(inFile);
            var outFile = Disc.GetFileNameWithoutExtension(inFile) + ".drb";
            
            ImportESOResults(inFile, Path.Combine(path??"", outFile));
        }

        /// <summary>
        /// Load results from an EnergyPlus-format ESO file.
        /// </summary>
        /// <param name="inFile"></param>
        /// <param name="outFile"></param>
        // ReSharper disable once InconsistentNaming
        public void ImportESOResults(string inFile, string outFile)
        {
            // Nothing of an earlier file read or converted by this object goes into this one.
            Close();
            // DST bounds found by an earlier import are cleared so they are not written into this
            // file.
            _dstStartInterval = null;
            _dstEndInterval = null;
            FileName = outFile;
            // Order: count intervals and parse the dictionary, lay out the file, fill values line
            // by line, then write end dates, DST dates and string tables. Last, the finished file
            // is loaded back.
            try
            {
                _epInput = new StreamReader(inFile, Encoding.Default);
            }
            catch (Exception ex)
            {
                // Any failure to open the input becomes a plain Exception whose message carries
                // the original one.
                throw new Exception("Failed to open file '" + inFile + "' message is: " + ex.Message);
            }
            try
            {
                // The line counter is used in conversion error messages.
                _currentEsoLine = 0;                
                // Leaves the reader on the line after the data dictionary end, with interval
                // counts and variables set in _writerDatasets.
                InitialiseThisFromESO();

                using (var fs = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    _resultsOut = new BinaryWriter(fs);
                    try
                    {
                        var hasPrecision = false;
                        string[] firstResult = null;


                        // Every block, placeholder and offset is written before any value, so the
                        // loop below only seeks and overwrites.
                        InitialiseMainBlocks();

                        try
                        {
                            while (ReadNextMainLine())
                            {
                                // The first field of each data line is either a timestamp code or
                                // a variable's report code.
                                var code = StrToInt32(_fields[0]); // This is the EPlus report index
                                WriterDataset wd;
                                switch (code)
                                {
                                    case 1: // No output for this code
                                        // After this the frequency is -1. GetIntervalDate throws
                                        // for it if a date is then built from a precision line.
                                        _epReportCode = -1; // N/A
                                        break;
                                    case 2: // This has precision info - allows interpolation
                                        hasPrecision = true;
                                        // The line is copied because _fields is replaced on the
                                        // next read. The next variable line uses it as its
                                        // timestamp and counts as a new interval.
                                        firstResult = (string[])_fields.Clone();
                                        break;
                                    case 3:
                                    case 4:
                                    case 5: // These are all standard output intervals
                                        // Timestamp codes map to slot code - 1, so code 4 selects
                                        // slot 3. CurrentInterval is raised before the dates are
                                        // taken, so the first timestamp becomes interval 0.
                                        _epReportCode = code - 1;
                                        wd = _writerDatasets[_epReportCode];
                                        wd.IsRequired = true;
                                        wd.CurrentInterval++;
                                        UpdateStartEndDates(wd, _fields);
                                        break;
                                    case 0: // It will never be 0
                                        break;
                                    default: // This is a result value for a variable declared in the header
                                        // Code 6 is an annual timestamp only when the header
                                        // reported version 8.9 or later. Otherwise 6 is an
                                        // ordinary variable code.
                                        if (_hasAnnual && code == 6)
                                        {
                                            _epReportCode = code - 1; // Allow annual, not supported by EPlus                                        
                                            wd = _writerDatasets[_epReportCode];
                                            wd.IsRequired = true;
                                            wd.CurrentInterval++;
                                            UpdateStartEndDates(wd, _fields);
                                        }
                                        else
                                        {
                                            // _epReportCode now holds the variable's frequency
                                            // slot, which GetIntervalDate relies on. The value
                                            // lands in the interval set by the most recent
                                            // timestamp line of that frequency.
                                            _epReportCode = _headerRecords[code].Interval;
                                            wd = _writerDatasets[_epReportCode];
                                            // A pending precision line stands in as the timestamp
                                            // for this variable's frequency. The counting pass
                                            // counts it the same way, so the interval count
                                            // matches.
                                            if (hasPrecision)
                                            {
                                                wd.IsRequired = true;
                                                wd.CurrentInterval++;
                                                UpdateStartEndDates(wd, firstResult);
                                                hasPrecision = false;
                                            }
                                            var varSize = wd.IntervalCount * 8; // 8 = double SizeOf
                                            // Example: IntervalCount 8760, block position 2,
                                            // interval 5 gives ResultsOffset + 5 * 8 + 2 * 70,080
                                            // = ResultsOffset + 140,200.
                                            var valueOffset = wd.ResultsOffset + wd.CurrentInterval * 8 +
                                                (wd.GetResultIndex(code) * varSize);
                                            _resultsOut.BaseStream.Position = valueOffset;
                                            // Only field 1 is stored; any further fields on the
                                            // line are ignored.
                                            var val = StrToDouble(_fields[1]);
                                            _resultsOut.Write(val);
                                        }
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Exception {ex}");
                            throw;
                        }

                        // WriteStringTableBlocks must come last: it disposes a BinaryReader on the
                        // shared stream, which closes that stream.
                        WriteEndIntervals();
                        WriteDstBounds();
                        WriteStringTableBlocks();
                    }
                    finally
                    {
                        _resultsOut?.Dispose();
                    }
                }
                // Loading the file back replaces the tables built while parsing with those read
                // from the file, and sets Version, PossibleRFs and the datasets.
                _epInput.Close();
                InitialiseDRB();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // The input is closed and the exception rethrown; the output file keeps whatever
                // had been written.
                _epInput.Close();
                throw;
            }
        }

        /// <summary>
        /// Case-insensitive and trimmed comparison, so surrounding spaces or different case still
        /// end the dictionary.
        /// </summary>
        private bool IsEndOfHeader()
        {
            return _currentEsoRecord.ToLower().Trim().Equals("end of data dictionary");
        }

        private bool IsEndOfData()
        {
            return _currentEsoRecord.ToLower().Trim().Equals("end of data");
        }

        /// <summary>
        /// Reaching the end of the stream before the "end of data" line throws, so a truncated ESO
        /// file fails the import.
        /// </summary>
        private void ReadESOLine()
        {
            if (_epInput.Peek() == -1)
            {
                throw new Exception("End of file reached unexpectedly while reading results data");
            }
            _currentEsoLine++;
            _currentEsoRecord = _epInput.ReadLine();
        }

        /// <summary>
        /// Initialise the ESO results reader by determining the number
        /// of values in each interval type.
        /// </summary>
        private void InitialiseThisFromESO()
        {
            // Counting pass: codes 3 to 5 count slot code - 1, code 6 counts Annual when
            // _hasAnnual is set, and a variable line after a code-2 line counts once for that
            // variable's frequency. The rules match the second pass, so each value's interval
            // falls inside its block.
            for (int i = 0; i < FrequencyCount; i++)
            {
                _writerDatasets[i] = new WriterDataset();
            }
            ReadHeaderBlock();
            // The line after the dictionary end marker is read here and left out of the count.
            ReadESOLine();
            var intervalCount = new long[FrequencyCount];
            for (var i = 0; i < FrequencyCount; i++)
            {
                intervalCount[i] = 0;
            }
            var hasPrecision = false;
            while (ReadNextMainLine())
            {
                var code = StrToInt32(_fields[0]);
                switch (code)
                {
                    case 2:
                        hasPrecision = true;
                        break;
                    case 3:
                    case 4:
                    case 5:
                        intervalCount[code-1] += 1;
                        break;
                    default:
                        if (_hasAnnual && code == 6)
                        {
                            intervalCount[code - 1] += 1;
                        }
                        else if (hasPrecision)
                        {
                            intervalCount[_headerRecords[code].Interval] += 1;
                            hasPrecision = false;
                        }
                        break;
                }
            }
            for (var i = 0; i < FrequencyCount; i++)
            {
                // The counts become each dataset's IntervalCount; a frequency with zero is not
                // written.
                _writerDatasets[i].IntervalCount = (int)intervalCount[i];
            }
            // Rewinding the base stream alone would leave stale text in the StreamReader's buffer,
            // so the buffer is discarded too.
            _epInput.BaseStream.Position = 0;
            _epInput.DiscardBufferedData();
            _currentEsoLine = 0;
            // Skips the dictionary without parsing it again, so names are not added twice and the
            // second pass starts right after the end marker.
            do
            {
                ReadESOLine();
            } while (!IsEndOfHeader());
        }

        private void ReadHeaderBlock()
        {
            // E+ Version
            ReadESOLine();
            // When field 1 is the token, field 2 gives the version. Example: " Version 8.9.0-x"
            // becomes "8.9.0-x", then "8.9.0" before the dash, then "8.9" before the last dot,
            // which is at least 8.9, so annual results are accepted.
            const string Token = "EnergyPlus";
            _fields = _currentEsoRecord.Split(new [] {','});
            if (_fields[1].Equals(Token))
            {
                var epPlusVs = _fields[2].Replace(" Version ", "");
                var idp = epPlusVs.IndexOf(@"-", StringComparison.Ordinal);
                var s = epPlusVs.Substring(0, idp);
                var epVersMajorStr = s.Substring(0, s.LastIndexOf(".", StringComparison.Ordinal));
                var epVersMajor = double.Parse(epVersMajorStr, CultureInfo.InvariantCulture);
                _hasAnnual = epVersMajor >= 8.9;
            }

            // Skip the lines that declare the reporting intervals
            var numOfLinesToAdvance = _hasAnnual ? 6 : 5;
            for (var i = 0; i < numOfLinesToAdvance; i++)
            {
                ReadESOLine();                
            }
            // Each dictionary line is split by ExtractHeaderFields and turned into a variable by
            // SetResultsTables.
            while (ReadNextHeaderLine())
            {
                SetResultsTables();
            }
        }

        /// <summary>
        /// Decides whether code 6 is read as an annual timestamp or as a variable code, in both
        /// passes.
        /// </summary>
        private bool _hasAnnual;

        /// <summary>
        /// Turns one dictionary line into names and a variable. After ExtractHeaderFields the last
        /// field holds the text after '!', which carries the interval, an optional bracketed field
        /// list and an optional schedule.
        /// </summary>
        private void SetResultsTables()
        {
            // With five fields, field 2 is the area and field 3 the report type with its unit.
            // With four fields, field 2 serves as both, and the area is the part after the first
            // '#', if any.
            var hasSchedules = (_fields.Length == 4);
            var name = _fields[2];
            if (hasSchedules)
            {
                // Start Differentiate
                var span = name.Split(new[] { '#' });
                if (span.Length > 1)
                {
                    name = span[1];
                }
            }

            // End Differentiate
            name = name.Trim();
            _areas.Add(name);
            // Example: "Temp [C] " splits on the brackets into "Temp ", "C", " ", giving report
            // type "Temp" and unit "C". Without brackets the unit is empty.
            string[] span2 = _fields[hasSchedules?2:3].Split(_bracketDelims);
            var rt = span2[0];
            string lUnit = span2.Length > 1 ? span2[1] : "";
            rt = rt.Trim();
            _reportTypes.Add(rt);
            lUnit = lUnit.Trim();
            _units.Add(lUnit);
            // Spaces are removed before splitting. Example: "Hourly,SCH" gives interval Hourly and
            // schedule SCH; "Monthly [Value,Min] ,SCH" becomes "Monthly", "Value,Min", ",SCH",
            // giving schedule SCH and two expected fields.
            span2 = _fields[hasSchedules ? 3 : 4].Replace(" ", null).Split(_bracketDelims);
            var schedule = "";
            var expFields = 1;
            string interval;
            if (span2.Length == 1)
            {
                var spSchedule = span2[0].Split(new[] { ',' });
                interval = spSchedule[0];
                if (spSchedule.Length > 1)
                {
                    schedule = spSchedule[1];
                }
            }
            else
            {
                interval = span2[0];
                if (span2.Length > 2 && span2[2].Length > 0)
                {
                    // Substring(1) drops the comma that separates the closing bracket from the
                    // schedule name.
                    schedule = span2[2].Substring(1);
                }
                expFields = span2[1].Split(new[] {','}).Length;
            }
            schedule = schedule.Trim();
            _schedules.Add(schedule);

            // The check is case-sensitive and needs the exact enum name.
            if (!Enum.IsDefined(typeof(AllowedFrequencyTypes), interval))
            {
                throw new Exception("In ESO header, an interval type is set to '" + interval +
                                    "', TimeStep, Hourly, Daily, Monthly or Period only allowed");
            }
            var intType = (int)Enum.Parse(typeof(FrequencyType), interval);
            var hr = new EsoHeaderRecord { Interval = intType };
            // The code comes from ExtractHeaderFields for this line. The name lookups return the
            // indexes of the entries just added, which the variable stores.
            _headerRecords[_epReportCode] = hr;
            // ReSharper disable once PossibleNullReferenceException
            _writerDatasets[intType].Add(_epReportCode, _areas[name], _reportTypes[rt], _units[lUnit], _schedules[schedule], expFields);
        }

        /// <summary>
        /// Lays out the file before any value is known: header tag, version string, a further
        /// constant, six dataset offsets plus the string table offset (all long.MinValue), two DST
        /// areas of eight markers each, then each present block. The offset table is filled in at
        /// the end.
        /// </summary>
        private void InitialiseMainBlocks()
        {
            _resultsOut.Write(DrbConstants.HeaderTag);
            _resultsOut.Write(DrbConstants.LatestVersionStr);
            _resultsOut.Write(DrbConstants.Empty);
            for (var i = 0; i < FrequencyCount + 1; i++)
            {
                _resultsOut.Write(long.MinValue); // Interval offsets
            }
            _dstStartDateOffset = _resultsOut.BaseStream.Position; // DST Start Date
            for (var i = 0; i < 8; i++)
            {
                _resultsOut.Write(DstStartMarker);
            }
            _dstEndDateOffset = _resultsOut.BaseStream.Position; // DST End Date
            for (var i = 0; i < 8; i++)
            {
                _resultsOut.Write(DstEndMarker);
            }
            for (var i = 0; i < FrequencyCount; i++)
            {
                var wd = _writerDatasets[i];
                if (!wd.IsRequired)
                    continue;

                wd.WriteHeader(_resultsOut, Path.GetFileName(FileName));

                // Every value slot starts as double.MinValue. For example, 2 variables x 8760
                // intervals is 17,520 doubles, or 140,160 bytes.
                for (var j = 0; j < wd.ResultVariableCount * wd.IntervalCount; j++)
                {
                    _resultsOut.Write(double.MinValue); // Result values
                }
                // Area, report type, unit and schedule indexes, as the version 4 reader reads them.
                // Keep writer and reader in step when this layout changes.
                for (var j = 0; j < wd.ResultVariableCount; j++)
                {
                    var rv = wd.GetResultByIndex(j);
                    _resultsOut.Write(rv.AreaIndex); // variables expected
                    _resultsOut.Write(rv.ReportTypeIndex); // variables expected
                    _resultsOut.Write(rv.UnitIndex); // variables expected
                    _resultsOut.Write(rv.ScheduleIndex); // variables expected
                }
            }
            // The string tables go after the last block; WriteStringTableBlocks reads this
            // position back later.
            var savedPos = _resultsOut.BaseStream.Position;
            // Absent blocks keep Offset long.MinValue, so their slots still mark them as absent.
            _resultsOut.BaseStream.Position = DrbConstants.GetOffsetForFrequencyBlock();
            for (var i = 0; i < FrequencyCount; i++)
            {
                _resultsOut.Write(_writerDatasets[i].Offset);
            }
            _resultsOut.Write(savedPos);
        }

        /// <summary>
        /// Suffix for error messages, using the count of ESO lines read so far.
        /// </summary>
        private string StrLineNumber()
        {
            return " on ESO line: " + _currentEsoLine;
        }

        /// <summary>
        /// On failure DisplayConversionError throws, so the 0 left in result is never returned.
        /// Parsing uses the current culture.
        /// </summary>
        private int StrToInt32(string text)
        {
            if (!int.TryParse(text.Trim(), out var result))
            {
                DisplayConversionError(text);
            }
            return result;
        }

        /// <summary>
        /// Uses the invariant culture with NumberStyles.Any, so values like "1.5E+02" parse the
        /// same on any system.
        /// </summary>
        private double StrToDouble(string text)
        {
            if (!double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            {
                DisplayConversionError(text);
            }
            return result;
        }

        /// <summary>
        /// The message is built from localised texts and the current ESO line. It always throws
        /// LoadFailedException, with a message box first only when UIAvailable is set.
        /// </summary>
        private void DisplayConversionError(string text)
        {
            var msg = DBUtil.LocalisedText.Current["14696", "RV"] + " " + _currentEsoLine + " : \r\n" +
                      DBUtil.LocalisedText.Current["14697", "RV"]
                + " \"" + text + "\" " + DBUtil.LocalisedText.Current["14698", "RV"];
            if (UIAvailable)
            {
                MessageBox.Show(msg, DBUtil.LocalisedText.Current["14695", "RV"]);
            }
            throw new LoadFailedException(msg);
        }

        /// <summary>
        /// The layout is chosen by _epReportCode, the current frequency slot, not by the dataset
        /// the caller updates. Fields 6 and 7 are parsed as doubles and truncated, so "60.00" gives
        /// 60. Any other slot, such as -1, throws.
        /// </summary>
        private IntervalDate GetIntervalDate(string[] fields)
        {
            switch ((FrequencyType)(_epReportCode))
            {
                case FrequencyType.TimeStep:
                    return new IntervalDate(FrequencyType.TimeStep,
                                            StrToInt32(fields[1]), StrToInt32(fields[2]),
                                            StrToInt32(fields[3]), StrToInt32(fields[4]),
                                            StrToInt32(fields[5]) - 1, (int)StrToDouble(fields[6]),
                                            (int)StrToDouble(fields[7]), fields[8]);
                case FrequencyType.Hourly:
                    return new IntervalDate(FrequencyType.Hourly,
                                            StrToInt32(fields[1]), StrToInt32(fields[2]), StrToInt32(fields[3]),
                                            StrToInt32(fields[4]), StrToInt32(fields[5]) - 1, (int)StrToDouble(fields[6]),
                                            (int)StrToDouble(fields[7]), fields[8]);
                case FrequencyType.Daily:
                    return new IntervalDate(FrequencyType.Daily,
                                            StrToInt32(fields[1]), StrToInt32(fields[2]),
                                            StrToInt32(fields[3]), StrToInt32(fields[4]), fields[5]);
                case FrequencyType.Monthly:
                    return new IntervalDate(FrequencyType.Monthly,
                                            StrToInt32(fields[1]), StrToInt32(fields[2]));
                case FrequencyType.RunPeriod:
                    return new IntervalDate(FrequencyType.RunPeriod, StrToInt32(fields[1]));
                case FrequencyType.Annual:
                    return new IntervalDate(FrequencyType.Annual, StrToInt32(fields[1]));
                default:
                    throw new Exception("Interval id '" + _epReportCode +
                        "' was not expected, should have been 2 - 6" + StrLineNumber());
            }
        }

        /// <summary>
        /// The first interval sets StartDate, writes it at once into the reserved area and records
        /// the DST state for TimeStep or Hourly data. Every call overwrites EndDate, so after the
        /// last line it holds the final interval.
        /// </summary>
        private void UpdateStartEndDates(WriterDataset rf, string[] fields)
        {
            if (rf.IsFirstInterval)
            {
                rf.StartDate = GetIntervalDate(fields);
                rf.WriteStartDate(_resultsOut);
                // Initialiase Daylight Savings indicator
                if (_epReportCode == (int)FrequencyType.TimeStep || _epReportCode == (int)FrequencyType.Hourly)
                {
                    // The state is true when field 4 is 0. TimeStep and Hourly share this flag.
                    _daylightSavings = StrToInt32(fields[4]) == 0;
                }
            }
            else
            {
                if (_epReportCode == (int)FrequencyType.TimeStep || _epReportCode == (int)FrequencyType.Hourly)
                {
                    var dst = StrToInt32(fields[4]) == 0;
                    if (dst != _daylightSavings)
                    {
                        Console.WriteLine(@"Daylight savings changed to {0} : Month {1}, Day {3}, Day of Sim {2}",
                                          (_daylightSavings ? "On" : "Off"),
                                          StrToInt32(fields[2]), StrToInt32(fields[1]), StrToInt32(fields[3]));
                        // A change to field 4 being 0 records _dstEndInterval; a change away from
                        // 0 records _dstStartInterval. Only the most recent change of each kind is
                        // kept.
                        if (dst)
                        {
                            _dstEndInterval = GetIntervalDate(fields);
                        }
                        else
                        {
                            _dstStartInterval = GetIntervalDate(fields);
                        }
                        _daylightSavings = dst;
                    }
                }
            }
            rf.EndDate = GetIntervalDate(fields);
        }

        /// <summary>
        /// Runs after the last data line, so each present block gets its final EndDate.
        /// </summary>
        private void WriteEndIntervals()
        {
            foreach (var wd in _writerDatasets)
            {
                if (wd.IsRequired)
                {
                    wd.WriteEndDate(_resultsOut);
                }
            }
        }

        /// <summary>
        /// A bound is written only if a change was seen. Otherwise the marker bytes stay, and
        /// DstStartDate and DstEndDate read them back as null.
        /// </summary>
        private void WriteDstBounds()
        {
            if (_dstStartInterval != null)
            {
                WriteDstStartDate(_resultsOut);
            }
            if (_dstEndInterval != null)
            {
                WriteDstEndDate(_resultsOut);
            }
        }

        // ReSharper disable once UnusedMember.Local
        public void WriteDstStartDate(BinaryWriter bw)  // NOSONAR
        {
            // Seeks to the area InitialiseMainBlocks reserved and then restores the position.
            // _dstStartInterval must be set, which WriteDstBounds checks first.
            var saveOffset = bw.BaseStream.Position;
            bw.BaseStream.Position = _dstStartDateOffset;
            _dstStartInterval.Write(bw);
            bw.BaseStream.Position = saveOffset;
        }

        // ReSharper disable once UnusedMember.Local
        public void WriteDstEndDate(BinaryWriter bw)  // NOSONAR
        {
            // Same as WriteDstStartDate, for the end bound.
            var saveOffset = bw.BaseStream.Position;
            bw.BaseStream.Position = _dstEndDateOffset;
            _dstEndInterval.Write(bw);
            bw.BaseStream.Position = saveOffset;
        }

        /// <summary>
        /// Returns false at the end marker, leaving _currentEsoRecord on that line for the checks
        /// that follow.
        /// </summary>
        private bool ReadNextHeaderLine()
        {
            ReadESOLine();
            if (IsEndOfHeader())
            {
                return false;
            }
            ExtractHeaderFields(_currentEsoRecord);
            return true;
        }

        /// <summary>
        /// Example: "7,1,Zone1,Temp [C] !Hourly" becomes "7", "1", "Zone1", "Temp [C] ", "" after
        /// the comma appended before splitting, and the last field is then replaced by "Hourly".
        /// The report code is taken from field 0.
        /// </summary>
        private void ExtractHeaderFields(string record)
        {
            var bang = record.Split(new[] { '!' });
            var fields = (bang[0] + ",").Split(new[] { ',' });
            _epReportCode = StrToInt32(fields[0]);
            if (bang.Length > 1)
            {
                fields[fields.Length - 1] = bang[1];
            }
            _fields = fields;
        }

        /// <summary>
        /// Data lines are split on commas only; no '!' handling is done here.
        /// </summary>
        private bool ReadNextMainLine()
        {
            ReadESOLine();
            if (IsEndOfData())
            {
                return false;
            }
            _fields = _currentEsoRecord.Split(new[] { ',' });
            return true;
        }

        /// <summary>
        /// Writes a count and then each name trimmed, as length-prefixed strings, matching
        /// ReadStringTable.
        /// </summary>
        private void WriteStringTable(IndexedString table)
        {
            _resultsOut.Write(table.Count);
            for (var i = 0; i < table.Count; i++)
            {
                try
                {
                    _resultsOut.Write(table[i].Trim());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// The string table offset is the Int64 after the six dataset offsets, 48 bytes past the
        /// start of the offset table, where InitialiseMainBlocks stored it.
        /// </summary>
        private void WriteStringTableBlocks()
        {
            using (var br = new BinaryReader(_resultsOut.BaseStream))
            {
                br.BaseStream.Position = FrequencyCount * sizeof(long) + DrbConstants.GetOffsetForFrequencyBlock();
                _resultsOut.BaseStream.Position = br.ReadInt64(); // Write block of string tables
                WriteStringTable(_areas);
                WriteStringTable(_reportTypes);
                WriteStringTable(_units);
                WriteStringTable(_schedules);
            }
        }

        #endregion

        /// <summary>
        /// Lines read in the current pass, reset before each pass; shown in conversion errors.
        /// </summary>
        private long _currentEsoLine;
        /// <summary>
        /// The raw text of the last ESO line read.
        /// </summary>
        private string _currentEsoRecord;
        /// <summary>
        /// DST state of the last TimeStep or Hourly timestamp, compared with each new one to find
        /// the bounds.
        /// </summary>
        private bool _daylightSavings;
        private IntervalDate _dstStartInterval;  // NOSONAR
        private IntervalDate _dstEndInterval; // NOSONAR
        /// <summary>
        /// Positions of the two reserved DST areas, recorded by InitialiseMainBlocks.
        /// </summary>
        private long _dstStartDateOffset;
        private long _dstEndDateOffset;
        private readonly char[] _bracketDelims = new[] { '[', ']' };
        /// <summary>
        /// Shared by InitialiseDRB, DumpFile, GetVariableResults and the private read helpers, and
        /// usable only during those calls.
        /// </summary>
        private BinaryReader _resultsIn;
        /// <summary>
        /// Holds the report code of the last dictionary line, or the frequency slot of the last
        /// data line, which GetIntervalDate reads.
        /// </summary>
        private int _epReportCode;

        private StreamReader _epInput;
        private BinaryWriter _resultsOut;
        /// <summary>
        /// The last line split into fields, shared by all the ESO parsing steps.
        /// </summary>
        private string[] _fields;
    }
}    
