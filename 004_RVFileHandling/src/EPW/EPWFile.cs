/*
 * Reads an EPW weather file into a DataSet of named tables and then turns its hourly rows into a
 * single DRB file. Load must run first. It builds fresh tables, hands each one to its section
 * parser, and routes every line by its first comma-separated field, so any unrecognised keyword is
 * treated as a data row. ConvertToDRB then walks the PeriodData table and adds one hourly interval
 * per row, with one variable per used, non-null column. Both methods report through the same
 * BackgroundWorker: loading fills the ProgressLoadPercentage share and conversion fills the
 * ProgressConvertPercentage share after it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using DBUtil;
using UtilityClasses;

namespace RVFileHandling.EPW
{
	public class EPWFile
	{
		private EPWLocation _location;
		private EPWDesignConditions _designConditions;
		private EPWTypicalAndExtremePeriods _typicalAndExtremePeriods;
		private EPWGroundTemperatures _groundTemps;
		public EPWHolidayAndDST HolidaysAndDST;
		private EPWComments1 _comments1;
		private EPWComments2 _comments2;
		/// <summary>
		/// Date of the first data row. ConvertToDRB sets it and uses it as the origin for
		/// day-of-year numbers.
		/// </summary>
		private DateTime _startDate;
		public DataSet EpwFileData { get; set; }
		public EPWDataPeriods DataPeriods { get; set; }
		public EPWPeriodData PeriodData { get; set; }
		/// <summary>
		/// Message sent with every progress report; each phase sets it before its loop.
		/// </summary>
		private string Status { get; set; }

		/// <summary>
		/// Each call replaces EpwFileData and every section parser, so anything loaded earlier is
		/// dropped.
		/// </summary>
		internal void Load(BackgroundWorker worker, string fn)
		{
			EpwFileData = new DataSet("EPWData");
			EpwFileData.Tables.Add(new DataTable("Location"));
			EpwFileData.Tables.Add(new DataTable("DesignConditionsSource"));
			EpwFileData.Tables.Add(new DataTable("DesignConditionsHeating"));
			EpwFileData.Tables.Add(new DataTable("DesignConditionsCooling"));
			EpwFileData.Tables.Add(new DataTable("DesignConditionsExtremes"));
			EpwFileData.Tables.Add(new DataTable("TypicalAndExtremePeriods"));
			EpwFileData.Tables.Add(new DataTable("GroundTemperatures"));
			EpwFileData.Tables.Add(new DataTable("DST"));
			EpwFileData.Tables.Add(new DataTable("Holidays"));
			EpwFileData.Tables.Add(new DataTable("Comments1"));
			EpwFileData.Tables.Add(new DataTable("Comments2"));
			EpwFileData.Tables.Add(new DataTable("DataPeriods"));
			EpwFileData.Tables.Add(new DataTable("PeriodData"));
			EpwFileData.Tables.Add(new DataTable("PeriodDataUnits"));
			EpwFileData.Tables.Add(new DataTable("PeriodDataPrecision"));

			// Each parser adds its own columns to the table it is given, so all tables must exist
			// before this point.
			_location = new EPWLocation(EpwFileData.Tables["Location"]);
			_designConditions = new EPWDesignConditions(EpwFileData.Tables["DesignConditionsSource"], EpwFileData.Tables["DesignConditionsHeating"], EpwFileData.Tables["DesignConditionsCooling"], EpwFileData.Tables["DesignConditionsExtremes"]);
			_typicalAndExtremePeriods = new EPWTypicalAndExtremePeriods(EpwFileData.Tables["TypicalAndExtremePeriods"]);
			_groundTemps = new EPWGroundTemperatures(EpwFileData.Tables["GroundTemperatures"]);
			HolidaysAndDST = new EPWHolidayAndDST(EpwFileData.Tables["DST"], EpwFileData.Tables["Holidays"]);
			_comments1 = new EPWComments1(EpwFileData.Tables["Comments1"]);
			_comments2 = new EPWComments2(EpwFileData.Tables["Comments2"]);
			DataPeriods = new EPWDataPeriods(EpwFileData.Tables["DataPeriods"]);
			PeriodData = new EPWPeriodData(EpwFileData.Tables["PeriodData"], EpwFileData.Tables["PeriodDataUnits"], EpwFileData.Tables["PeriodDataPrecision"]);
			// Starting at -1 makes the first computed percentage, even 0, get reported.
			var lp = -1;
			Status = "Loading EPW file " + Path.GetFileName(fn);
			using (StreamReader sr = new StreamReader(fn))
			{
				// Byte length is the divisor for progress; an empty file never reaches the
				// division because ReadLine returns null at once.
				long length = sr.BaseStream.Length;

				string line;
				// Read and process lines from the file until the end of
				// the file is reached.
				while ((line = sr.ReadLine()) != null)
				{
					ProcessLine(line);
					// StreamReader buffers input, so Position moves in buffer-sized jumps. For
					// example, half the bytes read with a load share of 40 gives 20.
					var p = (int)(sr.BaseStream.Position * Importer.ProgressLoadPercentage/ length);

					if (p != lp)
					{
						worker.ReportProgress(p, Status);
						lp = p;
					}

					// Cancelling returns with the tables partly filled and sets no flag.
					if (worker.CancellationPending) return;
				}
			}
		}

		internal List<DRB.DRBFile> ConvertToDRB(BackgroundWorker worker)
		{
			var drb = new DRB.DRBFile {SourceType = DRB.DRBSourceType.EPW};
			try
			{
				var dataRowCount = EpwFileData.Tables["PeriodData"].Rows.Count;
				var i = 0;
				int lastProgress = -1;

				Status = "Processing weather data";


				// Data starts at midnight ending at 1.00 AM. So first hour is for interval 1. Years 8760 and 8784 we need to count back from this date.
				var firstRow = EpwFileData.Tables["PeriodData"].Rows[0];
				// An empty PeriodData table throws at Rows[0]; the outer catch logs the exception
				// and rethrows it.
				var yr = Convert.ToInt32(firstRow["Year"]);
				var mon = Convert.ToInt32(firstRow["Month"]);
				var day = Convert.ToInt32(firstRow["Day"]);
				_startDate = new DateTime(yr, mon, day);
				
				foreach (DataRow dataRow in EpwFileData.Tables["PeriodData"].Rows)
				{
					// Integer arithmetic: with a share of 50 and 8760 rows, row 4380 adds 25 to
					// the load share.
					var p = Importer.ProgressLoadPercentage + ((i++ * Importer.ProgressConvertPercentage) / dataRowCount);
					if (p != lastProgress)
					{
						
						worker.ReportProgress(p, Status);
						lastProgress = p;
					}


					
					var y = Convert.ToInt32(dataRow["Year"]);
					var m = Convert.ToInt32(dataRow["Month"]);
					var d = Convert.ToInt32(dataRow["Day"]);
					// EPW hours run 1 to 24 and each marks the end of its hour, so hour 1 becomes
					// start hour 0 with an end minute of 60.
					var h = Convert.ToInt32(dataRow["Hour"])-1;

					var endMinute = 60;

					// Uses the start year rather than the row's year. With a start of 1 January, a
					// 1 February row gives 31 days and a doy of 32; a 29 February row throws if
					// the start year is not a leap year.
					var days = new DateTime(_startDate.Year, m, d) - _startDate ;
					var doy = days.Days + 1;

					var timestamp = drb.AddInterval(DRB.IntervalType.Hourly, y, m, doy, d, h, 0, 0, endMinute);

					
					// Add variables with non null values
					foreach (DataColumn dbColumn in EpwFileData.Tables["PeriodData"].Columns)
					{
						var name = dbColumn.ColumnName;

						if ( !DBNull.Value.Equals(dataRow[name]))
						{
							switch (name)
							{
								// Date and time columns form the interval key and are not stored
								// as variables.
								case "Year":
								case "Month":
								case "Day":
								case "Hour":
								case "Minute":
									break;

								default:
									// Columns with no matching field, or marked as not used, add
									// nothing.
									var field = PeriodData.Fields.FirstOrDefault(f => f.ColumnName.Equals(name));
									if (field != null && field.IsUsedByRV)
									{
										// The units table holds a single row filled in by
										// EPWPeriodData.
										var units = EpwFileData.Tables["PeriodDataUnits"].Rows[0][name].ToString();

										var ordinal = dbColumn.Ordinal;

										// Variable name codes are the column ordinal offset by 14700. See epw_vocab_data strings in the language files.
										var code = 14700 + ordinal;
										var unitsCode = 14699;

										var localisedVariableName = LocalisedText.Current[code.ToString(), "RV"];
										// This is a special, reusable unit code that is not specific to epw weather data.
										var localisedUnitsName = LocalisedText.Current[unitsCode.ToString(), "RV"];

										var input = dataRow[name].ToString();

										double result;
										// Comparing parsed numbers means "99.90" matches a DryBulb
										// MissingValue of "99.9" just as "99.9" does.
										var parsedSuccessfully = double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out result);

										double missingValue;
										var missingValueParsedSuccefully = double.TryParse(field.MissingValue, NumberStyles.Float, CultureInfo.InvariantCulture, out missingValue);
										var missingValueIsInput = parsedSuccessfully && missingValueParsedSuccefully && result.Equals(missingValue);


										double value;

										if (String.IsNullOrEmpty(input) || missingValueIsInput)
										{
											// Double.MinValue is the value passed on for missing
											// or blank input.
											value = Double.MinValue;
										}
										else
										{
											try
											{
												value = Convert.ToDouble(input, System.Globalization.CultureInfo.InvariantCulture);
											}
											catch (Exception)
											{
												// Text that cannot be parsed is stored as missing
												// instead of stopping the conversion.
												value = Double.MinValue;
											}
										}

										drb.AddVariable(DRB.IntervalType.Hourly, timestamp, localisedVariableName, localisedUnitsName, units,
											string.Empty, value);
									}

									break;
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				// The bare throw keeps the original stack trace for the caller.
				throw;
			}

			var reports = new List<DRB.DRBFile> { drb };
			return reports;
		}

			
		/// <summary>
		/// Exceptions from any parser are logged and rethrown, which ends Load.
		/// </summary>
		private void ProcessLine(string line)
		{
			try
			{
				var dataError = EpwError.Ok;
				var fields = line.Split(',');

				if (fields.Length != 0)
				{
					switch (fields[0])
					{
						case "LOCATION":
							dataError = _location.Parse(fields);
							break;
						case "DESIGN CONDITIONS":
							dataError = _designConditions.Parse(fields);
							break;
						case "TYPICAL/EXTREME PERIODS":
							dataError = _typicalAndExtremePeriods.Parse(fields);
							break;
						case "GROUND TEMPERATURES":
							dataError = _groundTemps.Parse(fields);
							break;
						case "HOLIDAYS/DAYLIGHT SAVINGS":
							dataError = HolidaysAndDST.Parse(fields);
							break;
						case "COMMENTS 1":
							dataError = _comments1.Parse(fields);
							break;
						case "COMMENTS 2":
							dataError = _comments2.Parse(fields);
							break;
						case "DATA PERIODS":
							dataError = DataPeriods.Parse(fields);
							break;
						default:
							// Data rows land here. Their parser returns nothing, so only
							// exceptions from it stop the import.
							PeriodData.Parse(fields);
							break;
					}
				}

				// Log loading error if there is one
				if (dataError != EpwError.Ok)
				{
					// Section parsers log their own details and return a non-Ok code rather than
					// throwing, so the import goes on.
					Log.Add("Skipping since data is not currently used. Continuing with import.");
				}
			}
			catch (Exception e)
			{
				Log.Add(e.ToString());
				throw;
			}
		}
		
	}
}
