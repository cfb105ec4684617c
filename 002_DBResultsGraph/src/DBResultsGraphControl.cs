using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DBUtil;
using Gigasoft.ProEssentials;
using Gigasoft.ProEssentials.Enums;
using Gigasoft.ProEssentials.EventArg;
using Gigasoft.ProEssentials.Structs;
using Microsoft.Win32;
using UtilityClasses;
using Log = UtilityClasses.Log;
using Settings = DBResultsGraph.Entry.Settings;

namespace DBResultsGraph
{
	[ProgId("DBResultsGraph.DBResultsGraphControl"), ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class DBResultsGraphControl : UserControl, IDBResultsGraphControl
	{
		private static readonly LocalisedText LocalisedText = LocalisedText.Current;
		private static int _count = 1;
		private CGraphSet _graphSet;
		private CGraphSet _convertedGraphSet;
		private PESGOGraph _myPesgo;
		private bool _isDirty;
		private bool _isCrosshairEnabled;
		private static string _yearText;
		private static CultureInfo _culture;
		private int _locale;
		private bool _mouseZoom;
		private static Point _tooltipLocation;
		private static int _lastMouseX = -1;
		private static int _lastMouseY = -1;
		private int _subsetIndexPreMove;

		public int DBControlIndex { get; set; }

		public HeatmapStatus HeatmapStatus { get; set; }

		public static Form Owner { get; set; }

		public readonly ColourPicker ColourPicker = new ColourPicker();

		public DBResultsGraphControl()
		{
			InitializeComponent();

			// The index is taken from a static counter, so it is unique for each instance within
			// the process and drives the control and chart names.
			DBControlIndex = _count++;
			Name = "DBResultsGraphControl" + DBControlIndex;

			// this is required because otherwise Pesgo controls inside a user control do not work at design time
			if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
			{
				// The chart is created only at run time, so every member that uses _myPesgo
				// assumes it is not in design mode.
				SetupPesgoControl();
			}
			dataGridView1.Visible = false;
			dataGridView1.Dock = DockStyle.Fill;
			dataGridView1.ContextMenuStrip = contextMenuStrip1;


			IsShowCrosshairEnabled = false;
			
			IsCalibrationHeatMapVisible = false;
		}

		~DBResultsGraphControl()
		{
			Dispose(false);
		}

		#region Fields

		public event EventHandler DataPointClicked;
		public event EventHandler LegendClicked;
		public event EventHandler MainTitleChanged;
		public event EventHandler SubTitleChanged;
		public event EventHandler SelectedGraphChanged;
		public event EventHandler SelectedGraphDeleted;
		public event EventHandler SelectedGraphRenamed;
		public event EventHandler DisplayRestoredToDefault;
		public event EventHandler CustomizeMenuExited;
		public event EventHandler CopyGraphsRequested;
		public event EventHandler GridSelected;
		public event EventHandler GraphSelected;
		public event EventHandler DirtyChanged;
		public event EventHandler ZoomChanged;
		public event EventHandler SelectedPlotChanged;

		public bool IsDirty
		{
			get => _isDirty;
			set
			{
				// DirtyChanged fires only on a real transition, not on every assignment.
				bool wasDirty = _isDirty;
				_isDirty = value;
				if (wasDirty != _isDirty)
				{
					DirtyChanged?.Invoke(this, new EventArgs());
				}
			}
		}

		public bool IsShowCrosshairEnabled
		{
			get => _isCrosshairEnabled;
			set => _isCrosshairEnabled = value;
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public CGraphSet GraphSet
		{
			get => _graphSet;
			set => _graphSet = value;
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public CGraphSet ConvertedGraphSet
		{
			get => _convertedGraphSet;
			set => _convertedGraphSet = value;
		}

		/// <summary>
		/// The calibration view uses a single user graph, because its second graph slot is taken by
		/// the generated heatmap.
		/// </summary>
		public int MaxNumberOfGraphs => IsCalibrationGraph ? 1 : 6;

		/// <summary>
		/// If this graph contains engineering calibration then use this property to set IsCalibrationGraph to true 
		/// before adding any graph data or refreshing the graph otherwise the graphs may not be displayed correctly.
		/// </summary>
		public bool IsCalibrationGraph { get; set; }

		/// <summary>
		/// If IsCalibrationHeatMapVisible=true, then there must be exactly two plots, which must original more or
		/// less simultaneously.
		/// </summary>
		public bool IsCalibrationHeatMapVisible
		{
			get => _myPesgo.IsCalibrationHeatMapVisible;
			set => _myPesgo.IsCalibrationHeatMapVisible = value;
		}

		public int CalibrationMetricsX
		{
			get => _myPesgo.CalibrationMetricsX;
			set => _myPesgo.CalibrationMetricsX = value;
		}

		public int CalibrationMetricsY
		{
			get => _myPesgo.CalibrationMetricsY;
			set => _myPesgo.CalibrationMetricsY = value;
		}

		public bool GraphMode { get; set; }

		public int Locale
		{
			get => _locale;
			set
			{
				_locale = value;
				switch (_locale)
				{
					case 1:
						_myPesgo.PeFunction.ChangeResoureces("PEGRPF.dll", 0, false, true);
						_culture = CultureInfo.GetCultureInfo("en-GB"); // english
						break;
					case 2:
						_myPesgo.PeFunction.ChangeResoureces("PEGRC32DIT.DLL", 0, false, true);
						_culture = CultureInfo.GetCultureInfo("IT-it"); // Italian
						break;
					case 3:
						_myPesgo.PeFunction.ChangeResoureces("PEGRC32DES.DLL", 0, false, true);
						_culture = CultureInfo.GetCultureInfo("es-ES"); // Spanish
						break;
					case 4:
						_myPesgo.PeFunction.ChangeResoureces("PEGRC32DFR.DLL", 0, false, true);
						_culture = CultureInfo.GetCultureInfo("fr-FR"); // French
						break;
					case 5:
						_myPesgo.PeFunction.ChangeResoureces("PEGRC32DPT.DLL", 0, false, true);
						_culture = CultureInfo.GetCultureInfo("pt-PT"); // Portuguese
						break;
					case 6:
						_myPesgo.PeFunction.ChangeResoureces("PEGRC32DDE.DLL", 0, false, true);
						_culture = CultureInfo.GetCultureInfo("de-DE"); // German
						break;
				}
				_yearText = LocalisedText.Current["14680", "RV"];
				// _yearText and _culture are static, so the most recent Locale setting applies to
				// every instance.
				_myPesgo.LocaliseGraph();
			}
		}

		public string ProjectPath { get; set; }

		/// <summary>
		/// If graph view is selected and the graphtype selected is a bar graph this returns true.
		/// </summary>
		public bool IsBarGraph => _myPesgo.IsBarGraph;

		public bool IgnoreDisplay { get; set; }

		public bool DisplayGraphTitles
		{
			get => _myPesgo.DisplayGraphTitles;
			set => _myPesgo.DisplayGraphTitles = value;
		}

		public bool DisplayDaysOfWeek
		{
			get => _myPesgo.DisplayDaysOfWeek;
			set => _myPesgo.DisplayDaysOfWeek = value;
		}

		public bool IncludeDatasetName
		{
			get => _myPesgo.IncludeDatasetName;
			set => _myPesgo.IncludeDatasetName = value;
		}

		public bool ShowInterpolatedValues
		{
			get => _myPesgo.ShowInterpolatedValues;
			set => _myPesgo.ShowInterpolatedValues = value;
		}

		public double CalibrationThresholdHourlyCVRMSE
		{
			get => _myPesgo.CalibrationThresholdHourlyCVRMSE;
			set => _myPesgo.CalibrationThresholdHourlyCVRMSE = value;
		}

		public double CalibrationThresholdMonthlyCVRMSE
		{
			get => _myPesgo.CalibrationThresholdMonthlyCVRMSE;
			set => _myPesgo.CalibrationThresholdMonthlyCVRMSE = value;
		}

		public double CalibrationThresholdHourlyNMBE
		{
			get => _myPesgo.CalibrationThresholdHourlyNMBE;
			set => _myPesgo.CalibrationThresholdHourlyNMBE = value;
		}

		public double CalibrationThresholdMonthlyNMBE
		{
			get => _myPesgo.CalibrationThresholdMonthlyNMBE;
			set => _myPesgo.CalibrationThresholdMonthlyNMBE = value;
		}

		public double CalibrationThresholdR2
		{
			get => _myPesgo.CalibrationThresholdR2;
			set => _myPesgo.CalibrationThresholdR2 = value;
		}

		public double CalibrationThresholdGOF
		{
			get => _myPesgo.CalibrationThresholdGOF;
			set => _myPesgo.CalibrationThresholdGOF = value;
		}

		public bool SiUnits { get; set; }
		public string EnergyUnits { get; set; }
		public string PowerUnits { get; set; }
		public bool DisplayTimestepAsPower { get; set; }
		public bool DisplayHourlyAsPower { get; set; }
		public bool DisplayDailyAsPower { get; set; }
		public bool DisplayMonthlyAsPower { get; set; }
		public bool DisplayYearlyAsPower { get; set; }

		public bool MarkDataPoints
		{
			get => _myPesgo.MarkDataPoints;
			set => _myPesgo.MarkDataPoints = value;
		}

		public bool MarkDataPointsUseThreshold
		{
			get => _myPesgo.MarkDataPointsUseThreshold;
			set => _myPesgo.MarkDataPointsUseThreshold = value;
		}

		public int MarkDataPointsThreshold
		{
			get => _myPesgo.MarkDataPointsThreshold;
			set => _myPesgo.MarkDataPointsThreshold = value;
		}

		public bool MarkDataPointsSet
		{
			get => _myPesgo.MarkDataPointsSet;
			set => _myPesgo.MarkDataPointsSet = value;
		}
		
		public bool FadeEnabled
		{
			get => _myPesgo.FadeEnabled;
			set => _myPesgo.FadeEnabled = value;
		}
		
		public int FadePercentage
		{
			get => _myPesgo.FadePercentage;
			set => _myPesgo.FadePercentage = value;
		}
		#endregion

		#region Public Methods

		#region COM Registration

		// Called when the assembly is registered or unregistered for COM.

		[ComRegisterFunction]
		public static void RegisterClass(string key)
		{
			var s = new StringBuilder(key);
			// COM passes the full registry path, so the hive prefix is removed to get a key
			// relative to ClassesRoot.
			s.Replace(@"HKEY_CLASSES_ROOT\", "");
			using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(s.ToString(), true))
			{
				// The empty Control subkey is what marks this class as an ActiveX control for COM
				// hosts.
				using (k.CreateSubKey("Control")) {}
				using (RegistryKey e = k.OpenSubKey("InprocServer32", true))
				{
					e.SetValue("CodeBase", Assembly.GetExecutingAssembly().CodeBase);
					e.Close();
				}
			}
		}

		[ComUnregisterFunction]
		public static void UnregisterClass(string key)
		{
			var s = new StringBuilder(key);
			s.Replace(@"HKEY_CLASSES_ROOT\", "");
			using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(s.ToString(), true))
			{
				k.DeleteSubKey("Control", false);
				using (RegistryKey e = k.OpenSubKey("InprocServer32", true))
				{
					e.DeleteValue("CodeBase", false);
				}
			}
		}

		#endregion

		public static DialogResult GetItemFromDialog(string dialogTitle, string prompt, string defaultText, out string resultText)
		{
			DialogResult dr;
			using (new CenterWinDialog(Owner))
			{
				var dlg = new InputDialog
				{
					StartPosition = FormStartPosition.CenterParent,
					Text = string.IsNullOrEmpty(dialogTitle) ? LocalisedText["14895", "RV"] : dialogTitle,
					Prompt = prompt,
					InputText = defaultText
				};

				dr = dlg.ShowDialog();
				// Anything other than OK returns an empty string, so callers cannot tell a cancel
				// apart from empty input.
				resultText = dr == DialogResult.OK ? dlg.InputText : "";
				dlg.Dispose();
			}
			return dr;
		}

		public static string StringDate(double currentDate, bool displayTime)
		{
            DateTime dt = DateTime.FromOADate(currentDate);
			// The year shown counts 2002 as year 1. For example, a 2003 date appears as year 2.
			return string.Format("{0} {1} {2}", _yearText, (dt.Year - IntervalDate.BaseYear) + 1, dt.ToString("MMM dd", _culture)) +
					(displayTime ? " " + dt.ToShortTimeString() : string.Empty);
		}

		/// <summary>
		/// Returns the index of the input into 'Results' that corresponds to the supplied 'timeIndex'.
		/// 'timeIndex' is the row number in the grid, and is usually synonymous with the index in 'Results'.
		/// The one key exception is when using 'graphSet.Frequency==TimestepAggregation.Timestep', because
		/// may be multiple 'timestep' simulation values per hour, unless 'combine_identical_timesteps' is false.
		/// </summary>
		/// <param name="graphSet">The parent graphSet to which the plot belongs</param>
		/// <param name="timestepsUsed"></param>
		/// <param name="freq"></param>
		/// <param name="plot">The plot for which the index needs to be determined.</param>
		/// <param name="timeIndex">The index of the grid row corresponding to the required time.</param>
		/// <param name="showInterpolatedValues">Whether to include interpolated values or not</param>
		/// <returns>index of the input into TimesSequence</returns>
		public static int GetTimeIndex(CGraphSet graphSet, List<int> timestepsUsed, FrequencyType freq, PlotData plot, int timeIndex, bool showInterpolatedValues)
		{
			if (plot == null)
			{
				return -1;
			}

			if (freq != FrequencyType.Timestep)
			{
				// Outside the timestep case, grid rows and result indices correspond one to one,
				// so anything out of range is rejected rather than mapped.
				if (timeIndex < 0 || timeIndex >= graphSet.AllConvertedPlots.Results[plot].Count)
				{
					return -1; // tell caller not to bother calling SetValue for this inc/subset
				}
				return timeIndex; // simple as results and times line up perfectly
			}

			// special handling for timestep because may have multiple overlapping data
			var stepsPerHour = new List<int>{0}; // add extra zero onto front, then let the expansion do its work.
			stepsPerHour.AddRange(timestepsUsed); // 0 serves as the marker for the end of the hour.
			// The 60-minute mark is the same instant as the next hour's 0, so leaving it in would
			// give that instant two rows and shift every later hour.
			stepsPerHour.Remove(60); // take out 60, if it is there, because it is handled by the zero we prepend.

			// Each hour is laid out as one row per entry of stepsPerHour, with the prepended 0
			// marking the top of the hour. For example, with timestepsUsed {15, 30, 45, 60} the
			// list becomes {0, 15, 30, 45}, so 4 rows per hour and row 6 is hour 1, minute 30.
			int hourIndex = timeIndex / stepsPerHour.Count; // determine the hour this time step is in
            int stepInHour = stepsPerHour[timeIndex % stepsPerHour.Count]; // determine the time within the hour (includes final 0)
			// A minute that is not a multiple of this plot's own timestep has no real sample
			// behind it, so the row is skipped unless interpolated values are wanted.
			if (!showInterpolatedValues && stepInHour % plot.Interval.Timestep != 0)
				return -1; // not a multiple therefore interpolated, therefore not wanted, tell clientcode not to bother

			// This converts the minute count into this plot's own sample index. Continuing the
			// example, a 15-minute plot gives (60 + 30) / 15 = 6, and a 30-minute plot gives 90 /
			// 30 = 3.
			return ((hourIndex * 60) + stepInHour) / plot.Interval.Timestep; // index is the time in actual steps
		}

		public void DoRefresh()
		{
			_myPesgo.UpdateLegends();
			_myPesgo.UpdateCrossHairData();
			_myPesgo.SetDstAnnotations();
			_myPesgo.Refresh();
		}

		public void Initialise()
		{
			GraphSet = null;
			GraphMode = true;
			ProjectPath = "";
			IgnoreDisplay = false;
			
			Dock = DockStyle.Fill;
			DisplayGraphTitles = true;
			DisplayDaysOfWeek = false;
			IncludeDatasetName = false;
			Location = new Point(968, 7);
			Margin = new Padding(2, 2, 2, 2);
			Name = "dbResultsGraphControl" + DBControlIndex;
			ProjectPath = null;
			ShowInterpolatedValues = false;
			Size = new Size(52, 41);
			TabIndex = 28;
			Display();
			IsDirty = false;
		}

		/// <summary>
		/// when combining axes with no consistent units, need to be able to align the ranges like combining metres and centimetres
		/// </summary>
		public void UpdateAxisSettings()
		{
			PlotData newPlot = _convertedGraphSet.CurrentGraph.SelectedPlot;

			/* The order of the converted plots does not match the order of the
				* original graphSet, so we cannot rely on a simple index lookup to match
				* up the converted plot with the original. Find the original that needs
				* the range updated from the pesubsetindex that must be unique within
				* the graph set. */
			PlotData oldPlot = _graphSet.GetPlotByIndex(newPlot.PESubsetIndex);

			bool useDefaultRange = newPlot.MyAxis.UseDefaultRange;
			oldPlot.MyAxis.UseDefaultRange = useDefaultRange;
			if (!useDefaultRange)
			{
				if (newPlot.MyAxis.Units == "F")
				{
					var u = new UnitConverter();
					oldPlot.MyAxis.RangeMax = u.ConvertBack(newPlot.MyAxis.Units, oldPlot.MyAxis.Units, newPlot.MyAxis.RangeMax);
					oldPlot.MyAxis.RangeMin = u.ConvertBack(newPlot.MyAxis.Units, oldPlot.MyAxis.Units, newPlot.MyAxis.RangeMin);
				}
				else // non temperature
				{
					double percentageChange = 0;
					// Only the result ratio is used as the scale, so this assumes the conversion
					// is purely multiplicative. For example, an old max of 1000 and a new max of 1
					// gives 0.001, and the new range 0 to 2 maps back to 0 to 2000.
					if (oldPlot.MaxResult != 0) // could equally use min result, as max and min will be in the same ratio, as is assumed in the following statement. : normalRange.Max / values.Max == normalRange.Min / values.Min
					{
						percentageChange = newPlot.MaxResult / oldPlot.MaxResult;
					}
					else if (oldPlot.MinResult != 0)
					{
						percentageChange = newPlot.MinResult / oldPlot.MinResult;
					}
					// A zero ratio means both the max and min results were zero, so there is
					// nothing to scale by. The inverted range of -1 to 1 is written as a marker,
					// and a warning is logged.
					if (percentageChange.Equals(0)) // percentageChange was zero
					{
						DBEventLog<EventId>.Write(EventLogEntryType.Warning, EventId.MinimalRange, oldPlot.ReportType, oldPlot.Area, newPlot.Unit, oldPlot.Unit);
						oldPlot.MyAxis.RangeMax = -1.0;
						oldPlot.MyAxis.RangeMin = 1.0;
					}
					else
					{
						// avoid divide by zero errors
						oldPlot.MyAxis.RangeMax = newPlot.MyAxis.RangeMax / percentageChange;
						oldPlot.MyAxis.RangeMin = newPlot.MyAxis.RangeMin / percentageChange;
					}
				}
			}
		}

		private void ConvertPlotAxis(Axis axis)
		{
			bool useDefaultRange = axis.UseDefaultRange;
			PlotData convertedPlot = axis.Plots[0];
			PlotData orignalPlot = _graphSet.GetPlotByIndex(convertedPlot.PESubsetIndex);
			convertedPlot.MyAxis.UseDefaultRange = useDefaultRange;
			if (!useDefaultRange)
			{
				// Temperature is not proportional to its values (it has an offset), so the range
				// goes through the unit converter instead of the result ratio.
				if (convertedPlot.MyAxis.Units == "F")
				{
					var u = new UnitConverter();
					convertedPlot.MyAxis.RangeMax = u.Convert(orignalPlot.MyAxis.Units, convertedPlot.MyAxis.Units, convertedPlot.MyAxis.RangeMax);
					convertedPlot.MyAxis.RangeMin = u.Convert(orignalPlot.MyAxis.Units, convertedPlot.MyAxis.Units, convertedPlot.MyAxis.RangeMin);
				}
				else
				{
					// non temperature
					double percentageChange = 0;
					// This is the reverse of UpdateAxisSettings: the original axis range is
					// multiplied by the result ratio to get the converted range. For example, an
					// original range of 0 to 2000 with a ratio of 0.001 gives 0 to 2.
					if (orignalPlot.MaxResult != 0) // could equally use min result, as max and min will be in the same ratio, as is assumed in the following statement. : normalRange.Max / values.Max == normalRange.Min / values.Min
					{
						percentageChange = convertedPlot.MaxResult / orignalPlot.MaxResult;
					}
					else if (orignalPlot.MinResult != 0)
					{
						percentageChange = convertedPlot.MinResult / orignalPlot.MinResult;
					}

					if (percentageChange.Equals(0))
					{
						// If percentageChange is still zero, then reset the range of the original plot axis
						DBEventLog<EventId>.Write(EventLogEntryType.Warning, EventId.MinimalRange, orignalPlot.ReportType, orignalPlot.Area, orignalPlot.Unit, convertedPlot.Unit);
						orignalPlot.MyAxis.RangeMax = 0;
						orignalPlot.MyAxis.RangeMin = 0;
					}
					else
					{
						convertedPlot.MyAxis.RangeMax = orignalPlot.MyAxis.RangeMax * percentageChange;
						convertedPlot.MyAxis.RangeMin = orignalPlot.MyAxis.RangeMin * percentageChange;
					}
				}
			}
		}

		public void UndoZoom()
		{
			_myPesgo.PeFunction.UndoZoom();
			if (ConvertedGraphSet != null)
			{
				_myPesgo.SetPagingSize();
			}
			// Undoing a zoom changes the saved view state, so the control is marked dirty even
			// when nothing was zoomed.
			IsDirty = true;
		}

		public bool AddNewGraph(bool promptForGraphName)
		{
			bool success = _graphSet.Add(promptForGraphName);
			if (success)
			{
				IsDirty = true;
			}
			return success;
		}

		public void ChangeMainTitle()
		{
			if (_graphSet.ChangeMainTitle())
			{
				IsDirty = true;
				Display();
				MainTitleChanged?.Invoke(this, null);
			}
		}

		public void ChangeSubTitle()
		{
			if (_graphSet.ChangeSubTitle())
			{
				IsDirty = true;
				Display();
				SubTitleChanged?.Invoke(this, null);
			}
		}

		public void RenameCurrentGraph()
		{
			if (_graphSet.RenameCurrent())
			{
				IsDirty = true;
				Display();
				SelectedGraphRenamed?.Invoke(this, null);
			}
		}

		/// <summary>
		/// If there is an exact match for the plot in the current graph, remove it.
		/// </summary>
		/// <param name="resultsSetId">pass empty string to ignore</param>
		/// <param name="reportType"></param>
		/// <param name="area"></param>
		/// <param name="schedule"></param>
		/// <param name="units"></param>
		/// <param name="sourceUnits"></param>
		public bool RemovePlotFromCurrentGraph(string resultsSetId, string reportType, string area, string schedule, string units, string sourceUnits)
		{
			// search for the plot that exactly matches the error specifiers in the list off errors, find in the current graph.
			// cannot use the _graphSet[i][j] directly or it may be the wrong one (if the key is zero the family and some id will be unset zero!!)
			PlotData foundPlot = GraphSet.CurrentGraph.FindPlot(resultsSetId, reportType, area, schedule, units, sourceUnits);
			if (foundPlot != null)
			{
				GraphSet.CurrentGraph.RemovePlot(foundPlot);
				// Removing a plot changes the measured/simulated pair, so the cached calibration
				// statistics no longer apply.
				NewCalibrationCalcRequired();
				IsDirty = true;
			}
			return (foundPlot != null);
		}

		public void DeleteCurrentGraph()
		{
			if (MessageBox.Show("'" + _graphSet.CurrentGraph.Title + "' " + LocalisedText["14892", "RV"] + "?", LocalisedText["14893", "RV"], MessageBoxButtons.YesNo) == DialogResult.Yes)
			{
				if (_graphSet.RemoveCurrent())
				{
					// The converted set is kept in step with the original before Display rebuilds
					// it.
					_convertedGraphSet.RemoveCurrent();
					IsDirty = true;
				    Display();
					SelectedGraphDeleted?.Invoke(this, null);
					NewCalibrationCalcRequired();
				}
			}
		}

		public void RestoreGraphSettings()
		{
			if (_myPesgo.RestoreDefaults(_convertedGraphSet))
			{
				// The shown set is rebuilt from _graphSet on every Display, so its titles are
				// reset too, or the next Display would bring the old ones back.
				_graphSet.MainTitle = "";
				_graphSet.SubTitle = "";
				IsDirty = true;
				// also inform the client
				DisplayRestoredToDefault?.Invoke(this, null);
			}
		}

		public void GetGraphs(out CGraphSet graphs)
		{
			graphs = _graphSet;
		}

		public void Display()
		{
			// IgnoreDisplay skips exactly one Display call and then resets itself.
			if (IgnoreDisplay)
			{
				IgnoreDisplay = false;
				return;
			}
			if (_graphSet == null || _graphSet.MyGraphs.Count < 1)
			{
				_myPesgo.Hide();
				dataGridView1.Hide();
				return;
			}
			using (new WaitCursor())
			{
				// Calibration setup can add or remove the heatmap graph in _graphSet, so it has to
				// run before the clone or the converted set would not match it.
				SetCalibrationHeatmap();

				// Convert _graphSet into a new set with the converted units so that any further manipulation, edits,
				// undo zooms etc deal with the converted units, rather than the original units, that we must retain for 
				// write back to the file
				_convertedGraphSet = _graphSet.DeepClone(_graphSet.MainTitle, _graphSet.SubTitle, _graphSet.Frequency);

				// Need to calculate the number of plots so the pesgo PEP_nNumPoints parameter can be set properly
				_convertedGraphSet.GetPlotCounts();

				// Convert the converted set
				ConvertDataSets(_convertedGraphSet);

				if (_convertedGraphSet != null)
				{
					foreach (GraphData graph in _convertedGraphSet.MyGraphs)
					{
						// This deals with changes in selection from the grid.
						graph.SelectedPlotChanging += OnSelectedPlotChanging;
						graph.SelectedPlotChanged += OnSelectedPlotChanged;
					}

					_convertedGraphSet.SetPlotsPerAxisAllGraphs();
				}

				if (GraphMode)
				{
					RaiseGraphSelectedEvent();
					_myPesgo.Show();
					dataGridView1.Hide();
					_myPesgo.DisplayGraph(_convertedGraphSet); // display the converted set

					// Now hand the PE Index's across to the items in the original set, so that the
					// converted set and the original set stay in step.
					for (int p = 0; p < _convertedGraphSet.MyGraphs.Count; p++)
					{
						GraphData convertedGraphData = _convertedGraphSet.MyGraphs[p];
						GraphData graphGraphData = _graphSet.MyGraphs[p];
						for (int s = 0; s < graphGraphData.Plots.Count; s++)
						{
							// GraphData.Plots returns the full set, not a subset.
							graphGraphData.Plots[s].PESubsetIndex = convertedGraphData.Plots[s].PESubsetIndex;
						}
					}
				}
				else
				{
					GridSelected?.Invoke(this, null);
					dataGridView1.Show();
					_myPesgo.Hide();
					DisplayGrid(_convertedGraphSet);
				}
			}
		}

		private void OnSelectedPlotChanging(object sender, GraphData.PlotChangeEventArgs args)
		{
			var graph = sender as GraphData;
			var plotIndex = args.PlotPeIndex;
			if (graph == null || plotIndex == -1)
			{
				return;
			}
			ClearAxisHighlight(plotIndex);
		}

		private void OnSelectedPlotChanged(object sender, GraphData.PlotChangeEventArgs args)
		{
			var graph = sender as GraphData;
			var plotIndex = args.PlotPeIndex;
			if (graph != null)
			{
				if (plotIndex != -1)
				{
					SetAxisHighlight(plotIndex);

					// Update cursor when selected plot changes
					if (_myPesgo.IsCrosshairEnabled)
					{
						_myPesgo.PeUserInterface.Cursor.Subset = plotIndex;
						_myPesgo.UpdateCrossHairData();
						IsDirty = true;
					}
				}
				SelectedPlotChanged?.Invoke(this, new SelectedPlotChangedEventArgs {PlotIndex = plotIndex});
				_myPesgo.RaiseSelectedPlot();
			}
		}

		private void RaiseGraphSelectedEvent()
		{
			GraphSelected?.Invoke(this, null);
			_myPesgo.Refresh();
		}

		private void ConvertDataSets(CGraphSet graphSet)
		{
			FinalResults result = graphSet.GetAllPlotResults(true); // need a compact version - no extra items for multiple lines in a single chart
			foreach(GraphData g in graphSet.MyGraphs)
			{
				foreach(PlotData p in g.Plots)
				{
					ConvertPlot(p, result.TimeSequence); // converts the units if needed adjusts the interval and results in the plot
				}
				foreach (Axis a in g.Axes)
				{
					ConvertPlotAxis(a); // converts the range of the axis if needed
				}
			}
			// Called on the converted set after every plot is converted, so the cached results
			// hold converted values.
			_convertedGraphSet.AllConvertedPlots = _convertedGraphSet.GetAllPlotResults(true); // need a compact version - no extra items for multiple lines in a single chart
		}

		private void ConvertPlot(PlotData plot, IList<double> timeSequence)
		{
			var uc = new UnitConverter();
			string orignalUnits = plot.Unit;
			string targetUnits = orignalUnits;
			bool unitsChanged = false;
			bool scaleFactorChanged = false;
			var convertedResults = new List<double>();
			string powerOrEnergyUnits;
			int timestepsPerHour = plot.Interval.TimestepsPerHour;
			FrequencyType frequency = plot.Interval.Frequency;
			bool wantPowerPlot = WantPowerPlot(frequency);

			powerOrEnergyUnits = orignalUnits;
			DateTime startDate = plot.Interval.StartDate;
			int c = 0;
			foreach (double result in plot.Results)
			{
				DateTime currentDateTime;
				// Plots can hold more results than there are shared time entries. Any extra
				// results are stamped with the interval end date.
				if (c >= timeSequence.Count)
				{
					currentDateTime = plot.Interval.EndDate;
				}
				else
				{
					try
					{
						// Dates are offsets from the first time entry added to the plot's start,
						// so plots that start at different times keep their own calendar.
						currentDateTime = startDate.AddDays(timeSequence[c] - timeSequence[0]);
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex);
						throw;
					}
				}
				int year = currentDateTime.Year;
				int month = currentDateTime.Month;
				// This holds the day count of the month, not a day of the month. It is passed on
				// as the period length for the power/energy conversion.
				int daysInMonth = DateTime.DaysInMonth(currentDateTime.Year, currentDateTime.Month); // the number of days in the month. 

				// overcome preview bug if aggregation was done. due to how the results are timestamped.
				// there is one result per period, so the date could be incorrect depending on the
				// exact aggregation period start-end dates & times. to overcome this need to use the start date of
				// the intervalDate objct to get the month, not the effective.
				if (_graphSet.Frequency == FrequencyType.Month)
				{
					IntervalDate startIntervalDate = plot.Interval;
					IntervalDate endIntervalDate = plot.End;
					int endYear = endIntervalDate?.EndDate.Year ?? year;
					// For a partial first month, the length is the number of simulated days up to
					// the start date; the same month of a later year is not the first.
					if(month == startIntervalDate.Month && year == startDate.Year)
					{
						daysInMonth = startIntervalDate.DayOfSim;
					}
					else if(endIntervalDate != null && currentDateTime.Year == endYear && month == endIntervalDate.Month)
					{
						// For the last month, the days of the first month and all whole months in
						// between are subtracted from the end day-of-simulation. This leaves only
						// the days simulated in that month.
						int totalDays = startIntervalDate.DayOfSim;
						for (int j = startIntervalDate.Month + 1; j < endIntervalDate.Month; j++)
						{
							totalDays += DateTime.DaysInMonth(currentDateTime.Year, j);
						}
						daysInMonth = endIntervalDate.DayOfSim - totalDays;
					}
				}

				// The converter can change powerOrEnergyUnits (for example from energy to power).
				// Every later unit test uses that updated value, not the original units.
				double convertedResult = uc.ConvertToPowerOrEnergy(year, month, daysInMonth, wantPowerPlot, orignalUnits, result, timestepsPerHour, plot.Interval, out powerOrEnergyUnits);
				convertedResults.Add(convertedResult);
				c++;
			}
			plot.MyAxis.Units = powerOrEnergyUnits;
			string newUnits;
			// Only the first check that returns true sets newUnits. If all three return false,
			// newUnits still holds whatever the last check wrote, and the ratio branch below reads
			// it.
			if (uc.NeedToConvertEnergy(SiUnits, wantPowerPlot, EnergyUnits, powerOrEnergyUnits, out newUnits) ||
			    uc.NeedToConvertPower(SiUnits, wantPowerPlot, PowerUnits, powerOrEnergyUnits, out newUnits) ||
			    uc.NeedToConvertOther(SiUnits, EnergyUnits, PowerUnits, powerOrEnergyUnits, out newUnits)
			)
			{
				targetUnits = newUnits;
				unitsChanged = true;
			}
			string testUnits;
			string testNumerator;
			if (unitsChanged)
			{
				convertedResults = convertedResults.Select(result => uc.Convert(powerOrEnergyUnits, targetUnits, result, out newUnits)).ToList();
			}
			else
			{
				// Ratio units such as cost per area are handled here. The numerator and the
				// denominator are each converted separately toward the settings' power or energy
				// units.
				if (newUnits.Contains("/"))
				{
					string[] denominators = { "(m3/s)", "(W/K)", "kW", "m2", "m3" };
					foreach (string currentDenominator in denominators)
					{
						// The match is anchored at the end, so only a trailing denominator counts.
						// The first one in array order wins, and the loop breaks after it.
						var pattern = $"^.+\\/{currentDenominator}$";
						var rg = new Regex(pattern);
						if (rg.IsMatch(newUnits))
						{
							var numerator = newUnits.Replace($"/{currentDenominator}", "");
							uc.DecomposeUnits(wantPowerPlot ? Settings.PowerUnits : Settings.EnergyUnits, out testUnits, out var strippedNumeratorUnits);

							uc.Convert(numerator, strippedNumeratorUnits, 1.0d, out var numeratorUnits);

							// A NaN result means the two units cannot be converted into one
							// another. The next branch then tries a conversion with no fixed
							// target, such as a temperature change of system.
							if (!double.IsNaN(uc.Convert(numerator, strippedNumeratorUnits, 1.0d, out numeratorUnits)))
							{
								convertedResults = convertedResults.Select(result => uc.Convert(numerator, strippedNumeratorUnits, result, out numeratorUnits)).ToList();
								newUnits = newUnits.Replace(numerator, numeratorUnits);
							}
							else if(SiUnits != uc.IsSiUnit(strippedNumeratorUnits) && !double.IsNaN(uc.Convert(numerator, null, 1.0d, out numeratorUnits)))
							{
								// the unit is a temperature unit that could be converted to either F or C. Current unit does not have the same SI system as required. so convert
								convertedResults = convertedResults.Select(result => uc.Convert(numerator, null, result, out numeratorUnits)).ToList();
								newUnits = newUnits.Replace(numerator, numeratorUnits);
							}

							uc.DecomposeUnits(wantPowerPlot ? Settings.PowerUnits : Settings.EnergyUnits, out testNumerator, out var strippedDenominatorUnits);
							// A "$/" prefix is added so the converter treats the denominator as a
							// per-unit quantity and inverts its scaling.
							if (!double.IsNaN(uc.Convert("$/" + currentDenominator, strippedDenominatorUnits, 1.0d, out var denominatorUnits)))
							{
								convertedResults = convertedResults.Select(result => uc.Convert("$/" + currentDenominator, strippedDenominatorUnits, result, out denominatorUnits)).ToList();
								newUnits = newUnits.Replace(currentDenominator, denominatorUnits.Replace("$/", ""));
							}
							else if (!SiUnits && !double.IsNaN(uc.Convert("$/" + currentDenominator, null, 1.0d, out denominatorUnits)))
							{
								convertedResults = convertedResults.Select(result => uc.Convert("$/" + currentDenominator, null, result, out denominatorUnits)).ToList();
								newUnits = newUnits.Replace(currentDenominator, denominatorUnits.Replace("$/", ""));
							}

							unitsChanged = true;
							break;
						}
					}
				}
			}

			// The scale factor applies after unit conversion, so both can affect one plot. A
			// factor of exactly 1 leaves the results untouched.
			double scaleFactor = uc.GetScaleFactor(wantPowerPlot, newUnits, wantPowerPlot ? Settings.PowerUnits : Settings.EnergyUnits, out var finalUnits);
			if (!scaleFactor.Equals(1.0d))
			{
				scaleFactorChanged = true;
				convertedResults = convertedResults.Select(result => result * scaleFactor).ToList();
			}

			// Only the converted plot is altered here; the original graph set keeps the unconverted data.
			if (unitsChanged || scaleFactorChanged)
			{
				// the results, the units, the area text and the axis units may all have changed.
				plot.Results = convertedResults;
				plot.Unit = finalUnits;
				// The unit shown in brackets inside the area label is rewritten so the label
				// matches the converted values.
				plot.Area = plot.Area.Replace("[" + orignalUnits + "]", "[" + finalUnits + "]");
				plot.MyAxis.Units = finalUnits;
			}
		}

		private bool WantPowerPlot(FrequencyType frequency)
		{
			bool wantPowerPlot = false;
			switch (frequency)
			{
				case FrequencyType.Timestep:
					wantPowerPlot = DisplayTimestepAsPower;
					break;
				case FrequencyType.Hour:
					wantPowerPlot = DisplayHourlyAsPower;
					break;
				case FrequencyType.Day:
					wantPowerPlot = DisplayDailyAsPower;
					break;
				case FrequencyType.Month:
					wantPowerPlot = DisplayMonthlyAsPower;
					break;
                case FrequencyType.Annual:
                case FrequencyType.RunPeriod:
					wantPowerPlot = DisplayYearlyAsPower;
					break;
			}
			return wantPowerPlot;
		}

		/// <summary>
		/// Saves all of the plots in the set to a csv file.
		/// </summary>
		/// <returns>The filepath of the saved file, or the empty string if nothing was saved.</returns>
		public string SaveSelectedResultsToCSV()
		{
			// GetPlotCounts returns false when there is nothing to write, and no dialog is shown
			// in that case.
			if (_convertedGraphSet == null || !_convertedGraphSet.GetPlotCounts())
			{
				return "";
			}

			SaveSelectedToCSV.DefaultExt = "csv";
			SaveSelectedToCSV.Filter = "SyraTix|*.csv";
			SaveSelectedToCSV.Title = LocalisedText["14894", "RV"];
			SaveSelectedToCSV.RestoreDirectory = true;
			SaveSelectedToCSV.FileName = "";
			if (!string.IsNullOrEmpty(ProjectPath))
			{
				SaveSelectedToCSV.FileName = Disc.GetFileNameWithoutExtension(ProjectPath);
			}

			if (SaveSelectedToCSV.ShowDialog() != DialogResult.OK)
			{
				return "";
			}
			// We needs list separator to align properly with Regional settings
			string sep = CultureInfo.CurrentCulture.TextInfo.ListSeparator;

			using (var file = new StreamWriter(SaveSelectedToCSV.FileName))
			{
				var dataSetDictionary = new Dictionary<string, int>(); // key is unique ResultsSetId value is the datasetNumber 1-n
				int datasetNumber = 1;
				// write out the names of the selected result sets
				foreach (GraphData graph in _convertedGraphSet.MyGraphs)
				{
					foreach (PlotData plot in graph.Plots)
					{
						if (!dataSetDictionary.ContainsKey(plot.ResultsSetId))
						{
							dataSetDictionary.Add(plot.ResultsSetId, datasetNumber);
							// Each results set is listed once with a number from 1 upward. Column
							// headers refer to it as [n].
							file.Write(datasetNumber + sep + "\"" + plot.ResultsSetId + "\"");
							file.WriteLine();
							datasetNumber++;
						}
					}
				}

				// Write out report types
				file.WriteLine();
				file.Write("\"Date/Time\"");
				foreach (GraphData graph in _convertedGraphSet.MyGraphs)
				{
					foreach (PlotData plot in graph.Plots)
					{
						file.Write(sep + "\"" + "[" + dataSetDictionary[plot.ResultsSetId] + "] " + plot.ReportType + " (" + plot.Unit + ")" + "\"");
					}
				}
				file.WriteLine();
				// Write out areas
				foreach (GraphData graph in _convertedGraphSet.MyGraphs)
				{
					foreach (PlotData plot in graph.Plots)
					{
						file.Write(sep + "\"" + plot.Area + "\"");
					}
				}
				FinalResults results = _convertedGraphSet.GetAllPlotResults(false);
				int resultIndex = 0;
				foreach (double time in results.TimeSequence)
				{
					file.WriteLine();
					file.Write("\"" + StringDate(time, _graphSet.IncludesTime) + "\"");

					foreach (KeyValuePair<PlotData, List<double>> plotData in results.Results)
					{
						double result = plotData.Value[resultIndex];
						// double.MinValue marks a missing value and is written as an empty quoted
						// field.
						if (result.Equals(double.MinValue))
						{
							file.Write(sep + "\"\"");
						}
						else
						{
							file.Write(sep + "\"" + result + "\"");
						}
					}
					resultIndex++;
				}
			}
			return SaveSelectedToCSV.FileName;
		}

		public void LocaliseGridMenu()
		{
			graphToolStripMenuItem.Text = LocalisedText.Current["14890", "RV"];
			saveToCSVToolStripMenuItem.Text = LocalisedText.Current["14891", "RV"];
		}

		#endregion //Public Methods

		#region Private Methods
		// This adjusts the way the axis is drawn.
		private void ToggleAxisHorizVert()
		{
			_myPesgo.PeGrid.Option.YAxisVertGridNumbers = !_myPesgo.PeGrid.Option.YAxisVertGridNumbers;
			_myPesgo.PeGrid.Option.VgnAxisLabelLocation = !_myPesgo.PeGrid.Option.VgnAxisLabelLocation;
			Display();	// forces a refresh
		}

		private void DisplayGrid(CGraphSet graphset)
		{
			dataGridView1.Rows.Clear();
			dataGridView1.Columns.Clear();
			if (graphset == null || !graphset.GetPlotCounts())
			{
				return;
			}
			// One column per plot across all graphs, in the same order as the CSV export.
			dataGridView1.ColumnCount = graphset.TotalPlots;
			int i = 0;
			foreach (GraphData graph in graphset.MyGraphs)
			{
				foreach (PlotData plot in graph.Plots)
				{
					dataGridView1.Columns[i].HeaderCell.ToolTipText = plot.ResultsSetId + (string.IsNullOrEmpty(plot.Schedule) ? string.Empty : " (" + plot.Schedule + ")") + "\r\n" +
					plot.ReportType + "\r\n" + plot.Area + " [" + plot.Unit + "]";
					string resultsSetName = IncludeDatasetName && !string.IsNullOrEmpty(plot.ResultsSetId) ? plot.ResultsSetId + (string.IsNullOrEmpty(plot.ResultsSetId) ? "" : ":" + "\r\n") : "";	// display string includes newlines
					dataGridView1.Columns[i].HeaderCell.Value = resultsSetName + plot.ReportType + " " + (string.IsNullOrEmpty(plot.Schedule) ? string.Empty : "(" + plot.Schedule + ")") +
																"\r\n(" + plot.Area + ")\r\n[" + plot.Unit +"]";
					i++;
				}
			}

			FinalResults results = graphset.GetAllPlotResults(false);

			// The grid cannot zoom, so the rows are filtered here to the zoom X span taken from
			// the chart.
			if (_myPesgo.PeGrid.Zoom.Mode) // grid has no support for zooming so do it manually here
			{
				// Find the start and end indices that match the zoomed in span.
				int startIndex = -1;
				int endIndex = results.TimeSequence.Count;
				var result = new FinalResults
				{
					TimeSequence = new List<double>(),
					Results = new Dictionary<PlotData, List<double>>()
				};
				
				DateTime zoomedStartDate = DateTime.FromOADate(_myPesgo.PeGrid.Zoom.MinX);
				DateTime zoomedEndDate = DateTime.FromOADate(_myPesgo.PeGrid.Zoom.MaxX);
				for (int j = 0; j < results.TimeSequence.Count; j++)
				{
					double time = results.TimeSequence[j];
					DateTime dateTime = DateTime.FromOADate(time);
					if (dateTime < zoomedStartDate || dateTime > zoomedEndDate)
					{
						continue; // ignore times that outside the span we want to show
					}
					// Date of this result lies within the required span.
					// Look for the lowest and highest indices.
					if(j < endIndex)
					{
						endIndex = j;
					}
					if(j > startIndex)
					{
						startIndex = j;
					}
					result.TimeSequence.Add(time);
				}

				foreach (PlotData data in results.Results.Keys)
				{
					var values = new List<double>();
					List<double> orignalValues = results.Results[data];
					// If no time fell inside the span, endIndex stays at Count and startIndex at
					// -1, so this loop copies nothing.
					for(int j = endIndex; j <= startIndex; j++)
					{
						values.Add(orignalValues[j]);
					}

					result.Results.Add(data, values);
				}

				results = result; // replace unzoomed results (which is a big array, but cannot be avoided with this design)
			}

			dataGridView1.RowCount = results.TimeSequence.Count;

			i = 0;
			foreach (double currentDate in results.TimeSequence)
			{
				try
				{
					dataGridView1.Rows[i].HeaderCell.Value = StringDate(currentDate, graphset.IncludesTime); // time
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex);
					break;
				}
				// Then results side
				int subIndex = 0;
				foreach (KeyValuePair<PlotData, List<double>> plotData in results.Results)
				{
					try
					{ 
						// Plots shorter than the time sequence throw here. Those cells, like
						// double.MinValue ones, are shown empty.
						double result = plotData.Value[i];

						if (result.Equals(double.MinValue))
						{
							dataGridView1.Rows[i].Cells[subIndex].Value = DBNull.Value;
						}
						else
						{
							dataGridView1.Rows[i].Cells[subIndex].Value = result;
						}
					}
					catch (Exception)
					{
						dataGridView1.Rows[i].Cells[subIndex].Value = DBNull.Value;
					}
					subIndex++;
				}
				i++;
			}
			foreach (DataGridViewColumn column in dataGridView1.Columns)
			{
				column.SortMode = DataGridViewColumnSortMode.NotSortable;
			}
			dataGridView1.AutoResizeRowHeadersWidth(DataGridViewRowHeadersWidthSizeMode.AutoSizeToDisplayedHeaders);

			dataGridView1.TopLeftHeaderCell.ToolTipText = string.Format("Rows : {0}\r\nColumns : {1}", dataGridView1.Rows.Count, dataGridView1.Columns.Count);
			dataGridView1.TopLeftHeaderCell.Value = dataGridView1.TopLeftHeaderCell.ToolTipText;
			dataGridView1.TopLeftHeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

		}

		private bool MouseInGraphArea()
		{
			Point mousePos = _myPesgo.PeUserInterface.Cursor.LastMouseMove;
			Rectangle graph = _myPesgo.PeFunction.GetRectGraph();
			return mousePos.X > graph.Left && mousePos.X < graph.Right && mousePos.Y > graph.Top && mousePos.Y < graph.Bottom;
		}

		/// <summary>
		/// Determine which subgraph the mouse pointer is at.
		/// </summary>
		/// <returns></returns>
		private int? GetSelectedGraph()
		{
			int? clickedGraphIndex = 0;
			Point mousePos = _myPesgo.PeUserInterface.Cursor.LastMouseMove;
			int workingAxisIndex = 0;
			foreach(GraphData graph in _convertedGraphSet.MyGraphs)
			{
				// Each graph owns several Y axes, so the working axis index advances by that
				// graph's axis count to reach the next graph's first axis. The chart's axes are
				// those of the displayed set, where an empty graph holds one placeholder axis.
				_myPesgo.PeGrid.WorkingAxis = workingAxisIndex;
				Rectangle axis = _myPesgo.PeFunction.GetRectAxis();
				int y = mousePos.Y;
				if (y > axis.Top && y < axis.Bottom)
				{
					// The graph that contains the mouse is 'clickedGraphIndex'
					break;
				}

				workingAxisIndex += graph.Axes.Count;
				clickedGraphIndex = clickedGraphIndex + 1;
			}

			// If no axis contained the pointer, the index runs past the end and becomes null.
			if (clickedGraphIndex >= _graphSet.MyGraphs.Count)
			{
				clickedGraphIndex = null;
			}
			// WorkingAxis is shared chart state, so it is put back to 0 after probing.
			_myPesgo.PeGrid.WorkingAxis = 0; // reset overall graph to the x-axis, since this is shown to the user
			return clickedGraphIndex;

		}

		private void UpdateSelectedGraph(CGraphSet graphSet, int graph)
		{
			if (graph < graphSet.MyGraphs.Count)
			{
				// Only call setter if a different graph to the current one clicked
				// This avoids doing unnecessary data refreshes in places expecting this event to be raised following data changes
				if (graphSet.CurrentGraph == null || graphSet.CurrentGraph.Title != graphSet.MyGraphs[graph].Title)
				{
					graphSet.CurrentGraph = graphSet.MyGraphs[graph];
					_myPesgo.RaiseSelectedPlot();
					SelectedGraphChanged?.Invoke(this, null);
				}
			}
			else
			{
				Log.Add($"Bad graph index ({graph}) - ignoring since there are only {graphSet.MyGraphs.Count} graphs.");
			}

		}

		private void pesgo1_MouseClick(object sender, MouseEventArgs e)
		{
            if (!MouseInGraphArea() || _graphSet.Count == 0)
				return;

			HotSpotData hotSpotData = _myPesgo.GetHotspotInfo();
			int hsData1 = hotSpotData.Data1;
			int hsData2 = hotSpotData.Data2;
			HotSpotType hotSpotType = hotSpotData.Type;

			int? graph = GetSelectedGraph();

			if (graph != null)
			{
				// special case for when the user clicks on the heatmap graph - selects graph 1
				if (IsCalibrationHeatMapVisible)
				{
					// Graph 1 is the heatmap added by GenerateCalibrationHeatmap. A click on it is
					// redirected to graph 0 and treated as a click on its selected plot.
					if (graph == 1)
					{
						graph = 0;
						if (GraphSet.MyGraphs[0].SelectedPlot != null)
						{
							hotSpotType = HotSpotType.DataPoint;	// need this to be a data point
							hsData1 = GraphSet.MyGraphs[0].SelectedPlot.PESubsetIndex;
						}
						else
						{
							hotSpotType = HotSpotType.None;
						}
					}
				}

				// In this case the graph might change
				UpdateSelectedGraph(_graphSet, graph.Value);
				UpdateSelectedGraph(_convertedGraphSet, graph.Value);

				if (hotSpotType != HotSpotType.None) // some points have no type return anyway
				{
					if (hotSpotType == HotSpotType.DataPoint)
					{
						// Always keep the graphsets in synch.
						_graphSet.CurrentGraph.SetPlotByPEIndex(hsData1);
						_convertedGraphSet.CurrentGraph.SetPlotByPEIndex(hsData1);
						if (IsShowCrosshairEnabled)
						{
							foreach (GraphData g in _convertedGraphSet.MyGraphs)
							{
								g.SelectedPlotXIndex = hsData2;
							}
							foreach (GraphData g in _graphSet.MyGraphs)
							{
								g.SelectedPlotXIndex = hsData2;
							}
							_myPesgo.PeUserInterface.Cursor.Subset = hsData1; // this is what actually sets the cursors subset and gets the legend colours changed
							_myPesgo.PeUserInterface.Cursor.Point = hsData2;
							_myPesgo.EnableCrosshairCursor(true, true);
						}
						RaiseDataPointClickedEvent(_convertedGraphSet.GetPlotByIndex(hsData1), hsData2);
						RaiseLegendClickedEvent(_convertedGraphSet.GetPlotByIndex(hsData1), hsData2);
						IsDirty = true;
					}
				}
				else
				{
					if (_mouseZoom)
					{
						// Sometimes when clicking to zoom, the area where the user clicked is
						// not a HotspotType.DataPoint so will not select the correct
						// series needed to determine the ZoomResetRange. Ignore clicks that
						// zoom the chart.
						_mouseZoom = false;
					}
					else
					{
						// If we are here we should clear the selection because the user clicked away from
						// any legend or value when a previous series may have been selected.
						_myPesgo.EnableCrosshairCursor(false, false);
						// An index of -1 deselects the plot. It must be set in both sets, or the
						// original and converted selections would disagree.
						_graphSet.CurrentGraph.SelectedPlotByIndex = -1; // forces a deselect
						_convertedGraphSet.CurrentGraph.SelectedPlotByIndex = -1; // forces a deselect
						RaiseDataPointClickedEvent(null, -1);
						RaiseLegendClickedEvent(null, -1);
						IsDirty = true;
					}
				}
				// The flag is cleared after every click in a graph, so a zoom only hides the
				// single click that follows it.
				_mouseZoom = false;
				_myPesgo.UpdateLegends();
			}
		}

		private void ClearAxisHighlight(int plotIndex)
		{
			// ReSharper disable once PossibleNullReferenceException
			Axis plotAxis = _convertedGraphSet.GetPlotByIndex(plotIndex).MyAxis;
			plotAxis.SetDefaultColour();
			_myPesgo.UpdateAxisColour(plotAxis);
		}

		private void SetAxisHighlight(int plotIndex)
		{
			// ReSharper disable once PossibleNullReferenceException
			Axis plotAxis = _convertedGraphSet.GetPlotByIndex(plotIndex).MyAxis;
			plotAxis.SetHighlightColour();
			_myPesgo.UpdateAxisColour(plotAxis);
		}

		private void RaiseDataPointClickedEvent(PlotData plot, int point)
		{
			DataPointClicked?.Invoke(this, new DataPointClickedEventArgs { Plot = plot, Index = point });
		}

		private void RaiseLegendClickedEvent(PlotData plot, int point)
		{
			LegendClicked?.Invoke(this, new DataPointClickedEventArgs { Plot = plot, Index = point });
		}


		/// <param name="locationOrNull">If null, then keeps tooltip in same place; otherwise, moves to this location</param>
		private void DisplayToolTip(PlotData plot, Point? locationOrNull, int timeIndex)
		{
			if (locationOrNull != null)
			{
				_tooltipLocation = locationOrNull.Value;
			}
			// The time comes from the original set, while the value below comes from the converted
			// set. Both are indexed by the same timeIndex.
			DateTime currentDate = DateTime.FromOADate(_graphSet.GetAllPlotResults(true).TimeSequence[timeIndex]);

			string dateStr = string.Empty;
			string plotname = string.Empty;

			if (_graphSet != null)
			{
				string yearStr = LocalisedText.Current["14680", "RV"];
				// different frequencies require different messages
				if (_graphSet.Frequency == FrequencyType.RunPeriod)
				{
					dateStr = plot.Area; // because it sits in the area field, it doesnt sit under the dates heading, its own.
				}
				else
				{
					string resultsSetName = IncludeDatasetName && !string.IsNullOrEmpty(plot.ResultsSetId) ? plot.ResultsSetId : "";
					// Year numbers are shown relative to 2002 as year 1, the same as in
					// StringDate.
					string dateText = _graphSet.Frequency == FrequencyType.Annual
						? yearStr + " " + (currentDate.Year - IntervalDate.BaseYear + 1)
						: IntervalDate.StrDate(currentDate, _convertedGraphSet.Frequency);

					dateStr = resultsSetName + ": " + dateText;
					plotname = string.IsNullOrEmpty(plot.Area) ? string.Empty : ", " + plot.Area;
					plotname = plot.ReportType.Trim() + plotname + (string.IsNullOrEmpty(plot.Schedule) ? string.Empty : " (" + plot.Schedule + ")");
				}
			}

			double result = _convertedGraphSet.AllConvertedPlots.Results[plot][timeIndex];
			string resultStr = string.Empty;

			if (!result.Equals(double.MinValue) && !result.Equals(double.MaxValue) && !double.IsNaN(result))
			{
				resultStr = result.ToString("G8") + " " + plot.Unit;   // Use 8 significant figures but remove .00000001 - .00000009 from the display
			}

			textBoxSubsetHotspot.Text = dateStr + Environment.NewLine + plotname + Environment.NewLine + resultStr;

			// Work out the width by getting longest string

			string longest = dateStr.Length > plotname.Length ?
					   (dateStr.Length > resultStr.Length ? dateStr : resultStr) :
					   (plotname.Length > resultStr.Length ? plotname : resultStr);
			textBoxSubsetHotspot.Width = TextRenderer.MeasureText(longest, textBoxSubsetHotspot.Font).Width + 4;
			// Height is 3 times the height of the text, so compare with dropping tooltip down, if not enough room below the point, then draw upwards from the point location
			textBoxSubsetHotspot.Height = (textBoxSubsetHotspot.Font.Height + 3) * 3;
			Rectangle graph = _myPesgo.PeFunction.GetRectGraph();
			int halfWidth = textBoxSubsetHotspot.Width / 2; // half should be on either side of the data point, for a better look
			int xHalfWidthOffset = _tooltipLocation.X - halfWidth;
			if (xHalfWidthOffset < graph.Left)
			{
				xHalfWidthOffset = graph.Left + 2;
			}
			else if (_tooltipLocation.X + halfWidth > graph.Right)
			{
				xHalfWidthOffset = graph.Right - 2 - textBoxSubsetHotspot.Width;
			}
			textBoxSubsetHotspot.Location = new Point(xHalfWidthOffset, _tooltipLocation.Y < _myPesgo.Height - 50 ? _tooltipLocation.Y + 20 : _tooltipLocation.Y - 40);
			textBoxSubsetHotspot.BringToFront();
			textBoxSubsetHotspot.BackColor = Color.FromArgb(255, 255, 255); // white on anything cause we dont know what colour the tooltip will appear against, white is safest.
			if (plot.IsHeatmap && locationOrNull != null)
			{
				// Subset 2 is the heatmap subset. Its point colour's red channel selects the
				// tooltip background.
				Color heatmapColour = _myPesgo.PeColor.PointColors[2, timeIndex];	// point colours for "measured" subset
				switch (heatmapColour.R)
				{
					case 0:
						textBoxSubsetHotspot.BackColor = Color.CornflowerBlue;
						break;
					case 255:
						textBoxSubsetHotspot.BackColor = Color.LightCoral;
						break;
					case 239:	// transparent
						textBoxSubsetHotspot.BackColor = _myPesgo.PeColor.GraphBackground;
						break;
					default:
						textBoxSubsetHotspot.BackColor = Color.Khaki;
						break;
				}
			}
			if (textBoxSubsetHotspot.Visible)
			{
				textBoxSubsetHotspot.Invalidate();
			}
			else
			{
				textBoxSubsetHotspot.Show();
			}
		}

		private void pesgo1_MouseMove(object sender, MouseEventArgs e)
		{
			// MouseMove can fire with no change in position, so repeats are ignored to avoid
			// rebuilding the tooltip.
			if (!MouseInGraphArea() || _graphSet.Count == 0 || (e.X == _lastMouseX && e.Y == _lastMouseY))
			{
				return;
			}
			_lastMouseX = e.X;
			_lastMouseY = e.Y;
			HotSpotData hotSpotData = _myPesgo.GetHotspotInfo();
			HotSpotType hotSpotType = hotSpotData.Type;
			bool showTooltip = hotSpotType == HotSpotType.DataPoint;

			if (showTooltip)
			{
				// Code to show crosshairs when cursor over valid data point
				_myPesgo.PeUserInterface.Cursor.Hand = _isCrosshairEnabled
														   ? 4 // value to change pesgo channel cursor graphic to null
														   : (int)Cursors.Hand.Handle;

				int subset = hotSpotData.Data1;
				PlotData plot = _convertedGraphSet.GetPlotByIndex(subset);

				if (plot == null)
				{
					return;
				}

				int timeIndex = GetTimeIndex(_convertedGraphSet, _convertedGraphSet.TimestepsUsed, _convertedGraphSet.Frequency, plot, hotSpotData.Data2, ShowInterpolatedValues);
				if (timeIndex != -1)
				{
					DisplayToolTip(plot, e.Location, timeIndex);
				}
			}
			else
			{
				_myPesgo.PeUserInterface.Cursor.Hand = (int)Cursors.Hand.Handle;
				textBoxSubsetHotspot.Hide();
			}
		}

		private void pesgo1_PeCustomizeDlg(object sender, EventArgs e)
		{
			Display();
			CustomizeMenuExited?.Invoke(this, null);
		}

		private void pesgo1_PeCustomMenu(object sender, CustomMenuEventArgs e)
		{
			const int SHOW_AS_GRID = 1;
			const int DELETE_CURRENT = 6;
			const int EXPORT_AS_CSV = 2;
			const int CHANGE_TITLE = 4;
			const int CHANGE_SUBTITLE = 5;
			const int RESTORE_DEFAULTS = 7;
			const int COPY_GRAPHS = 3;
			const int RENAME_CURRENT = 8;
			switch (e.SubmenuIndex)
			{
				case DELETE_CURRENT:
					DeleteCurrentGraph();
					break;

				case SHOW_AS_GRID:
					GraphMode = false;
					Display();
					break;

				case EXPORT_AS_CSV:
					saveToCSVToolStripMenuItem_Click(null, null);
					break;

				case CHANGE_TITLE:
					ChangeMainTitle();
					break;
				case CHANGE_SUBTITLE:
					ChangeSubTitle();
					break;
				case RESTORE_DEFAULTS:
					RestoreGraphSettings();
					break;
				case COPY_GRAPHS:
					CopyGraphsRequested?.Invoke(this, null);
					break;
				case RENAME_CURRENT:
					RenameCurrentGraph();
					break;
				default:
					break; // Do not use default 0 as it is the index of the menu itself!
			}
		}

		private void graphToolStripMenuItem_Click(object sender, EventArgs e)
		{
			GraphMode = true;
			Display();
		}

		private void saveToCSVToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				SaveSelectedResultsToCSV();
			}
			catch (Exception exc)
			{
				Utils.Failed(LocalisedText["14896", "RV"] + " '" + exc.Message + "'");
			}
		}

