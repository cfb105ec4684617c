/*
 * Turns a data-periods record into one table row per period. The constructor adds six typed
 * columns. Parse reads the records-per-hour count from field 2, then takes four fields per period:
 * name, start day of week, start day and end day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using UtilityClasses;

namespace RVFileHandling.EPW
{
  public class EPWDataPeriods
  {
    private DataTable myTable { get; set; }

    public EPWDataPeriods(DataTable table)
    {
      myTable = table;
      List<string> columns = new List<string> { "Period", "Records Per Hour", "Name", "Start Day Of Week", "Start Day", "End Day" };
      List<Type> types = new List<Type> { typeof(int), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string) };
      int n = 0;
      foreach (var column in columns)
      {
        table.Columns.Add(column);
        table.Columns[column].DataType = types[n++];
      }
    }

    internal EpwError Parse(string[] fields)
    {
      int period = 1;
      int fieldNo = 2;

      try
      {
        // For 7 fields, fieldNo goes from 2 to 6 in one pass, giving one row with Period 1; each
        // further group of four adds a row. An incomplete last group reads past the array and ends
        // as HeaderReadError.
        while (fieldNo < fields.Length - 1)
        {
          DataRow row = myTable.NewRow();
          row["Period"] = period++;
          // Every row repeats field 2, and field 1 is never read.
          int recPerHour = int.Parse(fields[2]); // No of records per hour
          row["Records Per Hour"] = recPerHour;
          row["Name"] = fields[++fieldNo];
          row["Start Day Of Week"] = fields[++fieldNo];
          row["Start Day"] = fields[++fieldNo];
          row["End Day"] = fields[++fieldNo];
          myTable.Rows.Add(row);
        }
        return EpwError.Ok;
      }
      catch (Exception e)
      {
        Log.Add(string.Format("{0} Period {1} Field {2}", fields[0], period, fieldNo));
        Log.Add(e.ToString());
        return EpwError.HeaderReadError;
      }
    }
  }
}
