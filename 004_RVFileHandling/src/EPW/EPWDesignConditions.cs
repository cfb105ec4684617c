/*
 * Loads a design-conditions record into four single-column tables: one source row plus one row per
 * heating, cooling and extreme value. The constructor adds each table's column. Parse walks the
 * fields once, and the labels Heating, Cooling and Extremes switch which table later numbers go
 * to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using UtilityClasses;

namespace RVFileHandling.EPW
{
  internal class EPWDesignConditions
  {
    private DataTable mySource { get; set; }
    private DataTable myHeating { get; set; }
    private DataTable myCooling { get; set; }
    private DataTable myExtremes { get; set; }

    internal string Source { get; set; }
    internal List<double> Heating { get; set; }
    internal List<double> Cooling { get; set; }
    internal List<double> Extremes { get; set; }

    public EPWDesignConditions(DataTable source, DataTable heating, DataTable cooling, DataTable extremes)
    {
      mySource = source;
      myHeating = heating;
      myCooling = cooling;
      myExtremes = extremes;
      mySource.Columns.Add("Source");
      myHeating.Columns.Add("Heating").DataType = typeof(double);
      myCooling.Columns.Add("Cooling").DataType = typeof(double);
      myExtremes.Columns.Add("Extreme").DataType = typeof(double);
    }

    internal EpwError Parse(string[] fields)
    {
      int fieldNo = 1;

      try
      {
        // Field 1 is a count; zero or less adds nothing and still returns Ok. Otherwise field 2 is
        // the source, so {type, 1, src, Heating, -5.2, Cooling, 30.1} adds src, then -5.2 to
        // Heating and 30.1 to Cooling.
        if( Convert.ToInt32(fields[fieldNo++]) > 0 )
        {
          ConditionLabels section = ConditionLabels.None;

          AddRow(mySource, "Source", fields[fieldNo++]);

          while (fieldNo < fields.Length)
          {
            switch (fields[fieldNo])
            {
              case "Heating":
                section = ConditionLabels.Heating;
                break;

              case "Cooling":
                section = ConditionLabels.Cooling;
                break;

              case "Extremes":
                section = ConditionLabels.Extremes;
                break;

              // Numbers before the first label fall into section None and are dropped. A
              // non-numeric field inside a section throws and ends as HeaderReadError.
              default:
                switch (section)
                {
                  case ConditionLabels.Heating:
                    // Invariant culture reads a dot as the decimal point whatever the system
                    // locale.
                    AddRow(myHeating, "Heating", double.Parse(fields[fieldNo], CultureInfo.InvariantCulture));
                    break;

                  case ConditionLabels.Cooling:
                    AddRow(myCooling, "Cooling", double.Parse(fields[fieldNo], CultureInfo.InvariantCulture));
                    break;

                  case ConditionLabels.Extremes:
                    AddRow(myExtremes, "Extreme", double.Parse(fields[fieldNo], CultureInfo.InvariantCulture));
                    break;
                }
                break;
            }
            fieldNo++;
          }
        }
        return EpwError.Ok;
      }
      catch (Exception e)
      {
        // The log names the field index reached, which points at the value that failed.
        Log.Add(string.Format("{0} Field {1}", fields[0], fieldNo));
        Log.Add(e.ToString());
        return EpwError.HeaderReadError;
      }
    }

    /// <summary>
    /// Two overloads put text into the string Source column and numbers into the double-typed
    /// columns.
    /// </summary>
    private void AddRow(DataTable table, string field, string value)
    {
      DataRow row = table.NewRow();
      row[field] = value;
      table.Rows.Add(row);
    }

    private void AddRow(DataTable table, string field, double value)
    {
      DataRow row = table.NewRow();
      row[field] = value;
      table.Rows.Add(row);
    }
  }
}
