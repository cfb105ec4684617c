/*
 * Handles its record the same way as the "Comment 1" reader, but into a "Comment 2" column. Every
 * field after the record type is joined with commas into a single row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using UtilityClasses;

namespace RVFileHandling.EPW
{
  internal class EPWComments2
  {
    private DataTable myTable { get; set; }

    public EPWComments2(DataTable table)
    {
      myTable = table;
      // The table must not already have this column, or Columns.Add throws.
      table.Columns.Add("Comment 2");
    }

    internal EpwError Parse(string[] fields)
    {
      try
      {
        // The number of comments is not fixed...
        List<string> flds = fields.ToList();
        flds.RemoveAt(0); // Record type

        DataRow row = myTable.NewRow();
        row["Comment 2"] = string.Join(",", flds);
        myTable.Rows.Add(row);

        return EpwError.Ok;
      }
      catch (Exception e)
      {
        // Logs and returns HeaderReadError instead of throwing, leaving the caller to decide.
        Log.Add(fields[0] ?? "");
        Log.Add(e.ToString());
        return EpwError.HeaderReadError;
      }
    }
  }
}