		private void pesgo1_PeYAxis(object sender, YAxisEventArgs e)
		{
			// A double click on the axis toggles the way the axis is drawn
			if (e.DoubleClick)
			{
				ToggleAxisHorizVert();
			}
		}

		private void pesgo1_PeYAxisLabel(object sender, YAxisLabelEventArgs e)
		{
			if (e.DoubleClick)
			{
				ToggleAxisHorizVert();
			}
		}

		private void pesgo1_PeGridNumber(object sender, GridNumberEventArgs e)
		{
			if (e.DoubleClick)
			{
				if (e.GridType == GridNumberType.YAxis || e.GridType == GridNumberType.YAxisRight)
				{
					ToggleAxisHorizVert();
				}
			}
		}

		private void pesgo1_PeTableAnnotation(object sender, TableAnnotationEventArgs e)
		{
			// General case for all annotation table events.
			if (e.WorkingTable != 59)
			{
				// don't deselect since they cant be seen, they bring up the calibration metrics graph
				if (!IsCalibrationHeatMapVisible || !_graphSet.CurrentGraph.Equals(_graphSet.MyGraphs[1]))
				{
					// For each annotation table click, get the appropriate data somehow and then raise the legend clicked event with it.
					// In this case we get the plot, ignoring the datapoint (x-index) since for table legends all points use the
					// same plot, so the x-index is irrelevant.

					// we need to store the index of the x-position we are touching to update the cursor info
					int previousCrosshairPosition = _convertedGraphSet.CurrentGraph.SelectedPlotXIndex;
					// Get which graph we're at, which puts us one in the right place to do the selection logic.
					int graphIndex = DisplayGraphTitles ? (e.WorkingTable - 1) / 4 : e.WorkingTable / 3;

					GraphData clickedGraph = _graphSet.MyGraphs[graphIndex];
					GraphData convertedClickedGraph = _convertedGraphSet.MyGraphs[graphIndex];
					clickedGraph.SelectedPlotByIndex = e.RowIndex;
					convertedClickedGraph.SelectedPlotByIndex = e.RowIndex;

					clickedGraph.SelectedPlotXIndex = previousCrosshairPosition;
					convertedClickedGraph.SelectedPlotXIndex = previousCrosshairPosition;

					UpdateSelectedGraph(_graphSet, graphIndex);
					UpdateSelectedGraph(_convertedGraphSet, graphIndex);

					UpdateSelectedDataPoint(clickedGraph, previousCrosshairPosition);

					RaiseLegendClickedEvent(convertedClickedGraph.SelectedPlot, -1);
					_myPesgo.UpdateLegends();
				}
			}
		}

