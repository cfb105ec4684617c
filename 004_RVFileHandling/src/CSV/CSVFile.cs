/*
 * Reads a delimited text file of time-series results into a DataSet and converts it into one
 * DRB.DRBFile. Load must run first. A section counter routes each line to the header,
 * variable-name, units or data handler, which fill the Data, Units and DataPrecision tables. If no
 * header set the interval, Load infers it afterwards. ConvertToDRB then turns each Data row's
 * first column into an interval record and each numeric cell into a variable. Both phases report
 * progress on one BackgroundWorker, and the conversion continues where the loading percentage
 * range ends.
 */
using DBUtil;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UtilityClasses;

namespace RVFileHandling.CSV
{
  public class CSVFile
  {
    // Properties
    private bool _exportFormatCSV;
    private string Status { get; set; }
    /// <summary>
    /// Timestamp of the first Data row, set by ConvertToDRB before any interval is created; day
    /// numbers count from it.
    /// </summary>
    private DateTime _startDate;
    /// <summary>
    /// Data holds one text column per variable, with the timestamp in column 0; Units and
    /// DataPrecision each hold a single row.
    /// </summary>
    public DataSet CsvFileData { get; set; }
    public DRB.IntervalType CSVInterval { get; set; }

    private int DataTimeInterval { get; set; }

    public string CSVVersion { get; set; }

    // Constructors
    internal CSVFile()
    {
      CSVInterval = DRB.IntervalType.Unknown;
      CSVVersion = "1.0";
    }

    // Methods
    internal void Load(BackgroundWorker worker, string fn)
    {
      CsvFileData = new DataSet("CSVData");

      DataTable data = new DataTable("Data");
      CsvFileData.Tables.Add(data);
      DataTable units = new DataTable("Units");
      CsvFileData.Tables.Add(units);
      DataTable dptable = new DataTable("DataPrecision");
      CsvFileData.Tables.Add(dptable);

      int lastPercent = -1;
      Status = "Loading CSV file " + Path.GetFileName(fn);
      using (StreamReader streamReader = new StreamReader(fn, Encoding.Default))
      {
        string line;
        // 0 covers header and variable-name lines, 1 the units line, and 2 onward data lines;
        // blank lines never advance it.
        int section = 0;
        long end = streamReader.BaseStream.Length;

        while ((line = streamReader.ReadLine()) != null)
        {
          if (string.IsNullOrEmpty(line))
            continue;

          switch (section)
          {
            case 0:
              List<string> exportformats = new List<string>();

              // Takes the four characters before the last one, so a line ending in .eso" yields
              // ".eso". Such a line marks the RV export format and is skipped. A line under five
              // characters makes Substring throw.
              string endOfFileName = line.Substring(line.Length-5, 4);

              foreach (string extension in new List<string>() { ".eso", ".csv", ".epw", ".drb" })
                exportformats.Add(extension);

              if (exportformats.Contains(endOfFileName))
              {
                _exportFormatCSV = true;
                continue;
              }

              if (line.StartsWith("Version")) // Is output-file (variable names) start with header
                ProcessHeaderLine(line);
              else //create variables list from first line
              {
                ProcessVariablesLine(line);
                section++;
              }
              break;
            case 1:
              if (_exportFormatCSV == false) // In case of RV's "exportFormat=CSV" the "units" on the second line are already parsed.
                ProcessUnitsLine(line);
              
              section++;
              break;
            default:
              ProcessDataLine(line);
              break;
          }

          // Only update whenever a percentage changes (40 forced steps rather than whoopy number!)
          int newPercent = (int)(streamReader.BaseStream.Position * Importer.ProgressLoadPercentage / end);
          // BaseStream.Position moves in StreamReader buffer-sized jumps, so the percentage rises
          // in steps within 0 to Importer.ProgressLoadPercentage. Reporting only on a change keeps
          // ReportProgress calls few.
          if (newPercent != lastPercent)
          {
            worker.ReportProgress(newPercent, Status);
            lastPercent = newPercent;
          }

          // Cancelling keeps the rows read so far, and the interval inference after the loop still
          // runs on them.
          if (worker.CancellationPending)
          {
            break;
          }
        }
      }

      // Interval type not specified - work it out
      if (CSVInterval == DRB.IntervalType.Unknown && data.Rows.Count > 0)
        GetIntervalType(data);
    }

