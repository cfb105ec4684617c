/*
 * Draws a CGraphSet (one or more graphs, each with one or more Y axes and plots sharing a time
 * sequence) on a ProEssentials scientific graph control. DisplayGraph is the full rebuild path. It
 * backs up and resets the control, numbers axes and subsets, and flattens every plot's X and Y
 * values into two buffers. It then sets per-subset plotting methods and colours, and draws DST
 * markers, title, legend and crosshair annotation tables. Each graph owns a fixed block of
 * annotation tables (four with titles, three without), and the legend, crosshair and background
 * methods all compute their indexes the same way. A calibration part compares a measured and a
 * simulated plot of the first graph in a separate metrics table and can colour subset 2 as a heat
 * map strip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using DBUtil;
using Gigasoft.ProEssentials;
using Gigasoft.ProEssentials.Enums;
using Gigasoft.ProEssentials.EventArg;
using Gigasoft.ProEssentials.Structs;
using UtilityClasses;
using IntervalDate = UtilityClasses.IntervalDate;

namespace DBResultsGraph
{
    /// <summary>
    /// Holds the graph set last passed to DisplayGraph, plus state derived from it, between calls.
    /// Several public methods return early while MyGraphSet is null. InitialiseSubsetsAndAxes,
    /// SetPagingSize and DisplayCalibrationMetrics read it directly, so DisplayGraph must have run
    /// first.
    /// </summary>
    public sealed class PESGOGraph : Pesgo
    {
        public enum DBContextMenu
        {
            DisplayGrid = 0,
            SaveGrid,
            CopyGraphs,
            ChangeMainTitle,
            ChangeSubTitle,
            DeleteGraph,
            RestoreDefault,
            RenameGraph
        }

        private const string TableFont = "Arial";
        private const LineType GraphLineType = LineType.ThinSolid;
        private const PointType GraphPointType = PointType.DotSolid;
        /// <summary>
        /// Legend swatch types: a line for plots with more than one value, a point for single
        /// values, matching how SetPlotResults draws them.
        /// </summary>
        private const LegendAnnotationType LegendLineType = LegendAnnotationType.LineAnnotate;
        private const LegendAnnotationType LegendPointType = LegendAnnotationType.PointAnnotate;
        /// <summary>
        /// Background given to the current graph's title, legend and crosshair tables; the other
        /// graphs' tables get Color.Empty.
        /// </summary>
        private readonly Color _titleBackground;
        /// <summary>
        /// Flat buffers filled by DoPlots. Each subset appends one copy of the time sequence to
        /// _myX and its run of values to _myY, in subset index order. So when every run has n
        /// points, subset s occupies positions s×n to (s+1)×n−1.
        /// </summary>
        private readonly List<double> _myX = new List<double>();
        private readonly List<double> _myY = new List<double>();
        /// <summary>
        /// Snapshots of ten property groups taken by BackupPesgo. RestorePesgo reads them back by
        /// position, so both methods must keep the same order.
        /// </summary>
        private readonly List<Dictionary<string, object>> _pesgoProperties = new List<Dictionary<string, object>>();

        /// <summary>
        /// Indexed by graph position to place each graph's annotation tables, so the table methods
        /// support graph positions 0 to 5.
        /// </summary>
        private readonly SGraphTALocation[] _graphAxisLocation =
        {
            SGraphTALocation.tabGraphArea1, SGraphTALocation.tabGraphArea2, SGraphTALocation.tabGraphArea3,
            SGraphTALocation.tabGraphArea4, SGraphTALocation.tabGraphArea5, SGraphTALocation.tabGraphArea6
        };
        
        private bool _displayDaysOfWeek;
        /// <summary>
        /// Results gathered by the last DoPlots call; IsBarGraph and OnLabelRequired read its time
        /// sequence.
        /// </summary>
        private FinalResults _allPlots;

        private CGraphSet MyGraphSet { get; set; }
        public bool DisplayGraphTitles { get; set; }

        public bool IsBarGraph
        {
            get
            {
                // Yearly and sizing data, or a single timestep, are drawn as bars. The
                // single-timestep test reads the results gathered by the last DoPlots call.
                return MyGraphSet != null && (MyGraphSet.Frequency == FrequencyType.Yearly ||
                                              MyGraphSet.Frequency == FrequencyType.Sizing ||
                                              _allPlots.TimeSequence.Count == 1);
            }
        }

        public bool DisplayDaysOfWeek
        {
            get => _displayDaysOfWeek;
            internal set
            {
                _displayDaysOfWeek = value;
                // The label type is applied at once. SetDefaultPeProperties reads the same flag,
                // so the choice also survives RestoreDefaults.
                PeGrid.Option.DayLabelType = DisplayDaysOfWeek ? DayLabelType.DateAbbreviated : DayLabelType.DateOnly;
            }
        }

        public bool IncludeDatasetName { get; set; }
        public bool ShowInterpolatedValues { get; set; }
        public bool MarkDataPoints { get; set; }
        public bool MarkDataPointsUseThreshold { get; set; }
        public int MarkDataPointsThreshold { get; set; }
        public bool MarkDataPointsSet { get; set; }

        /// <summary>
        /// CV(RMSE) and NMBE thresholds are chosen by hourly or monthly frequency, and NMBE is
        /// compared by magnitude. R² passes at or above its threshold and GOF at or below its own.
        /// </summary>
        public double CalibrationThresholdHourlyCVRMSE { get; set; }
        public double CalibrationThresholdMonthlyCVRMSE { get; set; }
        public double CalibrationThresholdHourlyNMBE { get; set; }
        public double CalibrationThresholdMonthlyNMBE { get; set; }
        public double CalibrationThresholdR2 { get; set; }

        public double CalibrationThresholdGOF { get; set; }

        /// <summary>
        /// RaiseSelectedPlot uses FadePercentage directly as the alpha component, 0 to 255, of
        /// faded plot colours.
        /// </summary>
        public bool FadeEnabled { get; set; }
        public int FadePercentage { get; set; }
        /// <summary>
        /// When true, subset 2 is treated as the heat map throughout: its colours, bar method,
        /// legend row and crosshair row all follow from that index.
        /// </summary>
        public bool IsCalibrationHeatMapVisible { get; set; }

        public bool IsCrosshairEnabled => PeUserInterface.Cursor.Mode == CursorMode.DataCross;

        public bool ValidDataPoint
        {
            get
            {
                var plot = MyGraphSet.CurrentGraph.SelectedPlot;
                var xIndex = MyGraphSet.CurrentGraph.SelectedPlotXIndex;
                // Valid when the current graph has a selected plot and the selected X index lies
                // in 0 to TotalTimesteps−1. With 8760 timesteps, 8759 passes and 8760 fails.
                // CurrentGraph must not be null.
                return xIndex >= 0 && xIndex < MyGraphSet.TotalTimesteps && plot != null;
            }
        }

        /// <summary>
        /// Leaves the control unconfigured; none of the setup done by the graph-id constructor runs
        /// here.
        /// </summary>
        public PESGOGraph()
        {
        }

        /// <summary>
        /// Resets the control and applies the default look before any data is loaded.
        /// </summary>
        public PESGOGraph(string graphId)
        {
            Location = new Point(0, 0);
            Name = graphId;
            Size = new Size(151, 148);
            TabIndex = 0;
            Text = graphId;
            Dock = System.Windows.Forms.DockStyle.Fill;
            PeFunction.Reset();
            SetDefaultPeProperties();
            _titleBackground = Color.FromArgb(255, 230, 247, 238);
            DisplayGraphTitles = true;
            // SimulatedPlotIndex is derived once, here: 1 − 0 gives 1. Changing MeasuredPlotIndex
            // later does not update it, so both must be set together.
            MeasuredPlotIndex = 0; // always the first plot
            SimulatedPlotIndex = 1 - MeasuredPlotIndex;
        }

        /// <summary>
        /// Acts only once a graph set has been displayed, returning false otherwise. It blanks the
        /// titles of the current set and reapplies the default control properties. It then has the
        /// passed set recount its plots and redraws it, which also makes it the current set.
        /// </summary>
        public bool RestoreDefaults(CGraphSet graphs)
        {
            var result = false;
            if (MyGraphSet != null)
            {
                MyGraphSet.MainTitle = "";
                MyGraphSet.SubTitle = "";
                SetDefaultPeProperties(); // restore PESGO defaults
                graphs.GetPlotCounts();
                DisplayGraph(graphs);
                result = true;
            }
            return result;
        }

        public void DisplayGraph(CGraphSet graphSet)
        {
            using (new WaitCursor())
            {
                // The cursor subset and point are saved before the rebuild and written back after
                // it, so the crosshair stays on the same data point.
                var subset = PeUserInterface.Cursor.Subset;
                var point = PeUserInterface.Cursor.Point;
                // The cursor is switched off while data is replaced, and back to DataCross at the
                // end, only when the mouse drives it.
                if (PeUserInterface.Cursor.MouseCursorControl) PeUserInterface.Cursor.Mode = CursorMode.NoCursor;
                ResetPesgo();
                MyGraphSet = graphSet;
                DisplayCalibration();
                // InitialiseSubsetsAndAxes must precede SetUpPeDataProperties and DoPlots, which
                // index the control's arrays by the axis and subset numbers it assigns.
                InitialiseSubsetsAndAxes();
                SetUpPeDataProperties();
                DoPlots();
                RaiseSelectedPlot();
                SetDstAnnotations();
                DoGraphTitlesAndLegends();
                PeUserInterface.Cursor.Subset = subset;
                PeUserInterface.Cursor.Point = point;
                UpdateCrossHairData();
                if (PeUserInterface.Cursor.MouseCursorControl) PeUserInterface.Cursor.Mode = CursorMode.DataCross;
                PeFunction.ResetImage(0, 0);
                // SetCalibrationsMetricsPosition runs after ResetImage because it reads the axis
                // rectangle of the rebuilt image.
                SetCalibrationsMetricsPosition();
                Refresh();
            }
        }

        /// <summary>
        /// A lighter refresh than DisplayGraph: data, subsets and legend text stay as they are;
        /// only table backgrounds and DST markers are redone.
        /// </summary>
        public void DisplayGraphPartial()
        {
            if (MyGraphSet == null) return;
            SetGraphBackground();
            SetDstAnnotations();
            PeFunction.ResetImage(0, 0);
            Refresh();
        }

        public HotSpotData GetHotspotInfo()
        {
            // Uses the last mouse-move position recorded by the control, not the pointer's current
            // position.
            var point = PeUserInterface.Cursor.LastMouseMove;
            PeFunction.GetHotSpot(point.X, point.Y);
            return PeFunction.GetHotSpotData();
        }

        public void EnableCrosshairCursor(bool enabled, bool updateData)
        {
            PeUserInterface.Cursor.Mode = enabled ? CursorMode.DataCross : CursorMode.NoCursor;
            PeUserInterface.Cursor.MouseCursorControl = enabled;
            if (MyGraphSet?.MyGraphs == null) return;
            if (MyGraphSet.MyGraphs.Count == 0) return;
            var rowsPerGraph = DisplayGraphTitles ? 4 : 3;
            // Each graph's crosshair table is the last in its block. With titles the loop visits
            // tables 3, 7, 11 and so on; without titles it visits 2, 5, 8; one table per graph.
            for (var i = rowsPerGraph - 1; i < rowsPerGraph * MyGraphSet.MyGraphs.Count; i += rowsPerGraph)
            {
                PeAnnotation.Table.Working = i;
                PeAnnotation.Table.Show = enabled;
            }
            // Table 0 is made the working table again, as the table methods here do on exit.
            PeAnnotation.Table.Working = 0;
            // The readout is refreshed only when asked, and only when the selected point lies
            // inside the data.
            if (updateData && ValidDataPoint) UpdateCrossHairData();
        }

        /// <summary>
        /// Rounds each value to six decimal places, so 1.23456789 becomes 1.234568, and builds the
        /// list eagerly.
        /// </summary>
        private static IEnumerable<double> RoundResults(IEnumerable<double> results)
        {
            return results.Select(result => Math.Round(result, 6)).ToList();
        }

        /// <summary>
        /// Maps each value to its magnitude plus one, so −3 becomes 4 and 0 becomes 1. Every heat
        /// map bar is therefore at least 1 tall, above the strip's fixed 0 to 0.01 scale, so the
        /// bar colour from SetHeatmapColours carries the sign and size.
        /// </summary>
        private static IEnumerable<double> HeatMapResults(IEnumerable<double> results)
        {
            var enumerable = results.ToList();
            var count = enumerable.Count;
            IList<double> result = enumerable.ToList();
            for (var i = 0; i < count; i++) result[i] = Math.Abs(enumerable[i]) + 1;
            return result.ToArray();
        }

        /// <summary>
        /// Numbers axes and subsets consecutively across all graphs in display order. Example: a
        /// first graph whose axes hold 2 and 1 plots gets axes 0 and 1 and subsets 0, 1, 2. A
        /// following empty graph gets placeholder axis 2 and consumes subset 3. That matches the
        /// one subset DoPlots writes for it and the EmptyGraphs term in the subset count.
        /// </summary>
        public void InitialiseSubsetsAndAxes()
        {
            var subsetIndex = 0;
            var axisIndex = 0;
            foreach (var item in MyGraphSet.MyGraphs)
            {
                if (item.Plots.Count == 0)
                {
                    // The placeholder replaces any axes the empty graph had. Its null Plots is
                    // what DoPlots counts as a one-subset axis.
                    item.Axes.Clear();
                    item.Axes.Add(new Axis { Plots = null, IsLeftAxis = true, Units = ""} );
                    item.Axes[0].PEAxisIndex = axisIndex;
                    axisIndex++;
                    subsetIndex++;
                }
                else
                {
                    foreach (var axis in item.Axes)
                    {
                        axis.PEAxisIndex = axisIndex++;
                        // All axes return to their default colour here; the selected plot's axis
                        // is then recoloured as highlighted after the loop.
                        axis.SetDefaultColour();
                        foreach (var plot in axis.Plots) plot.PESubsetIndex = subsetIndex++;
                    }
                }
            }
            MyGraphSet.CurrentGraph?.SelectedPlot?.MyAxis.SetHighlightColour();
        }

        public void RaiseSelectedPlot()
        {
            // With fading on, every plot but its graph's selected one keeps its RGB and takes
            // FadePercentage as alpha. A graph with no selection (index −1) shows all plots at
            // full colour. With fading off nothing changes, leaving the colours set by
            // SetPlotResults.
            if (FadeEnabled && MyGraphSet != null)
            {
                foreach (var item in MyGraphSet.MyGraphs)
                {
                    foreach (var plot in item.Plots)
                    {
                        if (item.SelectedPlotByIndex == -1 || item.SelectedPlot.PESubsetIndex == plot.PESubsetIndex)
                        {
                            PeColor.SubsetColors[plot.PESubsetIndex] = plot.Colour;
                            PePlot.SubsetLineTypes[plot.PESubsetIndex] = LineType.ThinSolid;
                        }
                        else
                        {
                            PeColor.SubsetColors[plot.PESubsetIndex] = Color.FromArgb(FadePercentage, plot.Colour.R, plot.Colour.G, plot.Colour.B);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The property groups are captured before Reset and written back after it, so settings
        /// applied since construction survive the reset. Reinitialize then applies them. An empty
        /// dump name writes no file.
        /// </summary>
        private void ResetPesgo()
        {
            BackupPesgo();
            PeFunction.Reset();
            RestorePesgo("");   // Save to a file if you need to compare what we have against the pre-reset state.
            PeFunction.Reinitialize();
        }

        public void SetDstAnnotations()
        {
            if (MyGraphSet == null) return;
            PeGrid.Option.DayLightSavings = false;
            PeFont.GraphAnnotationTextSize = 115; // scale by .15 default
            PeAnnotation.InFront = false;
            PeUserInterface.Menu.AnnotationControl = true;
            // Markers and daylight-saving handling are switched off first. Weekly, monthly or
            // yearly data, or a set with neither date, therefore draws no markers.
            PeAnnotation.Show = false;
            var start = MyGraphSet.DstStart;
            var end = MyGraphSet.DstEnd;
            if (MyGraphSet.Frequency == FrequencyType.Hourly ||
                MyGraphSet.Frequency == FrequencyType.Daily)
            {
                if (start != null || end != null)
                {
                    PeGrid.Option.DayLightSavings = true;
                    PeAnnotation.Show = true;
                    PeAnnotation.Line.TopMargin = "000"; // start drawing line at top of graph
                    // The annotation index runs on across years: a three-year span with both dates
                    // fills indexes 0 to 5, start and end alternating.
                    var annotationCount = 0;
                    for (var i = MyGraphSet.StartYear; i <= MyGraphSet.EndYear; i++)
                    {
                        if (start != null)
                        {
                            // The Sunday found for year i and the value from SundayInMonth, with
                            // its month, set the control's spring daylight rule. The same date is
                            // drawn as a dashed dark red vertical line.
                            var startDate = start.NearestSundayBefore(i);
                            var monthSundaysBeforeStartDate = start.SundayInMonth(startDate);
                            PeFunction.SetSpringDayLight(startDate.Month, monthSundaysBeforeStartDate, 2);
                            var annotationDate = startDate.ToOADate();
                            PeAnnotation.Line.XAxis[annotationCount] = annotationDate;
                            PeAnnotation.Line.XAxisText[annotationCount] = "|HDST Start";
                            PeAnnotation.Line.XAxisColor[annotationCount] = Color.FromArgb(0xC6, 0, 0);
                            PeAnnotation.Line.XAxisType[annotationCount++] = LineAnnotationType.Dash;
                        }
                        if (end != null)
                        {
                            var endDate = end.NearestSundayBefore(i);
                            var monthSundaysBeforeEndDate = end.SundayInMonth(endDate);
                            PeFunction.SetFallDayLight(endDate.Month, monthSundaysBeforeEndDate, 2);
                            var annotationDate = endDate.ToOADate();
                            PeAnnotation.Line.XAxis[annotationCount] = annotationDate;
                            PeAnnotation.Line.XAxisText[annotationCount] = "|HDST End";
                            PeAnnotation.Line.XAxisColor[annotationCount] = Color.FromArgb(0xC6, 0, 0);
                            PeAnnotation.Line.XAxisType[annotationCount++] = LineAnnotationType.Dash;
                        }
                    }
                }
            }            
        }

        /// <summary>
        /// Clears any earlier snapshot first, so only the latest backup can be restored.
        /// </summary>
        private void BackupPesgo()
        {
            _pesgoProperties.Clear();
            _pesgoProperties.Add(PeAnnotation.BackupClass());
            _pesgoProperties.Add(PeColor.BackupClass());
            _pesgoProperties.Add(PeConfigure.BackupClass());
            _pesgoProperties.Add(PeFont.BackupClass());
            _pesgoProperties.Add(PeLegend.BackupClass());
            _pesgoProperties.Add(PeSpecial.BackupClass());
            _pesgoProperties.Add(PeUserInterface.BackupClass());
            _pesgoProperties.Add(PeData.BackupClass());
            _pesgoProperties.Add(PeGrid.BackupClass());
            _pesgoProperties.Add(PePlot.BackupClass());
        }

        private void RestorePesgo(string dumpFile)
        {
            // A non-empty name opens a writer that each RestoreClass call receives; it is closed
            // after the last group. The fixed indexes must match the order used in BackupPesgo.
            var outputFile = string.IsNullOrEmpty(dumpFile) ? null : new System.IO.StreamWriter(dumpFile);
            PeAnnotation.RestoreClass(_pesgoProperties[0], outputFile, "PeAnnotation");
            PeColor.RestoreClass(_pesgoProperties[1], outputFile, "PeColor");
            PeConfigure.RestoreClass(_pesgoProperties[2], outputFile, "PeConfigure");
            PeFont.RestoreClass(_pesgoProperties[3], outputFile, "PeFont");
            PeLegend.RestoreClass(_pesgoProperties[4], outputFile, "PeLegend");
            PeSpecial.RestoreClass(_pesgoProperties[5], outputFile, "PeSpecial");
            PeUserInterface.RestoreClass(_pesgoProperties[6], outputFile, "PeUserInterface");
            PeData.RestoreClass(_pesgoProperties[7], outputFile, "PeData");
            PeGrid.RestoreClass(_pesgoProperties[8], outputFile, "PeGrid");
            PePlot.RestoreClass(_pesgoProperties[9], outputFile, "PePlot");
            outputFile?.Close();
        }

        /// <summary>
        /// Builds one pipe-separated custom menu string of eight localised items, with a ninth
        /// appended only when graph titles are shown. A second entry holding a single pipe follows
        /// it, and both are placed with CustomMenuLocation.Up.
        /// </summary>
        private void InitCustomMenu()
        {
            var menuText = LocalisedText.Current["14908", "RV"] + "|" +
                           LocalisedText.Current["14909", "RV"] + "|" +
                           LocalisedText.Current["14910", "RV"] + "|" +
                           LocalisedText.Current["14911", "RV"] + "|" +
                           LocalisedText.Current["14912", "RV"] + "|" +
                           LocalisedText.Current["14913", "RV"] + "|" +
                           LocalisedText.Current["14914", "RV"] + "|" +
                           LocalisedText.Current["14915", "RV"];
            var menuText2 = menuText + "|" + LocalisedText.Current["14916", "RV"];
            PeUserInterface.Menu.CustomMenuText[0] = DisplayGraphTitles ? menuText2 : menuText;
            PeUserInterface.Menu.CustomMenuText[1] = "|";
            PeUserInterface.Menu.CustomMenuLocation[0] = CustomMenuLocation.Up;
            PeUserInterface.Menu.CustomMenuLocation[1] = CustomMenuLocation.Up;
        }

        private void DoPlots()
        {
            var graphIndex = 0;
            // With no empty graphs, a one-value placeholder with empty text is built. Otherwise
            // the placeholder has one value per timestep, or a single value when TotalTimesteps is
            // int.MinValue.
            var emptyPlot = MyGraphSet.EmptyGraphs == 0
                ? new PlotData("", 1)
                : new PlotData(LocalisedText.Current["14917", "RV"],
                    MyGraphSet.TotalTimesteps == int.MinValue ? 1 : MyGraphSet.TotalTimesteps);
            _myX.Clear();
            _myY.Clear();
            // Converted results of every plot, keyed by plot, with the shared time sequence; a
            // copy of that sequence is appended for each subset.
            _allPlots = MyGraphSet.GetAllPlotResults(true);
            foreach (var item in MyGraphSet.MyGraphs)
            {
                foreach (var axis in item.Axes)
                {
                    ConfigureAxis(axis);
                    if (item.Plots.Count == 0) // Empty graph
                    {
                        SetPlotResults(null, _allPlots.TimeSequence, emptyPlot.Results);
                    }
                    else
                    {
                        foreach (var plot in axis.Plots)
                        {
                            SetPlotResults(plot, _allPlots.TimeSequence, _allPlots.Results[plot]);
                        }
                    }
                    // A placeholder axis has null Plots and counts as one subset. OverlapMultiAxes
                    // then records how many axes share each graph's area.
                    PeGrid.MultiAxesSubsets[axis.PEAxisIndex] = axis.Plots?.Count ?? 1;
                }
                PeGrid.OverlapMultiAxes[graphIndex++] = item.Axes.Count;
            }
            SetMarkDataPoints();
            SetPagingSize();
            PeGrid.Option.YearLabelType = YearLabelType.DateOnly;
            PeGrid.Option.YearMonthDayPrompt = YearMonthDayPrompt.YearOnly;
            PeGrid.Option.CustomGridNumbersX = true;
            // Removing the handler before adding it keeps repeated DisplayGraph calls from
            // attaching it more than once.
            PeCustomGridNumber -= OnLabelRequired;
            PeCustomGridNumber += OnLabelRequired;
            if (IsBarGraph)
            {
                PeData.DateTimeMode = false;
                PeGrid.Configure.XAxisWholeNumbers = true;
                // The manual X range starts inverted, at int.MaxValue and int.MinValue, so the
                // first year seen sets both bounds.
                PeGrid.Configure.ManualScaleControlX = ManualScaleControl.MinMax;
                PeGrid.Configure.ManualMinX = int.MaxValue;
                PeGrid.Configure.ManualMaxX = int.MinValue;
                if (MyGraphSet.Frequency == FrequencyType.Yearly || _allPlots.TimeSequence.Count == 1)
                {
                    PeGrid.LineControl = GridLineControl.YAxis;
                    PeGrid.Option.ShowXAxis = ShowAxis.Empty;
                }
                // For bars, the OA dates in the X buffer become calendar years. Years 2001 to 2003
                // give an X range of 2000.5 to 2003.5 after the half-unit padding below, so each
                // bar sits on a whole year with half a unit to spare at each end.
                for (var i = 0; i < _myX.Count; i++)
                {
                    _myX[i] = DateTime.FromOADate(_myX[i]).Year;
                    if (_myX[i] < PeGrid.Configure.ManualMinX)
                        PeGrid.Configure.ManualMinX = _myX[i];
                    if (_myX[i] > PeGrid.Configure.ManualMaxX)
                        PeGrid.Configure.ManualMaxX = _myX[i];
                }
                PeGrid.Configure.ManualMinX = PeGrid.Configure.ManualMinX - 0.5;
                PeGrid.Configure.ManualMaxX = PeGrid.Configure.ManualMaxX + 0.5;
            }
            else
            {
                PeData.DateTimeMode = true;
                PeGrid.Configure.ManualScaleControlX = ManualScaleControl.None;
                PeGrid.Option.ShowXAxis = ShowAxis.All;
            }
            // Both buffers go to the control in one native call each, X first and then Y. ToArray
            // copies them, so values appended after this point are not seen.
            Api.PEvsetW(PeSpecial.HObject, 3013, _myX.ToArray(), _myX.Count);
            Api.PEvsetW(PeSpecial.HObject, 3014, _myY.ToArray(), _myY.Count);
        }

        /// <summary>
        /// Rewrites X grid labels; with no timesteps they are blanked. For sizing data or a single
        /// timestep the raw value is already a year, because bar X values are years; otherwise it
        /// is an OA date whose year is taken. Either way val counts from 1 at
        /// IntervalDate.BaseYear, so BaseYear + 2 gives 3. Axis type 6 always goes through
        /// ReplaceYear. For axis type 2, yearly data is blanked, sizing data shows the localised
        /// prefix plus val, and other data is blanked for a single date or passed to ReplaceYear.
        /// </summary>
        private void OnLabelRequired(object sender , CustomGridNumberEventArgs e)
        {
            var year = e.NumberValue;
            int val;
            var singleDate = _allPlots.TimeSequence.Count == 1;
            if (_allPlots.TimeSequence.Count == 0)
            {
                e.NumberString = string.Empty;
                return;
            }
            if (MyGraphSet.Frequency == FrequencyType.Sizing | singleDate)
            {
                val = (int)year - IntervalDate.BaseYear + 1;
            }
            else
            {
                val = DateTime.FromOADate(year).Year - IntervalDate.BaseYear + 1;
            }
            if (e.AxisType == 6)
            {
                e.NumberString = ReplaceYear(year, e.NumberString);
            }
            else if (e.AxisType == 2)
            {
                switch (MyGraphSet.Frequency)
                {
                    case FrequencyType.Yearly:
                        e.NumberString = string.Empty;
                        break;
                    case FrequencyType.Sizing:
                        e.NumberString = LocalisedText.Current["14680", "RV"] + " " + val;
                        break;
                    default:
                        e.NumberString = singleDate ? string.Empty : ReplaceYear(year, e.NumberString);
                        break;
                }
            }
        }

        /// <summary>
        /// NUL characters are trimmed from both ends. Labels that already contain the localised
        /// prefix, contain a colon, or lack the date's year are otherwise returned unchanged. A
        /// four-character label becomes the prefix plus the relative year. A longer label loses its
        /// last five characters (a separator and the year) and gains ", " plus that text, so "Jan
        /// 2021" becomes "Jan, " followed by the replacement.
        /// </summary>
        private string ReplaceYear(double oaDate, string numberString)
        {
            var label = numberString.Trim('\x00');
            var result = label;
            var year = LocalisedText.Current["14680", "RV"];
            if (label.Contains(year) == false)
            {
                if (PeGrid.Zoom.Mode == false) PeGrid.Zoom.MinX = 0; // Fix for scalings different between black and very small zoomed values.
                var d = DateTime.FromOADate(oaDate);
                var replace = year + " " + (d.Year - IntervalDate.BaseYear + 1);
                if (label.Contains(d.Year.ToString()) && label.Contains(":") == false)
                {
                    if (label.Length == 4)
                    {
                        result = replace;
                    }
                    else if (label.Length > 4)
                    {
                        label = label.Substring(0, label.Length - 5) + ", " + replace;
                        result = label;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Markers stay on only when enabled and, if the threshold applies, the visible point count
        /// does not exceed it. When zoomed, the count is the gap between the FindDataPoint indexes
        /// of the zoom bounds; otherwise it is the whole converted sequence. So with a threshold of
        /// 500, a 744-point view hides markers.
        /// </summary>
        public void SetMarkDataPoints()
        {
            if (MarkDataPoints)
            {
                PePlot.MarkDataPoints = true;
                if (MarkDataPointsUseThreshold)
                {
                    double count;
                    if (PeGrid.Zoom.Mode)
                    {
                        var startIndex = PeGrid.Zoom.MinX;
                        var endIndex = PeGrid.Zoom.MaxX;
                        var startArrayIndex = FindDataPoint(startIndex, true);
                        count = FindDataPoint(endIndex, false) - startArrayIndex;
                    }
                    else
                    {
                        count = MyGraphSet.AllConvertedPlots.TimeSequence.Count;
                    }
                    if (count > MarkDataPointsThreshold) PePlot.MarkDataPoints = false;
                }
            }
            else
            {
                PePlot.MarkDataPoints = false;
            }
        }

        public void SetPagingSize()
        {
            int max;
            if (PeGrid.Zoom.Mode)
            {
                var startIndex = PeGrid.Zoom.MinX;
                var endIndex = PeGrid.Zoom.MaxX;
                var startArrayIndex = FindDataPoint(startIndex, true);
                // One is subtracted from the zoomed span, unlike SetMarkDataPoints. If the lower
                // bound is not found, FindDataPoint returns -1 and the span is wrong.
                max = FindDataPoint(endIndex, false) - startArrayIndex - 1;
            }
            else
            {
                max = MyGraphSet.AllConvertedPlots.TimeSequence.Count;
            }
            // The cursor scrollbar's page amount is the visible point count, or the full converted
            // sequence length when not zoomed.
            PeUserInterface.Scrollbar.CursorPageAmount = max;
        }

        /// <summary>
        /// This returns the index of the first timestep above the limit for a lower bound, or the
        /// index just before it for an upper bound. If every timestep is at or below the limit, it
        /// returns -1 for a lower bound and the last index for an upper bound.
        /// </summary>
        private int FindDataPoint(double limit, bool isLowerLimit)
        {
            // Example with timesteps 1, 2, 3: limit 1.5 gives 1 as a lower bound and 0 as an upper
            // bound, and limit 3.5 gives −1 and 2. A zoom from 1.5 to 3.5 therefore counts 2 − 1 =
            // 1 in SetMarkDataPoints.
            var count = 0;
            foreach (var timeStep in MyGraphSet.AllConvertedPlots.TimeSequence)
            {
                if (timeStep > limit)
                    return isLowerLimit ? count : count - 1;
                count++;
            }
            return isLowerLimit ? -1 : count - 1;
        }

        /// <summary>
        /// Copies the set's titles into the control and rebuilds the custom menu, so the menu
        /// follows the current DisplayGraphTitles value. Does nothing before a set has been shown.
        /// </summary>
        public void LocaliseGraph()
        {
            if (MyGraphSet != null)
            {
                PeString.MainTitle = MyGraphSet.MainTitle;
                PeString.SubTitle = MyGraphSet.SubTitle;
                PeString.XAxisLabel = string.Empty; // by setting to blank here we may safe a repaint when the axes are set
                InitCustomMenu();
            }
        }

        /// <summary>
        /// Reinitialize follows so the control applies the new titles with the master axis
        /// selected.
        /// </summary>
        private void SetUpTitlesAndAnnotations()
        {
            LocaliseGraph();
            PeGrid.WorkingAxis = 0;
            PeFunction.Reinitialize();
        }

        /// <summary>
        /// Recolours one axis without touching its label or scaling, picking the left or right Y
        /// property by IsLeftAxis. That axis is left as the working axis.
        /// </summary>
        public void UpdateAxisColour(Axis axis)
        {
            PeGrid.WorkingAxis = axis.PEAxisIndex;
            if (axis.IsLeftAxis)
                PeColor.YAxis = axis.Colour;
            else
                PeColor.RYAxis = axis.Colour;
        }
        
        /// <summary>
        /// Makes the axis the working one, then sets colour, units label and scaling on the left or
        /// right Y properties.
        /// </summary>
        private void ConfigureAxis(Axis axis)
        {
            PeGrid.WorkingAxis = axis.PEAxisIndex;
            if (axis.IsLeftAxis)
            {
                PeColor.YAxis = axis.Colour;
                PeString.YAxisLabel = axis.Units;
                // Scaling is reset to automatic before the manual check, so an axis that had a
                // manual range does not carry it into a display where UseDefaultRange is true.
                PeGrid.Configure.ManualScaleControlY = ManualScaleControl.None;
                if (axis.UseDefaultRange == false)
                {
                    PeGrid.Configure.ManualScaleControlY = ManualScaleControl.MinMax;
                    PeGrid.Configure.ManualMinY = axis.RangeMin;
                    PeGrid.Configure.ManualMaxY = axis.RangeMax;
                }
            }
            else
            {
                PeColor.RYAxis = axis.Colour;
                PeString.RYAxisLabel = axis.Units;
                PeGrid.Configure.ManualScaleControlRY = ManualScaleControl.None;
                if (axis.UseDefaultRange == false)
                {
                    PeGrid.Configure.ManualScaleControlRY = ManualScaleControl.MinMax;
					PeGrid.Configure.ManualMinRY = axis.RangeMin;
	                PeGrid.Configure.ManualMaxRY = axis.RangeMax;
                }
            }
        }

        /// <summary>
        /// Appends one subset's X and Y runs to the flat buffers and configures that subset. With
        /// no plot (an empty graph) the values are appended unchanged and nothing else is set.
        /// Otherwise subset 2 becomes the heat map while visible; bar graphs draw bars of default
        /// width; plots with more than one value draw thin lines; single values draw small points.
        /// </summary>
        private void SetPlotResults(PlotData plot, List<double> x, List<double> y)
        {
            _myX.AddRange(x);
            if (plot == null)
            {
                _myY.AddRange(y);
            }
            else
            {
                var pesgoWorkingSubsetIndex = plot.PESubsetIndex;
                if (IsCalibrationHeatMapVisible && pesgoWorkingSubsetIndex == 2)
                {
                    SetHeatmapColours(plot, y);
                    _myY.AddRange(HeatMapResults(y));
                }
                else
                {
                    _myY.AddRange(RoundResults(y));
                }
                var axis = plot.MyAxis;
                // The area "Environment" is left out of the subset label, which then shows just
                // the report type; other areas give "type, area".
                var area = plot.Area == "Environment" ? "" : ", " + plot.Area;
                PeString.SubsetLabels[pesgoWorkingSubsetIndex] = plot.ReportType + area;
                PeColor.SubsetColors[pesgoWorkingSubsetIndex] = plot.Colour;
                if (IsCalibrationHeatMapVisible && pesgoWorkingSubsetIndex == 2)
                {
                    PePlot.Methods[pesgoWorkingSubsetIndex] = SGraphPlottingMethods.Bar;
                    // The bar width is the spacing of the first two timesteps; a single timestep
                    // gets the default width, as a bar graph does.
                    var barWidth = x.Count > 1 ? Math.Round(x[1] - x[0], 4) : 0.0;
                    PePlot.Option.BarWidth = barWidth;
                    // The bars take their colours from row 2 of PointColors, filled by
                    // SetHeatmapColours, and the heat map is left out of the legend.
                    PePlot.SubsetForPointColors[0] = 2;
                    PeLegend.SubsetsToLegend[0] = 0;
                    PeLegend.SubsetsToLegend[1] = 1;
                    PeLegend.SubsetsToLegend[2] = -1; // show no legend for this one
                    // Axis 1, the heat map strip, gets no Y axis, a fixed 0 to 0.01 scale and 5%
                    // of the height against 95% for axis 0.
                    PeGrid.WorkingAxis = 1;
                    PeGrid.Option.ShowYAxis = ShowAxis.Empty;
                    PeGrid.Configure.ManualScaleControlY = ManualScaleControl.MinMax;
                    PeGrid.Configure.ManualMinY = 0;
                    PeGrid.Configure.ManualMaxY = 0.01;
                    PeGrid.WorkingAxis = 0;
                    PeGrid.MultiAxesProportions[0] = 0.95f;
                    PeGrid.MultiAxesProportions[1] = 0.05f;
                    PeData.SpecialDateTimeMode = false;
                }
                else if (IsBarGraph)
                {
                    PePlot.Methods[pesgoWorkingSubsetIndex] = SGraphPlottingMethods.Bar;
                    PePlot.Option.BarWidth = 0.0;
                }
                else if (plot.Results.Count > 1)
                {
                    PePlot.Methods[pesgoWorkingSubsetIndex] = SGraphPlottingMethods.Line;
                    PePlot.SubsetLineTypes[pesgoWorkingSubsetIndex] = GraphLineType;
                }
                else
                {
                    PePlot.Methods[pesgoWorkingSubsetIndex] = SGraphPlottingMethods.Point;
					PePlot.SubsetPointTypes[pesgoWorkingSubsetIndex] = GraphPointType;
                    PePlot.PointSize = PointSize.Small;
                }				
                // Subsets on a right axis keep the method chosen above, with Pres4 added as a
                // flag.
                if (axis.IsLeftAxis == false) PePlot.Methods[pesgoWorkingSubsetIndex] |= SGraphPlottingMethods.Pres4;
            }
        }

        /// <summary>
        /// Builds 51 reds and 51 blues whose alpha rises from 0 to 255 in steps of 5.1.
        /// </summary>
        private void SetHeatmapColours(PlotData plot, List<double> results)
        {
            var colorsBlue = new List<Color>();
            var colorsRed = new List<Color>();
            for (var i = 0; i <= 50; i++)
            {
                colorsBlue.Add(Color.FromArgb((int) (i*5.1), 0, 0, 255));
                colorsRed.Add(Color.FromArgb((int) (i*5.1), 255, 0, 0));
            }
            // The scale is the larger fence magnitude. When both fences are 0 it falls back to the
            // larger of the max and min magnitudes.
            var totalRange = Math.Max(Math.Abs(plot.Statistics.HighFence), Math.Abs(plot.Statistics.LowFence));
            if (totalRange.Equals(0)) totalRange = Math.Max(Math.Abs(plot.Statistics.MaxValue), Math.Abs(plot.Statistics.MinValue));
            for (var i = 0; i < results.Count; i++)
            {
                var result = results[i];
                var positive = result > 0;
                var resultAbs = Math.Abs(result);
                // The clamped magnitude as a percentage of the scale, halved, gives an index from
                // 0 to 50. With a scale of 10, −4 gives index 20, a blue of alpha 102, and values
                // beyond the scale stop at 50.
                var colorIndex = (int)(Math.Min(resultAbs, totalRange) * 100 / 2 / totalRange);
                try
                {                    
                    if (resultAbs.Equals(0))
                        PeColor.PointColors[2, i] = PeColor.GraphBackground; // make 0 barely visible
                    else
                        PeColor.PointColors[2, i] = positive ? colorsRed[colorIndex] : colorsBlue[colorIndex];
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }

                // With ShowOutliers, values outside the low and high fences are drawn khaki,
                // replacing the colour just chosen.
                if (ShowOutliers)
                {
                    if (result < plot.Statistics.LowFence || result > plot.Statistics.HighFence)
                    {
                        PeColor.PointColors[2, i] = Color.Khaki;
                    }
                }                
            }
        }

        /// <summary>
        /// Sizes the control to one subset per plot plus one per empty graph, each with the full
        /// converted point count: the layout that DoPlots fills.
        /// </summary>
        private void SetUpPeDataProperties()
        {
            PeConfigure.PrepareImages = true;
            var plotDataLength = MyGraphSet.AllConvertedPlots.TimeSequence.Count;
            var realPlots = MyGraphSet.TotalPlots + MyGraphSet.EmptyGraphs;
            PeData.Subsets = realPlots;
            PeData.Points = plotDataLength;
            PeGrid.WorkingAxis = 0; // master axis
            PePlot.Option.GraphDataLabels = plotDataLength == 1; // only draw data labels when there's one single result set
            // double.MinValue marks missing values, and NullDataGaps breaks the line at them;
            // CreateCrossHairRow also skips this value.
            PeData.NullDataValue = double.MinValue;
            PePlot.Option.NullDataGaps = true;
            PeData.UsingXDataii = true;
            PeData.UsingYDataii = true;
            PeData.SpeedBoost = 1;
            PeData.ScaleForYData = 0;
            PeData.ScaleForRYData = 0;
            PeGrid.Configure.AutoMinMaxPaddingX = 1;
            PeGrid.Configure.AutoPadBeyondZeroY = true;
            // Only horizontal zoom is allowed; SetMarkDataPoints and SetPagingSize turn its X
            // bounds into indexes with FindDataPoint.
            PeUserInterface.Allow.Zooming = AllowZooming.Horizontal;
			// Turn horizontal scrollbar zooming ON
            PeUserInterface.Scrollbar.ScrollingHorzZoom = true;
        }

        /// <summary>
        /// Applies the fixed look and interaction settings. The constructor and RestoreDefaults
        /// call it; ResetPesgo keeps the resulting values across resets by backing them up. Most
        /// chart menus and dialog pages are hidden.
        /// </summary>
        private void SetDefaultPeProperties()
        {
            PeUserInterface.Allow.MultiAxesSizing = true;
            PeGrid.Option.MultiAxisStyle = MultiAxisStyle.AllAxisOpenLeft;
            PeUserInterface.Allow.FocalRect = false;
            PeUserInterface.HotSpot.Data = true;
            PeUserInterface.HotSpot.Size = HotSpotSize.NormalSize;
            PeUserInterface.Cursor.PromptStyle = CursorPromptStyle.Advanced;
            PeUserInterface.Menu.IncludeDataLabels = MenuControl.Hide;
            PeUserInterface.Menu.ShowLegend = MenuControl.Hide;
            PeUserInterface.Menu.DataPrecision = MenuControl.Hide;
            PeUserInterface.Menu.DataShadow = MenuControl.Hide;
            PeUserInterface.Menu.MarkDataPoints = MenuControl.Hide;
            PeUserInterface.Menu.UndoZoom = MenuControl.Hide;
            PeUserInterface.Menu.PlotMethod = MenuControl.Hide;
            PeUserInterface.Menu.ViewingStyle = MenuControl.Hide;
            PeUserInterface.Dialog.Page1 = false;
            PeUserInterface.Dialog.Page2 = false;
            PeUserInterface.Dialog.Subsets = false;
            PeUserInterface.Dialog.Axis = false;
            PeUserInterface.Dialog.Style = false;
            PeGrid.LineControl = GridLineControl.Both;
            PeGrid.Style = GridStyle.Dot;
            PeGrid.Option.YearLabelType = YearLabelType.DateOnly;
            PeGrid.Option.DayLabelType = DisplayDaysOfWeek ? DayLabelType.DateAbbreviated : DayLabelType.DateOnly;
            PeLegend.SimplePoint = true;
            PeLegend.SimpleLine = true;
            PeLegend.Style = LegendStyle.LeftTable;
            PeFont.Fixed = false;
            PeFont.MainTitle.Font = TableFont;
            PeFont.MainTitle.Bold = true;
            PeFont.SubTitle.Font = TableFont;
            PeFont.Label.Font = TableFont;
            PeFont.FontSize = FontSize.Small;
            PePlot.Option.LineShadows = true;
            PePlot.Option.GradientBars = 8;
            PeGrid.Option.MultiAxesSeparators = MultiAxesSeparators.Continuous;
            PePlot.MarkDataPoints = false;
            PePlot.DataShadows = DataShadows.None;
            PeColor.BitmapGradientMode = false;
            PeColor.QuickStyle = QuickStyle.LightLine;
            PeColor.Desk = Color.White;
            PeColor.GraphBackground = Color.FromArgb(239 , 241, 241);
            PeColor.ViewingStyle = ViewingStyle.Bitmap3D;
            PeSpecial.DpiX = 600; // used for vector formats (emf, wmf)
            PeSpecial.DpiY = 600; // used for vector formats (emf, wmf)
            PeConfigure.TextShadows = TextShadows.Both;
            PeConfigure.RenderEngine = RenderEngine.GDIPlus;
            PeConfigure.AntiAliasGraphics = true;
            PeConfigure.AntiAliasText = true;
            PeConfigure.BorderTypes = TABorder.Shadow;
            PeConfigure.ImageAdjustLeft = 50; // extra space for PES GO overlays         
            // A zoom window of height 0.06 without an X axis is shown; DisplayCalibration chooses
            // which subsets appear in it.
            PePlot.ZoomWindow.Show = true;
            PePlot.ZoomWindow.ShowXAxis = false;
            PePlot.ZoomWindow.Height = 0.06f;
        }

        /// <summary>
        /// Fills one legend row: column 0 holds a line or point swatch in the plot colour, column 1
        /// the description, and both are hotspots. Report type T, area Z, schedule S and set R with
        /// IncludeDatasetName give "T, Z (S) - R". Area Environment with no schedule gives just
        /// "T". The heat map subset gets no row.
        /// </summary>
        private void CreateLegendRow(int row, PlotData plot)
        {
            if (IsCalibrationHeatMapVisible && plot.PESubsetIndex == 2) return;
            PeAnnotation.Table.Type[row, 0] = plot.Results.Count > 1 ? LegendLineType : LegendPointType;
            PeAnnotation.Table.Color[row, 0] = plot.Colour;
            var area = plot.Area == "Environment" ? plot.ReportType : plot.ReportType + ", " + plot.Area;
            area = area + (string.IsNullOrEmpty(plot.Schedule) ? string.Empty : " (" + plot.Schedule + ")");
            var resultsSetId = IncludeDatasetName ? " - " + plot.ResultsSetId : "";
            PeAnnotation.Table.Text[row, 1] = area + resultsSetId;
            PeAnnotation.Table.Bold[row, 1] = false;
            PeAnnotation.Table.HotSpot[row, 0] = true;
            PeAnnotation.Table.HotSpot[row, 1] = true;
        }

        /// <summary>
        /// Clears the row first, so a stale reading disappears when the cursor is off, no point is
        /// selected, or no value is found.
        /// </summary>
        private void CreateCrossHairRow(int row, PlotData plot)
        {
            if (IsCalibrationHeatMapVisible && plot.PESubsetIndex == 2) return;
            PeAnnotation.Table.Text[row, 0] = "";
            if (PeUserInterface.Cursor.MouseCursorControl == false || !ValidDataPoint) return;
            // The time index, which honours ShowInterpolatedValues, is looked up for the selected
            // X index and then indexes the plot's converted results.
            var timeIndex = DBResultsGraphControl.GetTimeIndex(MyGraphSet,
                MyGraphSet.TimestepsUsed,
                MyGraphSet.Frequency,
                plot,
                MyGraphSet.CurrentGraph.SelectedPlotXIndex,
                ShowInterpolatedValues);
            if (timeIndex == -1) return; // -1 returned when we cannot find a time index - most likely not on a converted plot boundary
            PeAnnotation.Table.Justification[row, 0] = TAJustification.Right;
            PeAnnotation.Table.Color[row, 0] = Color.Blue;
            var result = MyGraphSet.AllConvertedPlots.Results[plot][timeIndex];
            if (result.Equals(double.MinValue) || result.Equals(double.MaxValue) ||
                          double.IsNaN(result)) // Invalid (e.g. filtered) result, don't display
                return;
            // Formats the value with the unit's format string and appends the unit after a space.
            PeAnnotation.Table.Text[row, 0] = result.ToString(GraphData.GetUnitFormat(plot.Unit)) + " " + plot.Unit;
        }

        /// <summary>
        /// Rebuilds each graph's crosshair table, the last table of its block. With titles, graph 1
        /// uses table 1 × 4 + 3 = 7. Each table has one row per plot. The current graph's table
        /// gets the highlight background, and the selected plot's reading turns red over the blue
        /// set in CreateCrossHairRow.
        /// </summary>
        public void UpdateCrossHairData()
        {
            if (MyGraphSet == null) return;
            var currentGroup = 0;
            var rowsPerGraph = DisplayGraphTitles ? 4 : 3;
            foreach (var graph in MyGraphSet.MyGraphs)
            {
                if (IsCalibrationHeatMapVisible && graph.Plots.Count == 1) continue; // skip empty heat map graph
                PeAnnotation.Table.Working = currentGroup * rowsPerGraph + rowsPerGraph - 1;
                PeAnnotation.Table.Rows = graph.Plots.Count;
                PeAnnotation.Table.Columns = 1;
                PeAnnotation.Table.Border = TABorder.Flat;
                PeAnnotation.Table.BackColor = graph == MyGraphSet.CurrentGraph ? _titleBackground : Color.Empty;
                PeAnnotation.Table.Font = TableFont;
                PeAnnotation.Table.TextSize = 95;
                PeAnnotation.Table.FontSizeFixed = true;
                PeAnnotation.Table.Location = _graphAxisLocation[currentGroup];
                PeAnnotation.Table.AxisLocation = SGraphTAAxisLocation.FromPlotLeft;
                var row = 0;
                foreach (var plot in graph.Plots)
                {
                    CreateCrossHairRow(row++, plot);
                }
                if (graph.SelectedPlotByIndex != -1)
                {
                    PeAnnotation.Table.Color[graph.SelectedPlotByIndex, 0] = Color.Red;
                }
                PeAnnotation.Table.Show = true;
                PeFunction.DrawTable(PeAnnotation.Table.Working);
                currentGroup++;
            }
            PeAnnotation.Table.Working = 0;
        }

        public void DoGraphTitlesAndLegends()
        {
            SetUpTitlesAndAnnotations();
            // The built-in legend is hidden because each graph's legend is drawn as an annotation
            // table.
            PeLegend.Show = false;
            UpdateLegends();
		}

        /// <summary>
        /// Draws each graph's block starting at its first table. With titles, table graphRow × 4
        /// holds the title, centred at 120% size, and the working table moves on one for the
        /// legend. Without titles, the legend is table graphRow × 3. An empty graph's table is
        /// sized 1 × 1 but not drawn.
        /// </summary>
        public void UpdateLegends()
        {
            var graphRow = 0;
            var rowsPerGraph = DisplayGraphTitles ? 4 : 3;
            if (MyGraphSet == null || MyGraphSet.MyGraphs.Any() == false) return;
            foreach (var graph in MyGraphSet.MyGraphs)
            {
                if (IsCalibrationHeatMapVisible && graph.Plots.Count == 1) continue; // skip empty heat map graph
                PeAnnotation.Table.Working = graphRow * rowsPerGraph;
                if (DisplayGraphTitles)
                {
                    PeAnnotation.Table.Rows = 1;
                    PeAnnotation.Table.Columns = 1;
                    PeAnnotation.Table.Font = TableFont;
                    PeAnnotation.Table.Text[0, 0] = graph.Title;
                    PeAnnotation.Table.Justification[0, 0] = TAJustification.Center;
                    PeAnnotation.Table.Color[0, 0] = Color.Black;
                    PeAnnotation.Table.Border = TABorder.Flat;
                    PeAnnotation.Table.TextSize = 120;
                    PeAnnotation.Table.BackColor = graph == MyGraphSet.CurrentGraph ? _titleBackground : Color.Empty;
                    PeAnnotation.Table.Location = _graphAxisLocation[graphRow];
                    PeAnnotation.Table.AxisLocation = SGraphTAAxisLocation.FromPlotCenter;
                    PeAnnotation.Table.Show = true;
                    PeAnnotation.Table.Working++;
                }
                if (graph.Plots.Count == 0)
                {
                    PeAnnotation.Table.Border = TABorder.Flat;
                    PeAnnotation.Table.BackColor = graph == MyGraphSet.CurrentGraph ? _titleBackground : Color.Empty;
                    PeAnnotation.Table.Rows = 1;
                    PeAnnotation.Table.Columns = 1;
                    PeAnnotation.Table.Type[0, 0] = 0;
                }
                else
                {
                    PeAnnotation.Table.Border = TABorder.Flat;
                    PeAnnotation.Table.BackColor = graph == MyGraphSet.CurrentGraph ? _titleBackground : Color.Empty;
                    PeAnnotation.Table.Rows = graph.Plots.Count;
                    PeAnnotation.Table.Columns = 2;
                    PeAnnotation.Table.Font = TableFont;
                    PeAnnotation.Table.TextSize = 95;
                    PeAnnotation.Table.FontSizeFixed = true;
                    PeAnnotation.Table.Location = _graphAxisLocation[graphRow];
                    PeAnnotation.Table.AxisLocation = SGraphTAAxisLocation.FromPlotCenter + Convert.ToInt32(SGraphTAAxisLocation.NewRow);
                    PeAnnotation.Table.Show = true;
                    var row = 0;
                    foreach (var plot in graph.Plots)
                    {
                        CreateLegendRow(row++, plot);
                    }
                    // SelectedPlotByIndex is used as the row, so it must match the plot's position
                    // in graph.Plots.
                    if (graph.SelectedPlot != null)
                    {
                        PeAnnotation.Table.Bold[graph.SelectedPlotByIndex, 1] = true;
                    }
                    PeFunction.DrawTable(PeAnnotation.Table.Working);
                }
                graphRow++;
            }
            PeAnnotation.Table.Working = 0;
        }

        /// <summary>
        /// Walks the same table blocks as UpdateLegends and UpdateCrossHairData, setting only
        /// background colours so that only the current graph's tables take the highlight.
        /// </summary>
        private void SetGraphBackground()
        {
            PeAnnotation.Table.Working = 0;
            foreach (var graph in MyGraphSet.MyGraphs)
            {
                if (DisplayGraphTitles)
                {
                    PeAnnotation.Table.BackColor = graph == MyGraphSet.CurrentGraph ? _titleBackground : Color.Empty;
                    PeAnnotation.Table.Working++;
                }
                if (graph.Plots.Count != 0)
                {
                    PeAnnotation.Table.BackColor = graph == MyGraphSet.CurrentGraph ? _titleBackground : Color.Empty;
                    // On past the spare table to the crosshair readout table, the block's last.
                    PeAnnotation.Table.Working += 2;
                    PeAnnotation.Table.BackColor = graph == MyGraphSet.CurrentGraph ? _titleBackground : Color.Empty;
                }
                // The next graph's block is 4 tables on (3 without titles), empty graphs too.
                PeAnnotation.Table.Working = (MyGraphSet.MyGraphs.IndexOf(graph) + 1) * (DisplayGraphTitles ? 4 : 3);
            }
            PeAnnotation.Table.Working = 0;
        }

        #region Calibration

        /// <summary>
        /// Set once the metrics are cached. This class only sets it to true, and the cached values
        /// stay in use while it is true.
        /// </summary>
        internal bool calcsComplete { get; set; }
        private double measuredMean { get; set; }
        private double CV_RMSE { get; set; }
        private double NMBE { get; set; }
        private double R2 { get; set; }
        private double GOF { get; set; }

        /// <summary>
        /// Positions, in the first graph's Plots list, of the measured and simulated plots used by
        /// every metric.
        /// </summary>
        public int MeasuredPlotIndex { get; set; }

        public int SimulatedPlotIndex { get; set; }

        /// <summary>
        /// Saved pixel position of the metrics table. −1 in either value means none is saved, and
        /// the table goes to the top-left of axis 0.
        /// </summary>
        public int CalibrationMetricsX { get; set; }
        public int CalibrationMetricsY { get; set; }

        public bool ShowOutliers { get; set; }

        /// <summary>
        /// Shows metrics only while the heat map is visible and the current graph has exactly two
        /// plots; the zoom window then shows subsets 0 and 1 but not heat map subset 2. Otherwise
        /// the metrics table is hidden and the zoom window's subset list is cleared.
        /// </summary>
        internal void DisplayCalibration()
        {
            if (IsCalibrationHeatMapVisible && MyGraphSet.CurrentGraph.Plots.Count == 2)
            {
                DisplayCalibrationMetrics();
                if (IsCalibrationHeatMapVisible)
                {
                    PePlot.ZoomWindow.SubsetsToShow[0] = true;
                    PePlot.ZoomWindow.SubsetsToShow[1] = true;
                    PePlot.ZoomWindow.SubsetsToShow[2] = false;
                }
            }
            else
            {
                HideCalibrationMetrics();
                PePlot.ZoomWindow.SubsetsToShow.Clear();
            }
        }

        /// <summary>
        /// The metrics table uses slot 59, apart from the per-graph blocks;
        /// DisplayCalibrationMetrics and SetCalibrationsMetricsPosition use the same slot.
        /// </summary>
        private void HideCalibrationMetrics()
        {
            PeAnnotation.Table.Working = 59;
            PeAnnotation.Table.Show = false;
            PeAnnotation.Table.Working = 0;
        }

        /// <summary>
        /// Fills a 6 × 2 table: a header, a row with a line swatch in the measured plot's colour,
        /// then CV(RMSE), NMBE, R² and GOF. CV(RMSE) and NMBE stay black unless the data is hourly
        /// or monthly. Failing values turn orange-red and passing ones green. Metrics are computed
        /// only when not already cached.
        /// </summary>
        public void DisplayCalibrationMetrics()
        {
            if (!calcsComplete) CalculateMetrics();
            PeAnnotation.Table.Working = 59;
            PeAnnotation.Table.Rows = 6;
            PeAnnotation.Table.HeaderRows = 1;
            PeAnnotation.Table.Columns = 2;
            PeAnnotation.Table.Bold[0,0] = true;
            PeAnnotation.Table.Text[0, 0] = LocalisedText.Current["14854", "RV"];
            PeAnnotation.Table.Justification[0, 0] = TAJustification.Center;
            var row = 1;
            PeAnnotation.Table.Text[row, 0] = LocalisedText.Current["14855", "RV"];
            PeAnnotation.Table.Type[row, 1] = LegendAnnotationType.LineAnnotate;
            PeAnnotation.Table.Color[row, 1] = MyGraphSet.MyGraphs[0].Plots[MeasuredPlotIndex].Colour;
            PeAnnotation.Table.HotSpot[row, 1] = true;
            row++;
            PeAnnotation.Table.Text[row, 0] = "CV (RMSE)";
            PeAnnotation.Table.Text[row, 1] = CV_RMSE.ToString(CultureInfo.CurrentCulture) + "%";
            PeAnnotation.Table.Color[row, 1] = Color.Black;
            if (MyGraphSet.Frequency == FrequencyType.Hourly || MyGraphSet.Frequency == FrequencyType.Monthly)
            {
                var threshold = MyGraphSet.Frequency == FrequencyType.Hourly
                    ? CalibrationThresholdHourlyCVRMSE
                    : CalibrationThresholdMonthlyCVRMSE;
                PeAnnotation.Table.Color[row, 1] = CV_RMSE > threshold ? Color.OrangeRed : Color.Green;
            }
            row++;
            PeAnnotation.Table.Text[row, 0] = "NMBE";
            PeAnnotation.Table.Text[row, 1] = NMBE.ToString(CultureInfo.CurrentCulture) + "%";
            PeAnnotation.Table.Color[row, 1] = Color.Black;
            if (MyGraphSet.Frequency == FrequencyType.Hourly || MyGraphSet.Frequency == FrequencyType.Monthly)
            {
                var threshold = MyGraphSet.Frequency == FrequencyType.Hourly
                    ? CalibrationThresholdHourlyNMBE
                    : CalibrationThresholdMonthlyNMBE;
                // NMBE is compared by its size, so a large negative bias fails as well.
                PeAnnotation.Table.Color[row, 1] = Math.Abs(NMBE) > threshold ? Color.OrangeRed : Color.Green;
            }
            row++;
            PeAnnotation.Table.Text[row, 0] = "R²";
            PeAnnotation.Table.Text[row, 1] = R2.ToString(CultureInfo.CurrentCulture);
            PeAnnotation.Table.Color[row, 1] = R2 < CalibrationThresholdR2 ? Color.OrangeRed : Color.Green;
            row++;
            PeAnnotation.Table.Text[row, 0] = "GOF";
            PeAnnotation.Table.Text[row, 1] = GOF.ToString(CultureInfo.CurrentCulture);
            PeAnnotation.Table.Color[row, 1] = GOF > CalibrationThresholdGOF ? Color.OrangeRed : Color.Green;
            PeAnnotation.Table.Location = SGraphTALocation.tabGraphArea5;
            PeAnnotation.Table.Moveable = TAMoveable.Region;
            PeAnnotation.Table.ForeColor = Color.Black;
            PeAnnotation.Table.Working = 0;
        }

        /// <summary>
        /// The mean must come first because CV(RMSE) and NMBE divide by it, and GOF last because it
        /// combines those two rounded percentages.
        /// </summary>
        private void CalculateMetrics()
        {
            measuredMean = MeasuredMean();
            CV_RMSE = CalcCV_RMSE();
            NMBE = CalcNMBE();
            R2 = CalcR2();
            GOF = CalcGOF();
            calcsComplete = true;
        }

        /// <summary>
        /// Square root of the summed squared measured − simulated differences over count − 1,
        /// divided by the measured mean, as a percentage to 2 places. Measured 10, 20, 30 against
        /// simulated 12, 18, 30 give differences −2, 2, 0, a sum of squares of 8, √(8 / 2) = 2, and
        /// 2 / 20 × 100 = 10.00.
        /// </summary>
        private double CalcCV_RMSE()
        {
            var count = MyGraphSet.MyGraphs[0].Plots[MeasuredPlotIndex].Results.Count;
            var sum = 0.0;
            for (var i = 0; i < count; i++)
            {
                var a = MyGraphSet.MyGraphs[0].Plots[MeasuredPlotIndex].Results[i] - MyGraphSet.MyGraphs[0].Plots[SimulatedPlotIndex].Results[i];
                sum += a * a;
            }
            return Math.Round(1 / measuredMean * Math.Sqrt(sum / (count - 1)) * 100, 2);
        }

        /// <summary>
        /// Summed differences over count − 1, divided by the measured mean, as a signed percentage.
        /// Measured 10, 20, 30 against simulated 8, 18, 28 give a sum of 6, 6 / 2 = 3, and 3 / 20 ×
        /// 100 = 15.00. A positive value means the simulation lies below the measurement.
        /// </summary>
        private double CalcNMBE()
        {
            var count = MyGraphSet.MyGraphs[0].Plots[MeasuredPlotIndex].Results.Count;
            var sum = 0.0;
            for (var i = 0; i < count; i++)
            {
                var a = MyGraphSet.MyGraphs[0].Plots[MeasuredPlotIndex].Results[i] - MyGraphSet.MyGraphs[0].Plots[SimulatedPlotIndex].Results[i];
                sum += a;
            }
            return Math.Round((1 / measuredMean) * (sum / (count-1))*100, 2);
        }

        /// <summary>
        /// Square of the Pearson correlation of measured against simulated, from running sums,
        /// rounded to 4 places. Identical series give 1. If either series is constant, the
        /// numerator and denominator are both zero and the result is NaN.
        /// </summary>
        private double CalcR2()
        {
            var N = MyGraphSet.MyGraphs[0].Plots[MeasuredPlotIndex].Results.Count;
            var sx = 0.0;
            var sy = 0.0;
            var sxy = 0.0;
            var sxx = 0.0;
            var syy = 0.0;
            for (var i = 0; i < N; i++)
            {
                var x = MyGraphSet.MyGraphs[0].Plots[MeasuredPlotIndex].Results[i];
                var y = MyGraphSet.MyGraphs[0].Plots[SimulatedPlotIndex].Results[i];
                sx += x;
                sy += y;
                sxy += x*y;
                sxx += x*x;
                syy += y*y;
            }
            var a = (N * sxy - sx * sy) / Math.Sqrt((N * sxx - sx * sx) * (N * syy - sy * sy));
            return Math.Round(a*a,4);
        }

        /// <summary>
        /// Combines the rounded CV(RMSE) and NMBE as √2/2 × √(CV² + NMBE²); with 10 and 0 this
        /// gives 7.07.
        /// </summary>
        private double CalcGOF()
        {
            return Math.Round(Math.Sqrt(2)/2*Math.Sqrt(CV_RMSE*CV_RMSE+NMBE*NMBE),2);
       }

        /// <summary>
        /// With no measured results, Sum gives 0 and the count is 0, so the mean is NaN in double
        /// arithmetic and every metric that follows is NaN as well.
        /// </summary>
        private double MeasuredMean()
        {
            return MyGraphSet.MyGraphs[0].Plots[MeasuredPlotIndex].Results.Sum() / MyGraphSet.MyGraphs[0].Plots[MeasuredPlotIndex].Results.Count;
        }

        internal void SetCalibrationsMetricsPosition()
        {
            PeAnnotation.Table.Working = 59;
            if (IsCalibrationHeatMapVisible)
            {
                PeGrid.WorkingAxis = 0;
                var rect = PeFunction.GetRectAxis();
                // With no saved position, the table goes to the top-left corner of axis 0's
                // rectangle; otherwise the saved coordinates are reused.
                if (CalibrationMetricsX == -1 || CalibrationMetricsY == -1)
                {
                    PeAnnotation.Table.X = rect.Left;
                    PeAnnotation.Table.Y = rect.Top;
                }
                else
                {
                    PeAnnotation.Table.X = CalibrationMetricsX;
                    PeAnnotation.Table.Y = CalibrationMetricsY;
                }
                PeAnnotation.Table.Show = true;
                PeAnnotation.Table.Working = 0;
            }
        }
        #endregion
    }
}
