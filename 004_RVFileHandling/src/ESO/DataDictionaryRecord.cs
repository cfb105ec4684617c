/*
 * Parses one data-dictionary line. Text before '!' gives Id, NumFields and Fields, and for Ids
 * above a threshold also Area, ReportType and Units. Text after '!' goes to PostPling, which a
 * character state machine splits into Interval and Schedule. The copy constructor duplicates every
 * property.
 */
using System;

namespace RVFileHandling.ESO;

internal class DataDictionaryRecord
{
    /// <summary>
    /// States of the scan over PostPling: collecting Interval text, skipping a bracketed part, then
    /// collecting Schedule text.
    /// </summary>
    private enum PostPlingState
    {
        Interval, IntervalStructure, Schedule
    }

    internal int Id { get; set; }
    internal int NumFields { get; set; }
    internal string Fields { get; set; }
    internal string PostPling { get; set; }
    internal string Interval { get; set; }
    /// <summary>
    /// Starts empty, not null, so Schedule is never null before ParsePostPling runs.
    /// </summary>
    internal string Schedule { get; set; } = string.Empty;
    internal string ReportType { get; set; }
    internal string Area { get; set; }
    internal string Units { get; set; }

    internal DataDictionaryRecord() { }

    internal DataDictionaryRecord(DataDictionaryRecord record)
    {
        Id = record.Id;
        NumFields = record.NumFields;
        Fields = record.Fields;
        PostPling = record.PostPling;
        Interval = record.Interval;
        ReportType = record.ReportType;
        Area = record.Area;
        Units = record.Units;
        Schedule = record.Schedule;
    }

    internal void ParseLine(string line, bool hasAnnual)
    {
        var split = line.Split('!');
        // A line with no '!' gives one element, so split[0] is always the whole line.
        var fields = split[0].Split(',');
        int index = 0;
        Id = int.Parse(fields[index++]);
        NumFields = int.Parse(fields[index++]);
        var f = fields[index++];
        // Both i and index advance on each pass, so every remaining comma-split piece is joined
        // back on commas; for "7,1,Zone1,Temp [C]" Fields is "Zone1,Temp [C]".
        for (int i = index; i < fields.Length; i++)
        {
            f += "," + fields[index++];
        }
        Fields = f;

        // Ids at or below 5 (or 6 when hasAnnual) skip the Area, ReportType and Units parsing and
        // leave those null.
        int nonStandardReportID = 5;
        if (hasAnnual)
        {
            nonStandardReportID = 6;
        }
        if (Id > nonStandardReportID)
        {
            // Need area information
            if (f.Contains(",") && f.Contains("["))
            {
                // For "Zone1,Temp [C]", splitting on ',', '[' and ']' gives Area "Zone1",
                // ReportType "Temp " and Units "C".
                var s = f.Split(new[] { ',', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                Area = s[0];
                ReportType = s[1];
                Units = s[2];
            }
            else if (f.Contains(","))
            {
                var s = f.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                ReportType = s[1];
                Area = s[0];
                Units = string.Empty;
            }
            else if (f.Contains("["))
            {
                var s = f.Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                ReportType = s[0];
                Area = string.Empty;
                Units = s[1];
            }
            else
            {
                ReportType = f;
                Area = string.Empty;
                Units = string.Empty;
            }

            // check for an area in the name
            if (string.IsNullOrEmpty(Area))
            {
                // With no area found, the text between the first and second '#' of ReportType
                // becomes the area; otherwise the area is ReportType with Units in brackets, e.g.
                // "Temp[C]".
                if (ReportType.Contains("#"))
                {
                    var s = ReportType.Split('#');
                    Area = s[1];
                }
                else
                {
                    Area = ReportType + "[" + Units + "]";
                }
            }

        }

        // Post pling field
        if (split.Length == 2)
        {
            PostPling = split[1];
            ParsePostPling();
        }

    }

    /// <summary>
    /// For "Hourly [Value,Min], Always On", Interval gets "Hourly", the bracket content is skipped,
    /// the ',' is dropped and Schedule becomes "Always On" after trimming.
    /// </summary>
    private void ParsePostPling()
    {
        PostPlingState state = PostPlingState.Interval;
        Interval = string.Empty;
        Schedule = string.Empty;
        foreach (var c in PostPling)
        {
            // Data format: "Hourly value for average or sum, Zone or Facility"
            switch (c)
            {
                // A ',' ends the Interval text; commas in any other state are dropped.
                case ',':
                    if (state == PostPlingState.Interval)
                    {
                        state = PostPlingState.Schedule;
                    }
                    break;
                case '[':
                    if (state == PostPlingState.Interval)
                    {
                        state = PostPlingState.IntervalStructure;
                    }
                    else if (state == PostPlingState.Schedule)
                    {
                        // Once in the Schedule state, brackets are kept as part of the schedule
                        // text.
                        Schedule += c.ToString();
                    }
                    break;
                case ']':
                    if (state == PostPlingState.IntervalStructure)
                    {
                        state = PostPlingState.Schedule;
                    }
                    else if (state == PostPlingState.Schedule)
                    {
                        Schedule += c.ToString();
                    }
                    break;
                default:
                    switch (state)
                    {
                        case PostPlingState.IntervalStructure:
                            // ignore
                            break;
                        case PostPlingState.Interval:
                            Interval += c.ToString();
                            break;
                        case PostPlingState.Schedule:
                            Schedule += c.ToString();
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    break;
            }
        }
        // Trimming removes spaces left around the ',' and bracket boundaries.
        Interval = Interval.Trim();
        Schedule = Schedule.Trim();
    }
}