		public void UpdateSelectedDataPoint(GraphData selectedGraph, int plotIndex)
		{
			// Update cursor when selected plot changes
			if (_myPesgo.IsCrosshairEnabled)
			{
				_myPesgo.PeUserInterface.Cursor.Subset = selectedGraph.SelectedPlot.PESubsetIndex;
				_myPesgo.UpdateCrossHairData();
				IsDirty = true;
			}
		}

		private void pesgo1_OnCursorPreMove(object sender, EventArgs e)
		{
			// fake a cancel when trying to move the crosshair to the calibration metrics
			if (IsCalibrationHeatMapVisible && (_myPesgo.PeUserInterface.Cursor.Subset == 2) && _subsetIndexPreMove != _myPesgo.PeUserInterface.Cursor.Subset)
			{
				_myPesgo.PeUserInterface.Cursor.Subset = (_subsetIndexPreMove + 1) % 2;
				// Writing Point back to itself pushes the changed Subset through to the cursor.
				_myPesgo.PeUserInterface.Cursor.Point = _myPesgo.PeUserInterface.Cursor.Point;
				_subsetIndexPreMove = (_subsetIndexPreMove + 1) % 2; // make sure its what we think it is
			}
			else
				_subsetIndexPreMove = _myPesgo.PeUserInterface.Cursor.Subset;
		}

