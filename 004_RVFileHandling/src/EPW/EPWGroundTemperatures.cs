/*
 * Parses a GROUND TEMPERATURES line into one row per depth: a depth, three soil properties and
 * twelve monthly temperatures, all stored as doubles. The constructor creates and types the
 * columns, so Parse only adds rows. Parse failures are logged and returned as HeaderReadError
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using UtilityClasses;

namespace RVFileHandling.EPW
{
	class EPWGroundTemperatures
	{
		private DataTable MyTable { get; set; }

		public EPWGroundTemperatures(DataTable table)
		{
			MyTable = table;

			var stringList = new List<string>
			{
				"Ground Depth",
				"Soil Conductivity",
				"Soil Density",
				"Soil Specific Heat",
				"Jan",
				"Feb",
				"Mar",
				"Apr",
				"May",
				"Jun",
				"Jul",
				"Aug",
				"Sep",
				"Oct",
				"Nov",
				"Dec"
			};

			foreach (var s in stringList)
			{
				table.Columns.Add(s);
				// Setting DataType is allowed here because the table has no rows yet.
				table.Columns[s].DataType = typeof(double);
			}
		}
		/// <summary>
		/// fieldNo is the index of the last field consumed, and every read advances it first.
		/// </summary>
		internal EpwError Parse(string[] fields)
		{
			int fieldNo = 0;

			try
			{
				// <Number of Depths>
				int groundTempCount;
				// The depth count only gates parsing; the fields left on the line decide how many
				// rows are added, 16 per depth. With one depth the line has 18 fields, so the loop
				// runs once and ends when fieldNo is 17. An incomplete trailing group throws, but
				// rows added before it stay.
				if (Int32.TryParse(fields[++fieldNo], out groundTempCount))
					// There may be 0 or more sets of depth data
					while (fieldNo < fields.Length - 1)
					{
						var data = MyTable.NewRow();
						// <Ground Depth 1>
						data["Ground Depth"] = Double.Parse(fields[++fieldNo], CultureInfo.InvariantCulture);
						// <Soil Conductivity 1>
						data["Soil Conductivity"] = String.IsNullOrEmpty(fields[++fieldNo]) ? Double.NaN : Double.Parse(fields[fieldNo], CultureInfo.InvariantCulture);
						// <Soil Density 1>
						data["Soil Density"] = String.IsNullOrEmpty(fields[++fieldNo]) ? Double.NaN : Double.Parse(fields[fieldNo], CultureInfo.InvariantCulture);
						// <Soil Specific Heat 1>
						data["Soil Specific Heat"] = String.IsNullOrEmpty(fields[++fieldNo]) ? Double.NaN : Double.Parse(fields[fieldNo], CultureInfo.InvariantCulture);
						// <Ground Temps for each month 12>
						data["Jan"] = ReadMonthValue(fields[++fieldNo]);
						data["Feb"] = ReadMonthValue(fields[++fieldNo]);
						data["Mar"] = ReadMonthValue(fields[++fieldNo]);
						data["Apr"] = ReadMonthValue(fields[++fieldNo]);
						data["May"] = ReadMonthValue(fields[++fieldNo]);
						data["Jun"] = ReadMonthValue(fields[++fieldNo]);
						data["Jul"] = ReadMonthValue(fields[++fieldNo]);
						data["Aug"] = ReadMonthValue(fields[++fieldNo]);
						data["Sep"] = ReadMonthValue(fields[++fieldNo]);
						data["Oct"] = ReadMonthValue(fields[++fieldNo]);
						data["Nov"] = ReadMonthValue(fields[++fieldNo]);
						data["Dec"] = ReadMonthValue(fields[++fieldNo]);

						MyTable.Rows.Add(data);
					}

				return EpwError.Ok;
			}
			catch (Exception e)
			{
				// Logs the index of the field being read when the failure happened.
				Log.Add(String.Format("{0} Field {1}", fields[0], fieldNo));
				Log.Add(e.ToString());
				return EpwError.HeaderReadError;
			}
		}

		/// <summary>
		/// Returns a boxed double, or NaN for text that cannot be parsed, so a bad monthly value
		/// never fails the row.
		/// </summary>
		private object ReadMonthValue(string field)
		{
			double result;
			if (!Double.TryParse(field, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
				result = Double.NaN;

			return result;
		}
	}
}
