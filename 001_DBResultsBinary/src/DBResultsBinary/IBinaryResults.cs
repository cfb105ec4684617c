using System;
using System.Runtime.InteropServices;

using UtilityClasses;

namespace DBResultsBinary

{
    /// <summary>
    /// COM-visible, so reordering or removing members breaks the vtable layout expected by existing
    /// COM clients.
    /// </summary>
    [ComVisible(true)]
    public interface IDBResultsFile
    {
        /// <summary>
        /// Name of the opened results binary
        /// </summary>
        string FileName
        {
            set;
            get;
        }

        /// <summary>
        /// Number of intervals in the file, for the current reporting frequency
        /// </summary>
        int IntervalCount
        {
            // Depends on Frequency, so setting Frequency can change this count.
            get;
        }

        /// <summary>
        /// Possible report frequencies in the file (all bitwise disjuncts)
        /// </summary>
        FrequencyType[] PossibleRFs
        {
            // Each element is a single frequency flag, never a combination.
            get;
        }

        /// <summary>
        /// Reporting frequency, at which data will be returned!
        /// </summary>
        FrequencyType Frequency
        {
            // Changing this changes what IntervalCount and the result arrays refer to.
            get;
            set;
        }

        /// <summary>
        /// Start date of the first interval in the file
        /// Start date of the last interval is easily calculated once the IntervalCount is known
        /// </summary>
        DateTime StartDate
        {
            // The start of the last interval follows from this date, IntervalCount and Frequency.
            get;
        }

        /// <summary>
        /// All areas in the file
        /// </summary>
        string[] Areas
        {
            get;
        }

        /// <summary>
        /// All report types in the file
        /// </summary>
        string[] ReportTypes
        {
            get;
        }

        /// <summary>
        /// Must be called with a results binary path before the query members are used.
        /// </summary>
        void InitialiseDRB(string file);

        /// <summary>
        /// Close the results binary - must be called or the file remains open until program exit
        /// </summary>
        void Close();

        /// <summary>
        /// Convert an ESO results file into a Results Binary file
        /// </summary>
        void ImportESOResults(string inFile, string outFile);

        /// <summary>
        /// Dump complete first interval of Results Binary file to text file
        /// </summary>
        void DumpFile(string dumpFile);

        /// <summary>
        /// Retrieve all areas present in the results binary, at the nominated reporting frequency
        /// </summary>
        /// <returns>Unique list of areas</returns>
        string[] GetAreas(FrequencyType reportFreq);

        /// <summary>
        /// Retrieve all report types associated with the given report frequency and area
        /// This list of report types will contain at least one element
        /// Only report types that are associated with results written to disk will be included
        /// in the list returned.
        /// </summary>
        /// <returns>Unique list of report types</returns>
        string[] GetReportTypes(FrequencyType reportFreq, string area, string schedule);

        /// <summary>
        /// Retrieve all schedules associated with the given report frequence and area
        /// This list of schedules will contain at least one element
        /// </summary>
        /// <returns>Unique list of schedules</returns>
        string[] GetSchedules(FrequencyType reportFreq, string area);

        /// <summary>
        /// Retrieve the blot of results associated with the name variable, area etc
        /// specified.
        /// </summary>
        /// <param name="results">Blot of results</param>
        /// <returns>True if the variable is found i.e. it is valid</returns>
        bool GetVariableResults(string reportType, string area, string schedule, out double[] results);
    }

    /// <summary>
    /// COM-visible; member order fixes the layout existing COM clients rely on, so keep it when
    /// editing.
    /// </summary>
    [ComVisible(true)]
    public interface IResultVar
    {
        /// <summary>
        /// Variable identifier
        /// </summary>
        int id
        {
            get;
            set;
        }

        /// <summary>
        /// Report name
        /// </summary>
        string reportType
        {
            get;
            set;
        }

        /// <summary>
        /// Area or zone name
        /// </summary>
        string area
        {
            get;
            set;
        }

        /// <summary>
        /// Schedule name
        /// </summary>
        string Schedule
        {
            get;
            set;
        }

        /// <summary>
        /// Units of the variable
        /// </summary>
        string unit
        {
            get;
            set;
        }
    }

}
