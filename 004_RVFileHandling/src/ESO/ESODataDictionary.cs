/*
 * Holds the dictionary section of an ESO file. Each line becomes a record kept in file order;
 * IdIndex maps an id to its list position, and TypeIndex maps an id to its reporting interval for
 * the data parser. Lines must be fed in order until the end marker. A record above the reserved
 * ids that repeats another's report type, area, schedule, units and interval is logged and gets a
 * localised suffix on its report type, so the two stay distinguishable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DBUtil;
using RVFileHandling.DRB;
using UtilityClasses;

namespace RVFileHandling.ESO {
    internal class ESODataDictionary {
        internal Dictionary<int, IntervalType> TypeIndex { get; set; }
        internal Dictionary<int, int> IdIndex { get; set; }

        private readonly List<DataDictionaryRecord> _dataDictionary = new List<DataDictionaryRecord>();

        public ESODataDictionary() {
            TypeIndex = new Dictionary<int, IntervalType>();
            IdIndex = new Dictionary<int, int>();
        }

        /// <summary>
        /// Returns true only for the end marker. Reserved ids (up to 5, or 6 with annual output)
        /// are stored and indexed by id but get no TypeIndex entry. The duplicate check scans every
        /// earlier record.
        /// </summary>
        internal bool Parse(string line, bool hasAnnual) {
            bool result = line.Equals("End of Data Dictionary");

            if(!result) {
                DataDictionaryRecord  ddRecord = new DataDictionaryRecord();
                ddRecord.ParseLine(line, hasAnnual);
                if(ddRecord.Id > (hasAnnual ? 6 : 5)) {
                    DataDictionaryRecord existingDuplicate = _dataDictionary.FirstOrDefault(dd =>
                        dd.ReportType != null && ddRecord.ReportType != null && dd.ReportType.Equals(ddRecord.ReportType) &&
                        dd.Area != null && ddRecord.Area != null &&             dd.Area.Equals(ddRecord.Area) &&
                        dd.Schedule != null && ddRecord.Schedule != null &&     dd.Schedule.Equals(ddRecord.Schedule) &&
                        dd.Units != null && ddRecord.Units != null &&           dd.Units.Equals(ddRecord.Units) &&
                        dd.Interval != null && ddRecord.Interval != null &&     dd.Interval.Equals(ddRecord.Interval));

                    if(existingDuplicate != null) {
                        Log.Add($"Duplicate data dictionary entry. Ids {existingDuplicate.Id}, {ddRecord.Id}.");
                        ddRecord.ReportType += " (" + LocalisedText.Current["14018", "RV"] + ")";
                    }
                }
                IdIndex[ddRecord.Id] = _dataDictionary.Count;
                if(ddRecord.Id > (hasAnnual ? 6 : 5)) {
                    // Enum.Parse throws when the interval text is not an IntervalType name.
                    TypeIndex[ddRecord.Id] = (IntervalType)Enum.Parse(typeof(IntervalType), ddRecord.Interval);
                }
                _dataDictionary.Add(ddRecord);
            }

            return result;
        }

        internal DataDictionaryRecord GetDataDictionaryRecord(int id) {
            // Returns null for an unknown id. A repeated id resolves to the last record added with
            // it.
            return  !IdIndex.ContainsKey(id) ? null : _dataDictionary[IdIndex[id]];
        }

        internal List<DataDictionaryRecord> DataDictionaryRecordsForInterval(IntervalType interval) {
            string intervalStr = interval.ToString();

            return _dataDictionary.Where(r => r.Interval != null && r.Interval.Equals(intervalStr)).ToList();
        }

        /// <summary>
        /// Unlike Parse, this leaves TypeIndex unchanged and does no duplicate check.
        /// </summary>
        internal void AddDataDictionaryRecord(DataDictionaryRecord record) {
            IdIndex[record.Id] = _dataDictionary.Count;
            _dataDictionary.Add(record);
        }
    }
}
