/*
 * Stores a TYPICAL/EXTREME PERIODS line as rows of four strings: name, type, start day and end
 * day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using UtilityClasses;

namespace RVFileHandling.EPW
{
	class EPWTypicalAndExtremePeriods
	{

		private DataTable myTable { get; set; }

		public EPWTypicalAndExtremePeriods(DataTable table)
		{
			myTable = table;

			var stringList = new List<string> { "Name", "Type", "Start Day", "End Day" };
			foreach (var s in stringList)
			{
				table.Columns.Add(s);
			}
		}

		internal EpwError Parse(string[] fields)
		{
			int i = 1;

			try
			{
				// A count that is not a number throws and yields HeaderReadError. A count above
				// zero starts reading groups of four until the fields end; an incomplete last
				// group throws after the earlier rows are kept.
				if (Convert.ToInt32(fields[i++]) > 0)
				{
					while (i < fields.Length)
					{
						var row = myTable.NewRow();
						row["Name"] = fields[i++];
						row["Type"] = fields[i++];
						row["Start Day"] = fields[i++];
						row["End Day"] = fields[i++];

						myTable.Rows.Add(row);
					}
				}

				return EpwError.Ok;
			}
			catch (Exception e)
			{
				Log.Add(String.Format("{0} Field {1}", fields[0], i));
				Log.Add(e.ToString());
				return EpwError.HeaderReadError;
			}
		}
	}
}
