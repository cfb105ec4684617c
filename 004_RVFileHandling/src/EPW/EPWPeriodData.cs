using System;
using System.Collections.Generic;
using System.Data;
using UtilityClasses;

namespace RVFileHandling.EPW
{
	/*
		Epw numeric fields and missing values
		Field # Field Name              Units    Missing field value  Min, max and flags
		1       Year                    year     Not applicable       n/a
		2       Month                   month    Not applicable       min=1 max=12
		3       Day                     day      Not applicable       min=1 max=28,29,30 or 31 days (depending on month)
		4       Hour                    hour     Not applicable       min=1 max=24
		5       Minute                  minutes  Not applicable       =0
		6       Data Source and Uncertainty flags     alpha    Not  applicable       n/a
		7       Dry Bulb Temperature    C        99.9                 min=-70 max=70
		8       Dew Point Temperature   C        99.9                 min=-70 max=70
		9       Relative Humidity       %        999                  min=0 max=110
		10      Atmospheric Station Pressure       Pa       999999               min=31000 max=120000
		11      Extraterrestrial Horizontal Radiation Wh/m2    9999                 min=0
		12      Extraterrestrial Direct Normal Radiation      Wh/m2    9999                 min=0
		13      Horizontal Infrared Radiation Intensity       Wh/m2    9999                 min=0
		14      Global Horizontal Radiation    Wh/m2    9999                 min=0
		15      Direct Normal Radiation        Wh/m2    9999                 min=0
		16      Diffuse Horizontal Radiation   Wh/m2    9999                 min=0
		17      Global Horizontal Illuminance  lux      999999               min=0
		18      Direct Normal Illuminance      lux      999999               min=0
		19      Diffuse Horizontal Illuminance lux      9999                 min=0
		20      Zenith Luminance               Cd/m2    9999                 min=0
		21      Wind Direction                 degrees  999                  min=0 max=360
		22      Wind Speed                     m/s      999                  min=0 max=40
		23      Total Sky Cover                tenths   99                   min=0 max=10
		24      Opaque Sky Cover               tenths   99                   min=0 max=10
		25      Visibility                     km       9999
		26      Ceiling Height                 m        99999
		27      Present Weather Observation             9
		28      Present Weather Codes                   999999999
		29      Precipitable Water             mm       999
		30      Aerosol Optical Depth          thou     999
		31      Snow Depth                     cm       999
		32      Days Since Last Snowfall       Days     99
		33      Albedo                                  999
		34      Liquid Precipitation Depth     mm       999
		35      Liquid Precipitation Quantity  hr       99
	*/

	public class EPWPeriodData
	{
		/// <summary>
		/// Columns are in Fields order, so the index of a file field is also the column index.
		/// </summary>
		private DataTable MyTable { get; set; }
		private DataTable PrecisionTable { get; set; }

