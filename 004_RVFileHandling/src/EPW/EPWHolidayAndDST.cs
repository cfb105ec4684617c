/*
 * Stores a HOLIDAYS/DAYLIGHT SAVINGS line as raw strings: three Name/Value rows in the DST table
 * and one Name/Day row per holiday.
 */
using System;
using System.Data;
using UtilityClasses;

namespace RVFileHandling.EPW
{
	public class EPWHolidayAndDST
	{
		private DataTable MyDST { get; set; }
		private DataTable MyHolidays { get; set; }

		public EPWHolidayAndDST(DataTable dst, DataTable holidays)
		{
			MyDST = dst;
			MyHolidays = holidays;

			MyDST.Columns.Add("Name");
			MyDST.Columns.Add("Value");

			MyHolidays.Columns.Add("Name");
			MyHolidays.Columns.Add("Day");
		}

		/// <summary>
		/// Index 0 is the keyword. The stated holiday count is skipped, and pairs are read until
		/// the fields run out.
		/// </summary>
		internal EpwError Parse(string[] fields)
		{
			var i = 1;
			
			try
			{
				AddRow(MyDST, "IsLeapYearObserved", fields[i++]);
				AddRow(MyDST, "DSTStart", fields[i++]);
				AddRow(MyDST, "DSTEnd", fields[i++]);

				// <Number of Holidays/Daylight Saving Periods>
				i++;

				// An odd trailing field throws on the missing Day. The rows added before it stay,
				// and the result is HeaderReadError.
				while (i < fields.Length)
				{
					var data = MyHolidays.NewRow();
					// <Holiday Name 1>
					data["Name"] = fields[i++];
					// <Holiday Day 1>
					data["Day"] = fields[i++];

					MyHolidays.Rows.Add(data);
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

		private void AddRow(DataTable table, string name, string value)
		{
			var row = table.NewRow();
			row["Name"] = name;
			row["Value"] = value;
			table.Rows.Add(row);
		}
	}
}