		private void pesgo1_OnCursorMoved(object sender, EventArgs e)
		{
			GraphData selectedGraph = GetGraphFromSubset(_myPesgo.PeUserInterface.Cursor.Subset);
			// This has no null check: a subset that belongs to no graph would throw here.
			if (!selectedGraph.Equals(_convertedGraphSet.CurrentGraph))
			{
				int graphIndex = GetGraphIndex(selectedGraph);
				UpdateSelectedGraph(_graphSet, graphIndex);
				UpdateSelectedGraph(_convertedGraphSet, graphIndex);
			}

			// The selection is resynchronised only when it is missing or differs from the cursor's
			// subset, so the legend event is not raised again on every move.
			if(_graphSet.CurrentGraph.SelectedPlotByIndex == -1 || _graphSet.CurrentGraph.SelectedPlot.PESubsetIndex != _myPesgo.PeUserInterface.Cursor.Subset)
			{
				int plotIndex = GetGraphSelectedPlotIndex(selectedGraph, _myPesgo.PeUserInterface.Cursor.Subset);
				_graphSet.CurrentGraph.SelectedPlotByIndex = plotIndex;
				_convertedGraphSet.CurrentGraph.SelectedPlotByIndex = plotIndex;
				_myPesgo.UpdateLegends();
				RaiseLegendClickedEvent(_convertedGraphSet.CurrentGraph.SelectedPlot, -1);
			}

			int point = _myPesgo.PeUserInterface.Cursor.Point;
			foreach (GraphData g in _convertedGraphSet.MyGraphs)
			{
				g.SelectedPlotXIndex = point;
			}
			foreach (GraphData g in _graphSet.MyGraphs)
			{
				g.SelectedPlotXIndex = point;
			}
			UpdateSelectedDataPoint(selectedGraph, point);
			IsDirty = true;

			// The tooltip display will be out of sync with the data point otherwise!
			if (textBoxSubsetHotspot.Visible)
			{
				int time = GetTimeIndex(_convertedGraphSet, _convertedGraphSet.TimestepsUsed, _convertedGraphSet.Frequency, _convertedGraphSet.CurrentGraph.SelectedPlot, point, ShowInterpolatedValues);
				if (time != -1)
				{
					DisplayToolTip(_convertedGraphSet.CurrentGraph.SelectedPlot, null, time);
				}
			}
		}