    /// <summary>
    /// With a comma separator, "Version:1.0,Interval:Hourly" sets CSVVersion to "1.0" and
    /// CSVInterval to Hourly. Other keys are ignored, and an Interval value that is not an
    /// IntervalType name makes Enum.Parse throw.
    /// </summary>
    private void ProcessHeaderLine(string line)
    {
      string[] valuePairs = line.Split(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
      foreach (string valuePair in valuePairs)
      {
        string[] values = valuePair.Split(':');
        // Check for valid pairs
        switch (values[0])
        {
          case "Version":
            CSVVersion = values[1];
            break;
          case "Interval":
            CSVInterval = (DRB.IntervalType)Enum.Parse(typeof(DRB.IntervalType), values[1]);
            break;
        }
      }
    }

    /// <summary>
    /// Classifies the gap between the first two timestamps. 15 minutes gives TimeStep with
    /// DataTimeInterval 15, exactly an hour gives Hourly, exactly a day Daily, 28 to under 32 days
    /// Monthly, and 32 days or more Annual. Other gaps, such as two hours, leave Unknown, and a
    /// single row means RunPeriod.
    /// </summary>
    private void GetIntervalType(DataTable dataTable)
    {
      if (dataTable.Rows.Count == 1)
      {
        CSVInterval = DRB.IntervalType.RunPeriod;
        return;
      }

      DateTime start = ConvertDateTime(dataTable.Rows[0].ItemArray[0].ToString());
      TimeSpan timeSpan = ConvertDateTime(dataTable.Rows[1].ItemArray[0].ToString()) - start;
      if (timeSpan < new TimeSpan(0, 1, 0, 0))
      {
        CSVInterval = DRB.IntervalType.TimeStep;
        DataTimeInterval = timeSpan.Minutes;
      }
      else if (timeSpan.Equals(new TimeSpan(0, 1, 0, 0 )))
        CSVInterval = DRB.IntervalType.Hourly;
      else if (timeSpan.Equals(new TimeSpan(1, 0, 0, 0)))
        CSVInterval = DRB.IntervalType.Daily;
      else if (timeSpan >= new TimeSpan(32, 0, 0, 0))
        CSVInterval = DRB.IntervalType.Annual;

      else if (timeSpan >= new TimeSpan(28, 0, 0, 0))
        CSVInterval = DRB.IntervalType.Monthly;
        
    }

    /// <summary>
    /// If the string holds the localised token, it skips one character after the token and reads
    /// the digits up to the next space or the end. It turns them into year IntervalDate.BaseYear +
    /// digits - 1, which replaces everything up to them: with token T, "T 2 10:00" becomes
    /// "(BaseYear+1) 10:00". Other strings go straight to DateTime.Parse.
    /// </summary>
    private DateTime ConvertDateTime(string dt)
    {
      DateTime result;
      /*
       * Account for 29-Feb not present in SD periods
       * Move to 1 day later - aka 01-Mar 
       */
      string dd = LocalisedText.Current["14680", "RV"];
      if (dt.Contains(dd))
      {
        int x = dt.IndexOf(dd, StringComparison.InvariantCulture) + dd.Length + 1;
        int y = dt.IndexOf(" ", x, StringComparison.InvariantCulture);
        if (-1 == y) // No more spaces so we rae at the end of the string
          y = dt.Length;

        int y1 = int.Parse(dt.Substring(x, y - x));

        result = DateTime.Parse(dt.Replace(dt.Substring(0, y), (IntervalDate.BaseYear + y1 - 1).ToString()));
      }
      else
        result = DateTime.Parse(dt);

      return result;
    }

    // The following method is different for CSV and ESO files
    private void ProcessVariablesLine(string line)
    {
      DataTable data = CsvFileData.Tables["Data"];
      DataTable units = CsvFileData.Tables["Units"];
      DataTable dptable = CsvFileData.Tables["DataPrecision"];

      // Add a "dummy" row to record maximum precsion
      DataRow precrow = dptable.NewRow();
      dptable.Rows.Add(precrow);

      string[] lineValues = line.Split(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

      string exportUnitsLine = string.Empty;
      foreach (var lineValue in lineValues)
      {
        string newLineValue = lineValue.Trim('"');

        // In export format, "[2:2] Zone Temp (C)" loses the text before its first space and the
        // text from its last space. That gives column " Zone Temp", leading space kept, and units
        // "C".
        if (_exportFormatCSV)
        {
          if (newLineValue.Contains("]"))
            newLineValue = newLineValue.Replace(newLineValue.Substring(0, newLineValue.IndexOf(" ", StringComparison.InvariantCulture)), ""); //remove [2:2]
          if (newLineValue.Contains(")")) //split and use 1st item as lnv and part within parentheses as units.
          {
            string strUnits = newLineValue.Substring(newLineValue.LastIndexOf(" ", StringComparison.InvariantCulture)); //get units within parentheses.
            newLineValue = newLineValue.Replace(strUnits, ""); //remove units and space
            strUnits = strUnits.Trim(" ()".ToCharArray());
            // The leading separator leaves an empty first field for column 0. Units therefore line
            // up only if column 0 has no parenthesised unit and every later column has one.
            exportUnitsLine = exportUnitsLine + CultureInfo.CurrentCulture.TextInfo.ListSeparator + strUnits;
          }
        }

        // Duplicate variable names make Columns.Add throw DuplicateNameException.
        data.Columns.Add(newLineValue);
        units.Columns.Add(newLineValue);
        dptable.Columns.Add(newLineValue, typeof(int));
        dptable.Rows[0][newLineValue] = 0;
      }

      if (_exportFormatCSV)
        ProcessUnitsLine(exportUnitsLine);
    }

    /// <summary>
    /// Maps fields to columns by position, keeping empty entries so a blank unit does not shift
    /// later ones. Fewer fields than columns throws IndexOutOfRangeException.
    /// </summary>
    private void ProcessUnitsLine(string line)
    {
      DataTable units = CsvFileData.Tables["Units"];

      string[] lineValues = line.Split(CultureInfo.CurrentCulture.TextInfo.ListSeparator.ToCharArray());

      DataRow row = units.NewRow();
      for (int n = 0; n < units.Columns.Count; n++)
      {
        string lineValue = lineValues[n].Trim('"');
        row[n] = lineValue;
      }

      units.Rows.Add(row);
    }

    private void ProcessDataLine(string line)
    {
      DataTable data = CsvFileData.Tables["Data"];

      string[] lineValues = SplitLine(line);

      DataRow row = data.NewRow();
      for (int n = 0; n < data.Columns.Count; n++)
      {
        string lineValue = lineValues[n].Trim('"');
        row[n] = lineValue;

        // Compute precision for this field
        int precision = Utils.CalculatePrecision(lineValue);
        // Row 0 of DataPrecision keeps each column's highest precision seen so far, starting from
        // 0.
        if (precision > (int)CsvFileData.Tables["DataPrecision"].Rows[0].ItemArray[n])
        {
          DataRow prow = CsvFileData.Tables["DataPrecision"].Rows[0];
          prow.BeginEdit();
          prow[n] = precision;
          prow.EndEdit();
        }
      }

      data.Rows.Add(row);
    }

    /// <summary>
    /// Splits on the list separator's first character only outside double quotes, and drops the
    /// quotes: a,"1,5",c gives a, 1,5 and c. The final piece is always added, so n separators give
    /// n+1 fields.
    /// </summary>
    private string[] SplitLine(string line)
    {
      bool inQuotes = false;
      List<string> halves = new List<string>();
      string work = string.Empty;
      foreach (char character in line)
      {
        if ('"' == character) 
          inQuotes = !inQuotes;
        else if (character == CultureInfo.CurrentCulture.TextInfo.ListSeparator[0] && !inQuotes)
        {
          halves.Add(work);
          work = string.Empty;
        }
        else work += character;
      }

      halves.Add(work);

      return halves.ToArray();
    }

    internal List<DRB.DRBFile> ConvertToDRB(BackgroundWorker worker)
    {
      DRB.DRBFile result = new DRB.DRBFile
      {
        SourceType = DRB.DRBSourceType.CSV
      };

      _startDate = ConvertDateTime(CsvFileData.Tables["Data"].Rows[0].ItemArray[0].ToString());

      int rowCount = CsvFileData.Tables["Data"].Rows.Count;
      int rowNo = 0;
      int lastPercent = -1;
      Status = "Processing CSV data";
      foreach (DataRow dataRow in CsvFileData.Tables["Data"].DefaultView.ToTable().Rows)
      {
        // With load share L and convert share C, row r of R reports L + r*C/R, so the bar resumes
        // where loading stopped.
        int dfp = Importer.ProgressLoadPercentage + rowNo++ * Importer.ProgressConvertPercentage / rowCount;
        if (dfp != lastPercent)
        {
          worker.ReportProgress(dfp, Status);
          lastPercent = dfp;
        }

        int intervalid = CreateIntervalRecord(dataRow, result);

        // Column 0 is the timestamp. Empty or non-numeric cells add no variable, so rows can
        // contribute different sets.
        for (int n = 1; n < CsvFileData.Tables["Data"].Columns.Count; n++)
        {
          string csvHeader = CsvFileData.Tables["Data"].Columns[n].ColumnName;
          string csvUnits = CsvFileData.Tables["Units"].Rows[0][csvHeader].ToString();
          string notes = csvHeader;
          string reportVar = "CSV";

          double value;
          if (!DBNull.Value.Equals(dataRow[csvHeader]) && double.TryParse(dataRow[csvHeader].ToString(), out value))
          {
             result.AddVariable(CSVInterval, intervalid, notes, reportVar, csvUnits, string.Empty, value);
          }
        }
      }

      return new List<DRB.DRBFile>{result};
    }

    /// <summary>
    /// TimeStep keeps the minute and adds DataTimeInterval for the end, so 10:30 with a 15-minute
    /// step gives 30 to 45. Hourly spans 0 to 60, and other intervals 0 to 0. Day numbers count
    /// from _startDate, so the first row is day 1. intervalOverride, unless Unknown, replaces
    /// CSVInterval only in the AddInterval call.
    /// </summary>
    private int CreateIntervalRecord(DataRow row, DRB.DRBFile drb, DRB.IntervalType intervalOverride = DRB.IntervalType.Unknown)
    {
      try
      {
        // Assume ISO-style date-time
        string dt = row[0].ToString();
        DateTime dt1 = ConvertDateTime(dt);
        int year = dt1.Year;
        int month = dt1.Month;
        int day = dt1.Day;
        int hour = dt1.Hour - (_exportFormatCSV ? 1 : 0); // ESO starts at 01:00
        int min = (CSVInterval == DRB.IntervalType.TimeStep) ? dt1.Minute : 0;
        int endmin = (CSVInterval == DRB.IntervalType.TimeStep) ? dt1.Minute + DataTimeInterval : 0;
        int dayOfYear = (dt1 - _startDate).Days + 1;
        if (CSVInterval == DRB.IntervalType.Hourly)
        {
          min = 0; endmin = 60;
        }

        return drb.AddInterval(intervalOverride == DRB.IntervalType.Unknown ? CSVInterval : intervalOverride, year, month, dayOfYear, day, hour, 0, min, endmin);
      }
      catch (Exception exc)
      {
        Console.WriteLine(exc);
        throw;
      }
    }
  }
}