		/// <summary>
		/// Order must match the file's field order; data lines and localised name codes are matched
		/// by position. Fields default to used by RV unless set false.
		/// </summary>
		internal readonly List<EPWField> Fields = new List<EPWField>
		{
			// Fields 1,2,3,4,5
			new EPWField
			{
				ColumnName = "Year",
			},
			new EPWField
			{
				ColumnName = "Month",
			},
			new EPWField
			{
				ColumnName = "Day",
			},
			new EPWField
			{
				ColumnName = "Hour",
			},
			new EPWField
			{
				ColumnName = "Minute",
			},
			// 6
			new EPWField
			{
				ColumnName = "SourceAndUncertaintyFlags", IsUsedByRV = false
			},
			// 7
			new EPWField
			{
				ColumnName = "DryBulb", Units = "C",MissingValue = "99.9",
				Min = -70, Max = 70
			},
			// 8
			new EPWField
			{
				ColumnName = "DewPoint", Units = "C", MissingValue = "99.9",
				Min = -70, Max = 70
			},
			// 9
			new EPWField
			{
				ColumnName = "RelativeHumidity", Units = "%", MissingValue = "999",
				Min = 0, Max = 110
			},
			// 10
			new EPWField
			{
				ColumnName = "AtmosphericPressure", Units = "Pa", MissingValue = "999999",
				Min = 31000, Max = 120000
			},
			// 11
			new EPWField
			{
				ColumnName = "ExHorizontalRadiation", Units = "Wh/m2", MissingValue = "9999",
				Min=0
			},
			// 12
			new EPWField
			{
				ColumnName = "ExDirectNormalRadiation", Units = "Wh/m2", MissingValue = "9999",
				Min=0
			},
			// 13
			new EPWField
			{
				ColumnName = "HorizontalIDRadiation", Units = "Wh/m2", MissingValue = "9999",
				Min=0
			},
			// 14
			new EPWField
			{
				ColumnName = "GlobalHorizontalRadiation", Units = "Wh/m2", MissingValue = "9999",
				Min=0
			},
			// 15
			new EPWField
			{
				ColumnName = "DirectNormalRadiation",Units = "Wh/m2", MissingValue = "9999",
				Min=0
			},
			// 16
			new EPWField
			{
				ColumnName = "DiffuseHorizontalRadiation",Units = "Wh/m2", MissingValue = "9999",
				Min=0
			},
			// 17
			new EPWField
			{
				ColumnName = "GlobalHorizontalIlluminance", Units = "lux", MissingValue = "999999",
				Min=0
			},
			// 18
			new EPWField
			{
				ColumnName = "DirectNormalIlluminance", Units = "lux", MissingValue = "999999",
				Min=0
			},
			// 19
			new EPWField
			{
				ColumnName = "DiffuseHorizontalIlluminance", Units = "lux", MissingValue = "9999",
				Min=0
			},
			// 20
			new EPWField
			{
				ColumnName = "ZenithLuminance", Units = "Cd/m2", MissingValue = "9999",
				Min=0
			},
			// 21
			new EPWField
			{
				ColumnName = "WindDirection", Units = "°", MissingValue = "999",
				Min=0, Max=360
			},
			// 22
			new EPWField
			{
				ColumnName = "WindSpeed", Units = "m/s", MissingValue = "999",
				Min=0, Max=40
			},
			// 23
			new EPWField
			{
				ColumnName = "TotalSkyCover", Units = "tenths", MissingValue = "99",
				Min=0, Max=10
			},
			// 24
			new EPWField
			{
				ColumnName = "OpaqueSkyCover",Units = "tenths", MissingValue = "99",
				Min=0, Max=10
			},
			// 25
			new EPWField
			{
				ColumnName = "Visibility", Units = "km", MissingValue = "9999"
			},
			// 26
			new EPWField
			{
				ColumnName = "CeilingHeight", Units = "m", MissingValue = "99999"
			},
			//27
			new EPWField
			{
				ColumnName = "PresentWeatherObservation", IsUsedByRV = false, MissingValue = "9"
			},
			// 28
			new EPWField
			{
				ColumnName = "PresentWeatherCodes", IsUsedByRV = false, MissingValue = "999999999"
			},
			// 29
			new EPWField
			{
				ColumnName = "PrecipitateWater", Units = "mm", MissingValue = "999"
			},
			// 30
			new EPWField
			{
				ColumnName = "AerosolOpticalDepth", Units = "thou", MissingValue = "999"
			},
			// 31
			new EPWField
			{
				ColumnName = "SnowDepth", Units = "cm", MissingValue = "999"
			},
			// 32
			new EPWField
			{
				ColumnName = "DaysSinceLastSnowfall", Units = "Days", MissingValue = "99"
			},
			// 33
			new EPWField
			{
				ColumnName = "Albedo", MissingValue = "999"
			},
			// 34
			new EPWField
			{
				ColumnName = "LiquidPrecipitationDepth", Units = "mm", MissingValue = "999"
			},
			// 35
			new EPWField
			{
				ColumnName = "LiquidPrecipitationQuantity", Units = "hr", MissingValue = "99"
			}
		};
		
		public EPWPeriodData(DataTable table, DataTable unitsTable, DataTable precisionTable)
		{
			MyTable = table;
			PrecisionTable = precisionTable;

			// Units and precision each hold one row, created here before the columns exist and
			// filled as columns are added.
			var unitsRow = unitsTable.NewRow();
			unitsTable.Rows.Add(unitsRow);

			var precisionRow = precisionTable.NewRow();
			PrecisionTable.Rows.Add(precisionRow);

			foreach (var s in Fields)
			{
				var name = s.ColumnName;
				table.Columns.Add(name);

				unitsTable.Columns.Add(name);
				unitsTable.Rows[0][name] = s.Units;

				precisionTable.Columns.Add(name, typeof(int));
				// Precision starts at 0 and only grows as data lines are parsed.
				precisionTable.Rows[0][name] = 0;
			}
		}

		/// <summary>
		/// Fields are stored as strings by position; a line with more fields than Fields throws and
		/// stops the load.
		/// </summary>
		internal void Parse(string[] fields)
		{
			var i = 0;
			try
			{
				var row = MyTable.NewRow();

				// Assign empty values for missing data fields that are not used
				for (i = 0; i < fields.Length; i++)
				{
					// Only fields marked not used have their missing value blanked; used fields
					// keep it so ConvertToDRB can flag it.
					if (!Fields[i].IsUsedByRV && !string.IsNullOrEmpty(Fields[i].MissingValue) && fields[i].Equals(Fields[i].MissingValue))
					{
						row[i] = string.Empty;
					}
					else
					{
						row[i] = fields[i];
					}

					// Keeps the highest precision seen per column across all lines.
					var p = Utils.CalculatePrecision(fields[i]);
					if (p > (int)PrecisionTable.Rows[0].ItemArray[i])
					{
						var precRow = PrecisionTable.Rows[0];
						precRow.BeginEdit();
						precRow[i] = p;
						precRow.EndEdit();
					}
				}
				
				MyTable.Rows.Add(row);
			}
			catch (Exception e)
			{
				Log.Add(String.Format("Error adding data line at field {0}", i));
				Log.Add(e.ToString());
				throw;
			}
		}
	}
}
