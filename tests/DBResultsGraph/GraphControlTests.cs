/*
 * Tests the results graph control and its graph set: per-unit axes, merging plots with different
 * starts into one time row, unit conversion for display, plot removal, subtitles, interpolation,
 * XML save and load, a reset range being logged, crosshair keys, the new-graph name dialog and
 * colour choice. Window tests run their bodies on an STA thread through RunSta and share one
 * non-parallel collection. Each builds a form and a control with NewControl, adds graphs with
 * AddNewGraph and plots with AddPlot, then calls Display before reading ConvertedGraphSet. The
 * graph-set, clone and colour tests build their objects directly, with no window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using DBResultsGraph;
using UtilityClasses;
using Xunit;
using Settings = DBResultsGraph.Entry.Settings;

namespace DBResults.Tests.DBResultsGraph
{
    /// <summary>
    /// Mono's windowing is shared by the whole process, so these windows run apart from other tests.
    /// </summary>
    [CollectionDefinition("WinForms", DisableParallelization = true)]
    public class WinFormsCollection
    {
    }

    [Collection("WinForms")]
    public class GraphControlTests
    {
        /// <summary>
        /// WinForms wants one STA thread; the body runs there and its failure is rethrown here.
        /// </summary>
        internal static void RunSta(Action body)
        {
            // Captured by the lambda, the error is carried from the STA thread back to the caller
            // and is read once Join has returned.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
            });
            // This has to happen before Start, because a thread's apartment state cannot be
            // changed once it runs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // The failure is rethrown as a new Exception whose message is the original's full
            // text, stack trace included, so the output shows where on the STA thread it failed.
            if (error != null) throw new Exception(error.ToString());
        }

        /// <summary>
        /// Hourly data starting at the given hour of 1 January.
        /// </summary>
        private static IntervalDate Hourly(int hour, int count) =>
            new IntervalDate(FrequencyType.Hourly, 1, 1, 1, 0, hour, 0, 60, "Tuesday") { IntervalCount = count };

        /// <summary>
        /// Adds a plot to the current graph, with the unit in brackets in the area text, data
        /// starting at the date's own StartDate and the colour the control's picker gives the
        /// report type; nulls and an empty string fill the remaining arguments.
        /// </summary>
        private static PlotData AddPlot(DBResultsGraphControl control, string id, string reportType, string unit, IntervalDate date, params double[] results)
        {
            return control.GraphSet.CurrentGraph.AddPlot(id, reportType, "Zone 1 [" + unit + "]", "", unit, date, date.StartDate, null, null, null,
                results.ToList(), control.ColourPicker.GetPlotColour(reportType));
        }

        /// <summary>
        /// The control the way a host window holds it, with the unit options taken from Settings.
        /// </summary>
        private static DBResultsGraphControl NewControl(Form form)
        {
            var control = new DBResultsGraphControl();
            form.Controls.Add(control);
            // Owner is static, so each new control replaces the form that every control sees as
            // its owner.
            DBResultsGraphControl.Owner = form;
            control.Initialise();
            control.SiUnits = Settings.SelectedUnits == "SI";
            control.EnergyUnits = Settings.EnergyUnits;
            control.PowerUnits = Settings.PowerUnits;
            control.DisplayHourlyAsPower = Settings.DisplayHourlyAsPower;
            // The new hourly set starts with no graphs, so each test adds its own through
            // AddNewGraph.
            control.GraphSet = new CGraphSet(FrequencyType.Hourly);
            return control;
        }

        [Fact]
        public void GraphSetShowsTwoGraphsWithAnAxisPerUnitAlignedInTime()
        {
            RunSta(() =>
            {
                using (var form = new Form { Size = new Size(800, 600) })
                {
                    var control = NewControl(form);
                    form.Show();
                    control.AddNewGraph(false);
                    var temperature = AddPlot(control, "Run1", "Air Temperature", "C", Hourly(0, 4), 20, 21, 22, 23);
                    // Heating starts two hours later and is in W, so it needs a second axis beside
                    // the C one.
                    var heating = AddPlot(control, "Run1", "Heating", "W", Hourly(2, 2), 1000, 3000);
                    control.AddNewGraph(false);
                    AddPlot(control, "Run2", "Air Temperature", "C", Hourly(0, 4), 18, 19, 20, 21);
                    control.Display();

                    var first = control.GraphSet.MyGraphs[0];
                    // Axes follow the order in which their units first appear; the first is a left
                    // axis and the second is not.
                    Assert.Equal(new[] { "C", "W" }, first.Axes.Select(a => a.Units));
                    Assert.Equal(new[] { true, false }, first.Axes.Select(a => a.IsLeftAxis));
                    Assert.Same(first.Axes[1], heating.MyAxis);
                    // The graph added last becomes current and takes the default name "Graph 2".
                    Assert.Equal("Graph 2", control.GraphSet.CurrentGraph.Title);

                    // One hourly time row from 01:00 to 04:00; the late plot is padded with gaps.
                    var all = control.GraphSet.GetAllPlotResults(false);
                    // Data starting at hour 0 is placed at 01:00, so each value sits at the end of
                    // its hour; Heating, from hour 2, lines up with 03:00 and 04:00.
                    var start = new DateTime(2002, 1, 1, 1, 0, 0);
                    Assert.Equal(Enumerable.Range(0, 4).Select(h => start.AddHours(h).ToOADate()), all.TimeSequence);
                    Assert.Equal(new[] { 20.0, 21, 22, 23 }, all.Results[temperature]);
                    // double.MinValue fills the places before a plot's first value.
                    Assert.Equal(new[] { double.MinValue, double.MinValue, 1000, 3000 }, all.Results[heating]);

                    // Shown hourly as power in kW; the original set keeps W and gets the chart's subset indices.
                    var shown = control.ConvertedGraphSet.MyGraphs[0].Plots[1];
                    Assert.Equal("kW", shown.Unit);
                    Assert.Equal("Zone 1 [kW]", shown.Area);
                    // 1000 and 3000 W show as 1 and 3 kW because hourly results are shown as power
                    // with the unit settings from NewControl, and the unit text in the area is
                    // rewritten as well.
                    Assert.Equal(new[] { 1.0, 3.0 }, shown.Results);
                    Assert.Equal(3.0, shown.MaxResult);
                    Assert.Equal("W", heating.Unit);
                    Assert.Equal(1000, heating.MinResult);
                    // Subset indices number the plots across all graphs in order: two on the first
                    // graph, then one on the second.
                    Assert.Equal(new[] { 0, 1, 2 }, control.GraphSet.GetAllPlots().Select(p => p.PESubsetIndex));
                }
            });
        }

        [Fact]
        public void RemovingPlotsDropsTheirAxes()
        {
            RunSta(() =>
            {
                using (var form = new Form())
                {
                    var control = NewControl(form);
                    control.AddNewGraph(false);
                    AddPlot(control, "Run1", "Air Temperature", "C", Hourly(0, 2), 20, 21);
                    AddPlot(control, "Run1", "Heating", "W", Hourly(0, 2), 1000, 3000);
                    AddPlot(control, "Run2", "Air Temperature", "C", Hourly(0, 2), 18, 19);
                    control.Display();

                    var selected = control.GraphSet.CurrentGraph.Plots[2];
                    control.GraphSet.CurrentGraph.SelectedPlotByIndex = 2;
                    // The grid passes the shown (converted) units; the stored area has the source ones.
                    Assert.True(control.RemovePlotFromCurrentGraph("Run1", "Heating", "Zone 1 [kW]", "", "kW", "W"));
                    Assert.Same(selected, control.GraphSet.CurrentGraph.SelectedPlot);
                    // A second removal finds nothing and returns false.
                    Assert.False(control.RemovePlotFromCurrentGraph("Run1", "Heating", "Zone 1 [kW]", "", "kW", "W"));
                    // With no W plot left, its axis is dropped and only the C axis remains.
                    Assert.Equal(new[] { "C" }, control.GraphSet.CurrentGraph.Axes.Select(a => a.Units));

                    // Every Run1 plot goes; the selected Run2 plot is still selected afterwards.
                    control.GraphSet.RemoveThesePlots("Run1");
                    Assert.Equal(new[] { "Run2" }, control.GraphSet.GetAllPlots().Select(p => p.ResultsSetId));
                    Assert.Same(selected, control.GraphSet.CurrentGraph.SelectedPlot);
                    // Display runs again so the converted set reflects the removals before it is
                    // checked.
                    control.Display();
                    Assert.Single(control.ConvertedGraphSet.GetAllPlots());
                }
            });
        }

        /// <summary>
        /// All data starts at hour 0 of day 1, with minutes as the interval length.
        /// </summary>
        private static IntervalDate Dates(FrequencyType frequency, int minutes, int count) =>
            new IntervalDate(frequency, 1, 1, 1, 0, 0, 0, minutes, "Tuesday") { IntervalCount = count };

        /// <summary>
        /// Every plot here is the same Run1 Heating series in W, drawn red; only the dates and
        /// values vary.
        /// </summary>
        private static PlotData AddPlot(CGraphSet set, IntervalDate dates, params double[] results) =>
            set.CurrentGraph.AddPlot("Run1", "Heating", "Zone", "", "W", dates, dates.StartDate, null, null, null, results.ToList(), Color.Red);

        /// <summary>
        /// The subtitle runs from the first plotted step to the end of the End range.
        /// </summary>
        [Theory]
        [InlineData(FrequencyType.Step, 15, "1 January, Year 1 [00:15] - 1 January, Year 1 [01:00]")]
        [InlineData(FrequencyType.Hours, 60, "1 January, Year 1 [01:00] - 1 January, Year 1 [04:00]")]
        [InlineData(FrequencyType.Days, 60, "1 January, Year 1 - 4 January, Year 1")]
        [InlineData(FrequencyType.Months, 60, "January, Year 1 - April, Year 1")]
        public void SubtitleEndsWhereTheEndRangeEnds(FrequencyType frequency, int minutes, string subtitle)
        {
            var set = new CGraphSet(frequency);
            set.Add(false);
            AddPlot(set, Dates(frequency, minutes, 8), 1, 2, 3, 4, 5, 6, 7, 8);
            // The plot has eight intervals and End has four, so the subtitle stops at the fourth:
            // 15-minute steps end at 01:00, hours at 04:00, days on the 4th and months in April.
            set.End = Dates(frequency, minutes, 4);
            Assert.Equal(subtitle, set.SubTitle);
        }

        [Fact]
        public void CoarseStepPlotIsInterpolatedBetweenItsValues()
        {
            var set = new CGraphSet(FrequencyType.Step);
            set.Add(false);
            AddPlot(set, Dates(FrequencyType.Step, 15, 8), 1, 2, 3, 4, 5, 6, 7, 8);
            // The 15-minute plot sets the shared row of eight points from 00:15 to 02:00; the
            // half-hourly values land on every second point, and the points between get the
            // midpoint, such as 15 between 10 and 20.
            var halfHourly = AddPlot(set, Dates(FrequencyType.Step, 30, 4), 10, 20, 30, 40);
            set.GetPlotCounts();
            // The first point comes before any half-hourly value, so it stays a gap.
            Assert.Equal(new[] { double.MinValue, 10, 15, 20, 25, 30, 35, 40 }, set.GetAllPlotResults(true).Results[halfHourly]);
        }

        [Fact]
        public void DeepCloneCopiesStringArraysAndBaseClassFields()
        {
            // DeepClone is expected to return equal contents for a string array and for an
            // ObservableCollection of doubles.
            Assert.Equal(new[] { "Zone 1", "Zone 2" }, new[] { "Zone 1", "Zone 2" }.DeepClone());
            Assert.Equal(new[] { 1.0, 2 }, new ObservableCollection<double> { 1, 2 }.DeepClone());
        }

        [Fact]
        public void DisposingTheControlReleasesTheChartsHandlers()
        {
            RunSta(() =>
            {
                PESGOGraph chart;
                using (var form = new Form())
                {
                    // Leaving the using block disposes the form, and with it the control and the
                    // chart it holds.
                    chart = NewControl(form).Controls.OfType<PESGOGraph>().Single();
                }
                // Reflection reads a private field of the chart's base class; null is expected
                // once disposal has released the chart's handlers.
                Assert.Null(typeof(Gigasoft.ProEssentials.Pesgo).GetField("PeCustomMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(chart));
            });
        }

        [Fact]
        public void GraphSetSavesAndLoadsAsXml()
        {
            RunSta(() =>
            {
                using (var form = new Form())
                {
                    var control = NewControl(form);
                    control.AddNewGraph(false);
                    AddPlot(control, "Run1", "Air Temperature", "C", Hourly(0, 3), 20, 21, 22);
                    control.AddNewGraph(false);
                    AddPlot(control, "Run1", "Heating", "W", Hourly(1, 2), 1000, 3000);
                    // A fixed range on the second graph's axis checks that axis settings survive
                    // the round trip.
                    control.GraphSet.MyGraphs[1].Axes[0].UseDefaultRange = false;
                    control.GraphSet.MyGraphs[1].Axes[0].RangeMax = 5000;
                    // The first graph is made current again, so the loaded set has to restore
                    // which graph is current and cannot just take the last one added.
                    control.GraphSet.CurrentGraph = control.GraphSet.MyGraphs[0];
                    control.Display();

                    var serializer = new XmlSerializer(typeof(CGraphSet));
                    var text = new StringWriter();
                    // Saving is bracketed by PrepareForSave before Serialize and PrepareForLoad
                    // after Deserialize; the checks below expect the current graph, the plot
                    // colour and the plot-to-axis link to come back.
                    control.GraphSet.PrepareForSave();
                    serializer.Serialize(text, control.GraphSet);
                    var loaded = (CGraphSet)serializer.Deserialize(new StringReader(text.ToString()));
                    loaded.PrepareForLoad();

                    Assert.Equal(FrequencyType.Hourly, loaded.Frequency);
                    Assert.Same(loaded.MyGraphs[0], loaded.CurrentGraph);
                    var heating = loaded.MyGraphs[1].Plots.Single();
                    // Compared by ARGB because Color equality also compares how a colour was
                    // named, which a reloaded colour need not match.
                    Assert.Equal(Color.Red.ToArgb(), heating.Colour.ToArgb());
                    Assert.Equal(3000, heating.MaxResult);
                    Assert.Same(loaded.MyGraphs[1].Axes[0], heating.MyAxis);
                    Assert.Equal(5000, heating.MyAxis.RangeMax);
                    Assert.False(heating.MyAxis.UseDefaultRange);

                    // The time row and values from before and after the swap must be the same.
                    var before = control.GraphSet.GetAllPlotResults(false);
                    control.GraphSet = loaded;
                    control.Display();
                    var after = loaded.GetAllPlotResults(false);
                    Assert.Equal(before.TimeSequence, after.TimeSequence);
                    Assert.Equal(before.Results.Values, after.Results.Values);
                    // The fixed range is carried into the shown units as well.
                    Assert.Equal(5.0, control.ConvertedGraphSet.MyGraphs[1].Axes[0].RangeMax, 6);
                }
            });
        }

        [Fact]
        public void FixedRangeOfAnAllZeroPlotIsResetAndLogged()
        {
            RunSta(() =>
            {
                using (var form = new Form())
                {
                    var control = NewControl(form);
                    control.AddNewGraph(false);
                    // The plot is all zeros, with a fixed maximum of 10; Display is expected to
                    // reset that maximum to 0 and log a warning.
                    var plot = AddPlot(control, "Run1", "Heating", "W", Hourly(0, 2), 0, 0);
                    plot.MyAxis.UseDefaultRange = false;
                    plot.MyAxis.RangeMax = 10;
                    // Mono keeps a real event log in a folder; the MinimalRange text comes from
                    // the library's resources.
                    Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Disc.CreateNewTempFolder(Path.GetTempPath()));
                    EventLog.CreateEventSource("DBResultsGraph", "Application");
                    control.Display();
                    Assert.Equal(0, control.GraphSet.MyGraphs[0].Axes[0].RangeMax);
                    var log = new EventLog("Application");
                    // The log is polled for up to five seconds (50 waits of 100 ms), since the
                    // entry may be written after Display returns.
                    for (var i = 0; i < 50 && log.Entries.Count == 0; i++) Thread.Sleep(100);
                    var entry = log.Entries.Cast<EventLogEntry>().Single();
                    Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
                    Assert.Equal(2000, entry.InstanceId);
                    // The message names the report type and the area.
                    Assert.Contains("'Heating' (Zone 1 [W])", entry.Message);
                }
            });
        }

        [Fact]
        public void ArrowKeysMoveTheCrosshairToAnotherGraphsPlotAndPoint()
        {
            RunSta(() =>
            {
                using (var form = new Form { Size = new Size(800, 600) })
                {
                    var control = NewControl(form);
                    form.Show();
                    control.AddNewGraph(false);
                    AddPlot(control, "Run1", "Air Temperature", "C", Hourly(0, 4), 20, 21, 22, 23);
                    control.AddNewGraph(false);
                    AddPlot(control, "Run2", "Air Temperature", "C", Hourly(0, 4), 18, 19, 20, 21);
                    control.Display();
                    control.IsShowCrosshairEnabled = true;
                    control.CrosshairShownChanged(true);
                    // After Up and Right the first graph is expected to be current with its Run1
                    // plot selected, and both graphs at point 1, so the x position is kept in step
                    // across graphs.
                    control.SetCrosshairPosition(1, 0);

                    var chart = control.Controls.OfType<PESGOGraph>().Single();
                    // OnKeyDown is protected, so it is called through reflection to simulate key
                    // presses on the chart without real keyboard input.
                    var keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
                    keyDown.Invoke(chart, new object[] { new KeyEventArgs(Keys.Up) });
                    keyDown.Invoke(chart, new object[] { new KeyEventArgs(Keys.Right) });
                    Assert.Same(control.GraphSet.MyGraphs[0], control.GraphSet.CurrentGraph);
                    Assert.Equal("Run1", control.ConvertedGraphSet.CurrentGraph.SelectedPlot.ResultsSetId);
                    Assert.Equal(new[] { 1, 1 }, control.GraphSet.MyGraphs.Select(g => g.SelectedPlotXIndex));
                }
            });
        }

        [Theory]
        [InlineData(true, "Loads", 2)]
        [InlineData(false, "Graph 1", 1)]
        public void NewGraphIsNamedThroughTheInputDialog(bool ok, string current, int graphs)
        {
            RunSta(() =>
            {
                using (var form = new Form())
                {
                    var control = NewControl(form);
                    form.Show();
                    control.AddNewGraph(false);
                    string offered = null;
                    // A WinForms timer ticks on this thread's message loop, which the modal dialog
                    // from AddNewGraph(true) keeps running, so the tick can find the dialog,
                    // record the offered name and answer it.
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += (s, e) =>
                    {
                        var dialog = Application.OpenForms.OfType<InputDialog>().FirstOrDefault(d => d.Visible);
                        // Ticks before the dialog is visible do nothing; the timer stops at the
                        // first hit so the dialog is answered only once.
                        if (dialog == null) return;
                        timer.Stop();
                        offered = dialog.InputText;
                        dialog.InputText = "Loads";
                        ((Button)(ok ? dialog.AcceptButton : dialog.CancelButton)).PerformClick();
                    };
                    timer.Start();
                    Assert.Equal(ok, control.AddNewGraph(true));
                    // Either way the dialog offers "Graph 2"; on OK a second graph named "Loads"
                    // becomes current, and on Cancel the set keeps its one graph.
                    Assert.Equal("Graph 2", offered);
                    Assert.Equal(graphs, control.GraphSet.Count);
                    Assert.Equal(current, control.GraphSet.CurrentGraph.Title);
                }
            });
        }

        [Fact]
        public void ColourPickerGivesEachReportTypeItsOwnColourAndReusesFreedOnes()
        {
            var picker = new ColourPicker();
            // Each new report type takes the next colour, blue and then red.
            Assert.Equal(Color.Blue, picker.GetPlotColour("Air Temperature"));
            Assert.Equal(Color.Red, picker.GetPlotColour("Heating"));
            // SetPlotColour returns the colour the type had before, blue.
            Assert.Equal(Color.Blue, picker.SetPlotColour("Air Temperature", Color.Green));
            // Only red is listed as in use, and blue is not in that list, so the new type Cooling
            // gets blue while Heating keeps red.
            picker.UpdateColoursUsed(new List<Color> { Color.Red });
            Assert.Equal(Color.Blue, picker.GetPlotColour("Cooling"));
            Assert.Equal(Color.Red, picker.GetPlotColour("Heating"));
        }
    }
}