		private int GetGraphSelectedPlotIndex(GraphData graph, int subset)
		{
			for(int i = 0; i < graph.Plots.Count; i++)
			{
				if (graph.Plots[i].PESubsetIndex == subset)
				{
					return i;
				}
			}
			return -1;
		}

		private int GetGraphIndex(GraphData graph)
		{
			return _convertedGraphSet.MyGraphs.IndexOf(graph);
		}

		private GraphData GetGraphFromSubset(int subset)
		{
			return _convertedGraphSet.MyGraphs.FirstOrDefault(graph =>
			{
				return graph.Plots.Any(p => p.PESubsetIndex == subset);
			});
		}

		// This is required to individually localise the context menus for the grid view
		// because it is a form control unlike the main graph control.
		private void DBResultsGraphControl_Load(object sender, EventArgs e)
		{
			if (!DesignMode)
			{
				// moved the ccall here since it is required to invoke it once the pesgo controlm exits otherwie it doesnt understand the labels
				LocaliseGridMenu();
			}
		}

		private void SetupPesgoControl()
		{
			// Each instance gets its own chart name built from DBControlIndex, so several controls
			// can coexist.
			_myPesgo = new PESGOGraph("Pesgo" + DBControlIndex);
			if (_myPesgo == null)
			{
				// Must be a problem using the PESGO DLL, which is usually because
				// it is either missing or not registered with regsvr32
				DBEventLog<EventId>.Write(EventLogEntryType.Information, EventId.NoPesgo);
			}

			// Every handler attached here is detached in DisposePesgo, so the two lists must be
			// kept in step.
			_myPesgo.PeGridNumber += pesgo1_PeGridNumber;
			_myPesgo.PeYAxisLabel += pesgo1_PeYAxisLabel;
			_myPesgo.PeYAxis += pesgo1_PeYAxis;
			_myPesgo.PeTableAnnotation += pesgo1_PeTableAnnotation;
			_myPesgo.PeCustomMenu += pesgo1_PeCustomMenu;
			_myPesgo.PeCustomizeDlg += pesgo1_PeCustomizeDlg;
			_myPesgo.MouseClick += pesgo1_MouseClick;
			_myPesgo.MouseMove += pesgo1_MouseMove;
			_myPesgo.PeZoomIn += pesgo1_ZoomChange;
			_myPesgo.PeZoomOut += pesgo1_ZoomChange;
			_myPesgo.PeHorzScroll += pesgo1_HScroll;
			_myPesgo.PeVertScroll += pesgo1_HScroll;

			_myPesgo.PePreCursorMove += pesgo1_OnCursorPreMove;
			_myPesgo.PeCursorMoved += pesgo1_OnCursorMoved;
			_myPesgo.PeTAMoved += pesgo1_OnPeTableAnnotationMoved;
			_myPesgo.PeTableAnnotation += pesgo1_OnPeTableAnnotationHotSpot;
			Controls.Add(_myPesgo);
		}


