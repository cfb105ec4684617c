/*
 * Stores a LOCATION line as nine Name/Value rows of raw strings, in fixed field order. Nothing is
 * parsed, so any text is accepted as long as the line has enough fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using UtilityClasses;

namespace RVFileHandling.EPW
{
	public class EPWLocation
	{
		private DataTable myTable { get; set; }

		// Note: "WMO" is actually a string, so the values in this table are strings
		public EPWLocation(DataTable table)
		{
			myTable = table;
			
			var stringList = new List<string> { "Name", "Value" };
			foreach (var s in stringList)
			{
				table.Columns.Add(s);
			}
		}

		/// <summary>
		/// Needs at least ten fields. A shorter line throws at the first missing index; rows added
		/// before it stay, that index is logged, and HeaderReadError is returned.
		/// </summary>
		internal EpwError Parse(string[] fields)
		{
			var i = 1;
			
			try
			{
				AddRow("City", fields[i++]);
				AddRow("Province", fields[i++]);
				AddRow("Country", fields[i++]);
				AddRow("Source", fields[i++]);
				AddRow("WMO", fields[i++]);
				AddRow("Latitude", fields[i++]);
				AddRow("Longitude", fields[i++]);
				AddRow("TimeZone", fields[i++]);
				// The last field is read without advancing i, so a failure logged here reports
				// index 9.
				AddRow("Elevation",fields[i]);

				return EpwError.Ok;
			}
			catch (Exception e)
			{
				Log.Add(String.Format("{0} Field {1}", fields[0], i));
				Log.Add(e.ToString());
				return EpwError.HeaderReadError;
			}
		}

		private void AddRow(string name, string value)
		{
			var row = myTable.NewRow();
			row["Name"] = name;
			row["Value"] = value;
			myTable.Rows.Add(row);
		}
	}
}