		// Only movements of the calibration metrics table made with the mouse are handled.
		private void pesgo1_OnPeTableAnnotationMoved(object sender, TAMovedEventArgs e)
		{
			// Movement type 0 is the only one acted on, and its new position is saved so the table
			// keeps its place across redraws.
			if (e.tableMovementType == 0)
			{
				if (e.tableIndex == 59)
				{
					_myPesgo.PeAnnotation.Table.Working = e.tableIndex;

					CalibrationMetricsX = _myPesgo.PeAnnotation.Table.X;
					CalibrationMetricsY = _myPesgo.PeAnnotation.Table.Y;
					// The working table is shared chart state, so it is always restored to 0.
					_myPesgo.PeAnnotation.Table.Working = 0; // always reset it for safety
				}
			}
		}

		private void pesgo1_ZoomChange(object sender, EventArgs e)
		{
			_myPesgo.SetMarkDataPoints();
			IsDirty = true;
			ZoomChanged?.Invoke(this, new EventArgs());
			// The next click after a zoom is marked to be ignored, so that releasing the zoom does
			// not also clear the selection.
			_mouseZoom = true;
		}

		// scrolling is handled like zooming in terms of marking the graph as changed
		private void pesgo1_HScroll(object sender, Gigasoft.ProEssentials.EventArg.ScrollEventArgs e)
		{
			IsDirty = true;
		}

		private void DisposePesgo()
		{
			// We need to explicitly control Pesgo destruction before it is garbage collected or it affects state between different plots
			if (_myPesgo != null)
			{
				// Unsubscribing before Dispose stops the released chart from calling back into
				// this control.
				_myPesgo.PeGridNumber -= pesgo1_PeGridNumber;
				_myPesgo.PeYAxisLabel -= pesgo1_PeYAxisLabel;
				_myPesgo.PeYAxis -= pesgo1_PeYAxis;
				_myPesgo.PeTableAnnotation -= pesgo1_PeTableAnnotation;
				_myPesgo.PeCustomMenu -= pesgo1_PeCustomMenu;
				_myPesgo.PeCustomizeDlg -= pesgo1_PeCustomizeDlg;
				_myPesgo.MouseClick -= pesgo1_MouseClick;
				_myPesgo.MouseMove -= pesgo1_MouseMove;
				_myPesgo.PeZoomIn -= pesgo1_ZoomChange;
				_myPesgo.PeZoomOut -= pesgo1_ZoomChange;
				_myPesgo.PeHorzScroll -= pesgo1_HScroll;
				_myPesgo.PeVertScroll -= pesgo1_HScroll;

				_myPesgo.PePreCursorMove -= pesgo1_OnCursorPreMove;
				_myPesgo.PeCursorMoved -= pesgo1_OnCursorMoved;
				_myPesgo.PeTAMoved -= pesgo1_OnPeTableAnnotationMoved;
				_myPesgo.PeTableAnnotation -= pesgo1_OnPeTableAnnotationHotSpot;
				Controls.Remove(_myPesgo);
				_myPesgo.Dispose();
				_myPesgo = null;
			}
		}

		private void pesgo1_OnPeTableAnnotationHotSpot(object sender, TableAnnotationEventArgs e)
		{
			if (e.WorkingTable == 59)
			{
				// a double click on the header row toggles the calibration reference
				if (e.RowIndex == 1)
				{
					if (e.DoubleClick)
					{
						ToggleCalibrationReference();
					}
				}
			}
		}
		#endregion Private methods

		public void CrosshairShownChanged(bool crosshairEnabled)
		{
			_myPesgo.EnableCrosshairCursor(crosshairEnabled, GraphMode);
		}

		public void GetCrosshairPosition(out int subset, out int point)
		{
			subset = _myPesgo.PeUserInterface.Cursor.Subset;
			point = _myPesgo.PeUserInterface.Cursor.Point;
		}

		public void SetCrosshairPosition(int subset, int point)
		{
			_myPesgo.PeUserInterface.Cursor.Subset = subset;
			_myPesgo.PeUserInterface.Cursor.Point = point;
		}

		public bool IsZoomed()
		{
			return _myPesgo.PeGrid.Zoom.Mode;
		}

		public void GetZoom(out bool zoomed, out double zoomMinX, out double zoomMaxX, out double zoomMinY, out double zoomMaxY)
		{
			zoomed = _myPesgo.PeGrid.Zoom.Mode;
			zoomMinX = _myPesgo.PeGrid.Zoom.MinX;
			zoomMaxX = _myPesgo.PeGrid.Zoom.MaxX;
			zoomMinY = _myPesgo.PeGrid.Zoom.MinY;
			zoomMaxY = _myPesgo.PeGrid.Zoom.MaxY;
		}

		public void SetZoom(bool zoomed, double zoomMinX, double zoomMaxX, double zoomMinY, double zoomMaxY)
		{
			_myPesgo.PeGrid.Zoom.Mode = zoomed;
			// Only the X limits are applied. The Y values are accepted but not used.
			_myPesgo.PeGrid.Zoom.MinX = zoomMinX;
			_myPesgo.PeGrid.Zoom.MaxX = zoomMaxX;
		}

		/// <summary>
		/// Call this if any data affecting 'MarkDataPoints' has changed
		/// </summary>
		public void UpdateGraphBehaviour()
		{
			_myPesgo.SetMarkDataPoints(); // recalc when no. of results available on screen
			_myPesgo.SetPagingSize();
		}

		/// <summary>
		/// This is not in UpdateGraphBehaviour because it is not always required, plus it does not work if
		/// called before the control is created.
		/// </summary>
		public void UpdateDstAnnotations()
		{
			if (_convertedGraphSet != null)
			{
				_myPesgo.DisplayGraphPartial();
			}
		}

		public void NewCalibrationCalcRequired()
		{
			// This only clears the flag. The chart recalculates the metrics the next time it needs
			// them.
			_myPesgo.calcsComplete = false;
		}

		public void ToggleCalibrationReference()
		{
			// Both indices flip between 0 and 1 together, so they always stay different from each
			// other.
			_myPesgo.MeasuredPlotIndex = (_myPesgo.MeasuredPlotIndex + 1) % 2;
			_myPesgo.SimulatedPlotIndex = (_myPesgo.SimulatedPlotIndex + 1) % 2;
			// The heatmap is a measured-minus-simulated difference, so it is rebuilt after the
			// swap and the metrics are marked as needing a recalculation.
			RemoveCalibrationHeatmap();
			GenerateCalibrationHeatmap();
			NewCalibrationCalcRequired();
			Display();
		}

		public void ShowOutliers()
		{
			_myPesgo.ShowOutliers = true;
			Display();
		}

		public void HideOutliers()
		{
			_myPesgo.ShowOutliers = false;
			Display();
		}

		public void SetCalibration(bool enabled)
		{
			HeatmapStatus = HeatmapStatus.Success;
			IsCalibrationGraph = enabled;
			Display();
		}

		public void SetCalibrationHeatmap()
		{
			if (IsCalibrationGraph)
			{
				CanDisplayCalibrationHeatmap();
			}
			else
			{
				RemoveCalibrationHeatmap();
			}
		}

		/// <returns>true, iff check successful</returns>
		private bool CanDisplayCalibrationHeatmap()
		{
			bool noErrors = true;
			// Calibration needs exactly two plots of the same length and unit in graph 0. Any
			// other case records the reason in HeatmapStatus and removes the heatmap.
			if (_graphSet.MyGraphs[0].Plots.Count != 2)
			{
				HeatmapStatus = HeatmapStatus.WrongNoPlots;
				noErrors = false;
			}
			else
			{
				// Not actually possible to check the start dates here, since we currently have no way to get the timezone from the grid ctrl.
				// This would be impossible anyway if we want don't want to convert dates (result dates in grid preview are taken from 
				// client - therefore in client timezone)

				PlotData measuredPlot = _graphSet.MyGraphs[0].Plots[_myPesgo.MeasuredPlotIndex];
				PlotData simulatedPlot = _graphSet.MyGraphs[0].Plots[_myPesgo.SimulatedPlotIndex];

				if (measuredPlot.Results.Count != simulatedPlot.Results.Count)
				{
					HeatmapStatus = HeatmapStatus.MismatchCount;
					noErrors = false;
				}
				else if (!measuredPlot.Unit.Equals(simulatedPlot.Unit))
				{
					HeatmapStatus = HeatmapStatus.MismatchUnit;
					noErrors = false;
				}

			}
			if (!noErrors)
			{
				RemoveCalibrationHeatmap();
			}

			if (noErrors)
			{
				GenerateCalibrationHeatmap();
			}

			return noErrors;
		}

		private void RemoveCalibrationHeatmap()
		{
			// Check if this the calibration graph without the heatmap.
			if (IsCalibrationHeatMapVisible)
			{
				// This relies on the heatmap being the last graph, which
				// GenerateCalibrationHeatmap ensures by appending it.
				_graphSet.RemoveLast();
				IsCalibrationHeatMapVisible = false;
			}
		}

		private void GenerateCalibrationHeatmap()
		{
			if (!IsCalibrationHeatMapVisible)
			{
				// The loop below reads the simulated plot with the measured plot's count. That is
				// valid only after CanDisplayCalibrationHeatmap has found the two counts equal.
				int count = _graphSet.MyGraphs[0].Plots[_myPesgo.MeasuredPlotIndex].Results.Count;
				var graph = new GraphData {HasHeatmap = true};

				_graphSet.MyGraphs.Add(graph);

				var plot = new PlotData
				{
					IsHeatmap = true,
					Results = new List<double>(),
					Interval = _graphSet.MyGraphs[0].Plots[0].Interval,
					Unit = "",
					Area = LocalisedText.Current["14856", "RV"],
					ReportType = LocalisedText.Current["14857", "RV"],
					MyAxis = new Axis()
				};

				for (int i = 0; i < count; i++)
				{
					double valueA = _graphSet.MyGraphs[0].Plots[_myPesgo.MeasuredPlotIndex].Results[i];
					double valueB = _graphSet.MyGraphs[0].Plots[_myPesgo.SimulatedPlotIndex].Results[i];

					// Take the difference between the two values and round to nearest tenth.
					double difference = Math.Round(valueA - valueB, 1);

					plot.Results.Add(difference);
				}
				plot.Statistics.CalcStats(plot.Results);
				graph.Plots.Add(plot);
				IsCalibrationHeatMapVisible = true;
			}
		}

		public void UpdateMetricsPosition()
		{
			if (IsCalibrationHeatMapVisible)
			{
				_myPesgo.PeAnnotation.Table.Working = 59;

				//get ProEssentials measurements as to where the 'available' area starts and ends
				Rectangle rect = _myPesgo.PeFunction.GetRectAxis();
				Rectangle rect2 = _myPesgo.PeAnnotation.Table.GetRectTA(); //current size of the tableannotation

				//compute bounds within which legend table can move
				int maxPosX = (rect.Width - rect2.Width);
				int maxPosY = (rect.Height - rect2.Height);

				//check x bounds
				if (CalibrationMetricsX > maxPosX + rect.Left)
				{
					CalibrationMetricsX = maxPosX + rect.Left;
				}

				//check y bounds
				if (CalibrationMetricsY > maxPosY + rect.Top)
				{
					CalibrationMetricsY = maxPosY + rect.Top;
				}

				_myPesgo.PeAnnotation.Table.Working = 0; // always reset it

				//calib annotation may have moved so adjust in code too
				_myPesgo.SetCalibrationsMetricsPosition();
				_myPesgo.Refresh();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
				DisposePesgo();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.SaveFileDialog SaveSelectedToCSV;
		private System.Windows.Forms.ToolStripMenuItem graphToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveToCSVToolStripMenuItem;
		private System.Windows.Forms.TableLayoutPanel panel1;
		private System.Windows.Forms.TextBox textBoxSubsetHotspot;
		private System.Windows.Forms.DataGridView dataGridView1;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            this.graphToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveToCSVToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SaveSelectedToCSV = new System.Windows.Forms.SaveFileDialog();
            this.panel1 = new System.Windows.Forms.TableLayoutPanel();
            this.textBoxSubsetHotspot = new System.Windows.Forms.TextBox();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // graphToolStripMenuItem
            // 
            this.graphToolStripMenuItem.Name = "graphToolStripMenuItem";
            this.graphToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.graphToolStripMenuItem.Text = "Display Graph";
            this.graphToolStripMenuItem.Click += new System.EventHandler(this.graphToolStripMenuItem_Click);
            // 
            // saveToCSVToolStripMenuItem
            // 
            this.saveToCSVToolStripMenuItem.Name = "saveToCSVToolStripMenuItem";
            this.saveToCSVToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.saveToCSVToolStripMenuItem.Text = "Save Grid to CSV";
            this.saveToCSVToolStripMenuItem.Click += new System.EventHandler(this.saveToCSVToolStripMenuItem_Click);
            // 
            // panel1
            // 
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(200, 100);
            this.panel1.TabIndex = 0;
            // 
            // textBoxSubsetHotspot
            // 
            this.textBoxSubsetHotspot.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxSubsetHotspot.Location = new System.Drawing.Point(38, 12);
            this.textBoxSubsetHotspot.Margin = new System.Windows.Forms.Padding(2);
            this.textBoxSubsetHotspot.Multiline = true;
            this.textBoxSubsetHotspot.Name = "textBoxSubsetHotspot";
            this.textBoxSubsetHotspot.Size = new System.Drawing.Size(76, 32);
            this.textBoxSubsetHotspot.TabIndex = 2;
            this.textBoxSubsetHotspot.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.textBoxSubsetHotspot.Visible = false;
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AllowUserToOrderColumns = true;
            this.dataGridView1.AllowUserToResizeRows = false;
            this.dataGridView1.CausesValidation = false;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridView1.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dataGridView1.DefaultCellStyle = dataGridViewCellStyle2;
            this.dataGridView1.Location = new System.Drawing.Point(27, 159);
            this.dataGridView1.Margin = new System.Windows.Forms.Padding(2);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridView1.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.dataGridView1.RowTemplate.Height = 24;
            this.dataGridView1.Size = new System.Drawing.Size(180, 122);
            this.dataGridView1.TabIndex = 1;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.graphToolStripMenuItem,
            this.saveToCSVToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(161, 48);
			// 
			// DBResultsGraphControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.textBoxSubsetHotspot);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "DBResultsGraphControl";
            this.Size = new System.Drawing.Size(936, 470);
            this.Load += new System.EventHandler(this.DBResultsGraphControl_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
		}

		#endregion	// Component Designer generated code
	}
}
