/*
 * End-to-end tests of DBResultsGraphControl, in a host form and inside MainForm, acting as a user
 * would. WithHost builds a shown form holding the control and one empty graph, and Plot adds
 * results to the current graph. Menu fires the chart's custom-menu handler with an item index,
 * Mouse calls protected mouse handlers at points computed by At, and Table reads cells of the
 * chart's annotation tables. Answer must be called before the action that opens a modal dialog,
 * because that action blocks until the dialog closes and only Answer's timer can close it. The
 * tests cover the data grid and CSV export, graph titles and deletion, unit conversion,
 * calibration metrics and outliers, mouse selection and zoom, daylight-saving lines, and the graph
 * and plot collections.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using DBResultsBinary;
using DBResultsGraph;
using DBResultsGraph.Grid;
using DBUtil;
using Gigasoft.ProEssentials;
using Gigasoft.ProEssentials.EventArg;
using UtilityClasses;
using Xunit;
using Settings = DBResultsGraph.Entry.Settings;

namespace DBResults.Tests.GraphJobs
{
    /// <summary>
    /// The graph control's jobs, driven as a host window and its user drive them. They change the
    /// shared unit settings, so they run with the other windows, apart from the parallel tests.
    /// </summary>
    [Collection("WinForms")]
    public class GraphJobsTests
    {
        /// <summary>
        /// A shown host form holding the control with one empty graph, and the chart inside it.
        /// </summary>
        private static void WithHost(FrequencyType frequency, Action<DBResultsGraphControl, PESGOGraph> body)
        {
            // The control gets its owner and is initialised, then set to SI with the saved energy
            // and power units. It is given a new graph set of the chosen frequency holding one
            // graph before the form is shown. The body receives the single PESGOGraph child.
            DBResultsGraph.GraphControlTests.RunSta(() =>
            {
                using (var form = new Form { Size = new Size(900, 700) })
                {
                    var control = new DBResultsGraphControl();
                    form.Controls.Add(control);
                    DBResultsGraphControl.Owner = form;
                    control.Initialise();
                    control.Locale = 1;
                    control.SiUnits = true;
                    control.EnergyUnits = Settings.EnergyUnits;
                    control.PowerUnits = Settings.PowerUnits;
                    control.GraphSet = new CGraphSet(frequency);
                    control.AddNewGraph(false);
                    form.Show();
                    body(control, control.Controls.OfType<PESGOGraph>().Single());
                }
            });
        }

        /// <summary>
        /// IntervalCount sets the number of points. Non-monthly series start on the date the grid
        /// rows read as "Mar 31", stepping by the given number of minutes. Monthly series start on
        /// the rows' "Jan 01".
        /// </summary>
        private static IntervalDate Dates(FrequencyType frequency, int count, int minutes = 60) =>
            frequency == FrequencyType.Monthly
                ? new IntervalDate(frequency, 31, 1) { IntervalCount = count }
                : new IntervalDate(frequency, 90, 3, 31, 0, 0, 0, minutes, "Sunday") { IntervalCount = count };

        /// <summary>
        /// Adds a blue plot for run "Run1" in area "Zone" to the current graph and returns the
        /// PlotData, which one test later compares by reference.
        /// </summary>
        private static PlotData Plot(DBResultsGraphControl control, string reportType, string unit, IntervalDate dates, params double[] results) =>
            control.GraphSet.CurrentGraph.AddPlot("Run1", reportType, "Zone", "", unit, dates, dates.StartDate, null, null, null,
                results.ToList(), Color.Blue);

        /// <summary>Picks an item of the chart's right-click menu, as its menu item does.</summary>
        private static void Menu(PESGOGraph chart, int item)
        {
            // PeCustomMenu is a non-public field of Pesgo holding the menu delegate. In these
            // tests item 1 shows the data grid, 2 saves a CSV, 3 copies, 4 and 5 set the main
            // title and subtitle, 6 deletes the graph, 7 restores defaults and 8 renames.
            var handler = (EventHandler<CustomMenuEventArgs>)typeof(Pesgo)
                .GetField("PeCustomMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(chart);
            handler(chart, new CustomMenuEventArgs(item));
        }

        /// <summary>Answers the next modal dialogs in turn, from a timer of the dialogs' loop.</summary>
        private static void Answer(params Action<Form>[] answers)
        {
            // The WinForms timer ticks inside the modal dialog's message loop. Each tick answers
            // the first modal form that is not the one just answered, so a dialog that is still
            // closing is not answered twice. Answers are used in order, and the timer is disposed
            // when the queue empties.
            var queue = new Queue<Action<Form>>(answers);
            Form last = null;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f != last);
                if (dialog == null) return;
                last = dialog;
                queue.Dequeue()(dialog);
                if (queue.Count == 0) timer.Dispose();
            };
            timer.Start();
        }

        /// <summary>
        /// Type fills an InputDialog and accepts it. Press only sets DialogResult, which closes a
        /// modal dialog with that result.
        /// </summary>
        private static Action<Form> Type(string text) => f => { ((InputDialog)f).InputText = text; f.DialogResult = DialogResult.OK; };

        private static Action<Form> Press(DialogResult result) => f => f.DialogResult = result;

        /// <summary>
        /// Yields every descendant control, depth first, each control before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>
        /// Calls a protected Control handler such as OnMouseMove by name, with a single left-button
        /// event at the point given.
        /// </summary>
        private static void Mouse(Control chart, string method, Point at) =>
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(chart, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });

        /// <summary>
        /// Where the chart draws a value on an axis: fx runs across the dates, fy over the axis's
        /// values (which the chart pads by a twentieth of their range on each side).
        /// </summary>
        private static Point At(PESGOGraph chart, int axis, double fx, double fy)
        {
            // WorkingAxis selects the axis whose rectangle GetRectAxis returns, and it is reset to
            // 0 afterwards. For example, fy = 0 maps to 0.05/1.1 of the height above the bottom,
            // which is the axis's lowest value, and fy = 1 maps to 1.05/1.1.
            chart.PeGrid.WorkingAxis = axis;
            var r = chart.PeFunction.GetRectAxis();
            chart.PeGrid.WorkingAxis = 0;
            return new Point(r.Left + (int)(fx * r.Width), r.Bottom - (int)((0.05 + fy) / 1.1 * r.Height));
        }

        private static string Table(PESGOGraph chart, int table, int row, int column)
        {
            // Switches to the working table to read one cell, then switches back to table 0.
            chart.PeAnnotation.Table.Working = table;
            var text = chart.PeAnnotation.Table.Text[row, column];
            chart.PeAnnotation.Table.Working = 0;
            return text;
        }

        /// <summary>
        /// The program's start: an ESO opened in the main window, its variables plotted from the
        /// grid's menu and the graphs handled from the Graph menu.
        /// </summary>
        [Fact]
        public void ProgramOpensAnEsoAndPlotsFromTheGrid()
        {
            // Writes the shared test ESO into a new temp folder so that MainForm opens a real
            // file.
            var eso = Path.Combine(Disc.CreateNewTempFolder(Path.GetTempPath()), "run.eso");
            File.WriteAllText(eso, BinaryResults.DBResultsFileTests.Eso);
            DBResultsGraph.GraphControlTests.RunSta(() =>
            {
                using (var form = new MainForm(null))
                {
                    form.Show();
                    form.OpenFile(eso);
                    var frequencies = All(form).OfType<ComboBox>().Single();
                    var grid = All(form).OfType<VariableGrid>().Single();
                    var control = All(form).OfType<DBResultsGraphControl>().Single();
                    var chart = control.Controls.OfType<PESGOGraph>().Single();
                    var graphMenu = (ToolStripMenuItem)form.MainMenuStrip.Items[1];
                    ToolStripMenuItem Item(string text) => graphMenu.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
                    void Add(int row)
                    {
                        grid.CurrentCell = grid.Rows[row].Cells[1];
                        grid.ContextMenuStrip.Items[0].PerformClick();
                    }
                    // Opening the ESO lists run.drb and offers two frequencies. The grid rows pair
                    // each variable name with its area.
                    Assert.Equal(new[] { "run.drb" }, All(form).OfType<ListBox>().Single().Items.Cast<string>());
                    Assert.Equal(new[] { "Hourly", "Daily" }, frequencies.Items.Cast<object>().Select(frequencies.GetItemText));
                    Assert.Equal(new[] { "Site Outdoor Air Drybulb Temperature|Environment", "Zone Mean Air Temperature|ZONE ONE" },
                        grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value.ToString().Trim() + "|" + r.Cells[2].Value));

                    // Add selects a row and clicks the first item of the grid's context menu,
                    // which plots that row on the current graph and ticks it.
                    Add(0);
                    Assert.Equal("Environment", control.GraphSet.CurrentGraph.Plots.Single().Area);
                    Assert.Equal(new[] { true, false }, new[] { grid.RowIsTicked(0), grid.RowIsTicked(1) });

                    // Toggle reference is offered only while the calibration is shown.
                    graphMenu.ShowDropDown();
                    // The item is disabled but is still clicked. A second plot is then added and
                    // calibration turned on, after which the item is enabled.
                    Assert.False(Item("&Toggle reference").Enabled);
                    Item("&Toggle reference").PerformClick();
                    Add(1);
                    Item("C&alibration").PerformClick();
                    graphMenu.ShowDropDown();
                    Assert.True(Item("&Toggle reference").Enabled);

                    // Another frequency starts its set with the calibration off.
                    frequencies.SelectedIndex = 1;
                    Assert.False(Item("C&alibration").Checked);
                    Assert.Equal("Graph 1", control.GraphSet.MyGraphs.Single().Title);

                    // With the only graph deleted, the plot goes on a new graph.
                    Answer(Press(DialogResult.Yes));
                    Menu(chart, 6);
                    Add(0);
                    Assert.Single(control.GraphSet.CurrentGraph.Plots);
                    Assert.True(grid.RowIsTicked(0));

                    // The new graph is current and empty, so no row stays ticked.
                    Answer(Type("Loads"));
                    Item("&New graph").PerformClick();
                    Assert.False(grid.RowIsTicked(0));

                    // Asking the clipboard's formats hands the picture over, as a paste does.
                    Menu(chart, 3);
                    Assert.True(Clipboard.ContainsImage());
                }
            });
        }

        // Each row: date | one value for each plot, "" for none.
        public static IEnumerable<object[]> GridCases()
        {
            // In each row the second value is the Air Temperature and the third is the Heating
            // plot. Hourly W values 1000, 2000 and 3000 show as 1, 2 and 3 kW. Monthly 1000 W
            // gives 1000 × 744 h = 744 kWh for January. In the TimeStep case the 30-minute plot
            // fills every second quarter-hour row.
            yield return new object[] { FrequencyType.Hourly, new[] { "Year 1 Mar 31 01:00|20|1", "Year 1 Mar 31 02:00|21.5|2", "Year 1 Mar 31 03:00|22|3" } };
            // 1000 W for a month as kWh: 31, 28 and 31 days of 24 kWh.
            yield return new object[] { FrequencyType.Monthly, new[] { "Year 1 Jan 01|5|744", "Year 1 Feb 01|6|672", "Year 1 Mar 01|7|744" } };
            // A 15-minute and a 30-minute plot on one row of quarter hours.
            yield return new object[] { FrequencyType.TimeStep, new[] { "Year 1 Mar 31 00:15|1|", "Year 1 Mar 31 00:30|2|10", "Year 1 Mar 31 00:45|3|",
                "Year 1 Mar 31 01:00|4|20", "Year 1 Mar 31 01:15|5|", "Year 1 Mar 31 01:30|6|30", "Year 1 Mar 31 01:45|7|", "Year 1 Mar 31 02:00|8|40" } };
        }

        [Theory]
        [MemberData(nameof(GridCases))]
        public void GridAndCsvHoldEveryPlottedResultByDate(FrequencyType frequency, string[] rows)
        {
            WithHost(frequency, (control, chart) =>
            {
                // TimeStep plots 8 quarter-hour and 4 half-hour points on one graph. The other
                // cases take their temperatures from the expected rows themselves.
                if (frequency == FrequencyType.TimeStep)
                {
                    Plot(control, "Air Temperature", "C", Dates(frequency, 8, 15), 1, 2, 3, 4, 5, 6, 7, 8);
                    Plot(control, "Air Temperature", "C", Dates(frequency, 4, 30), 10, 20, 30, 40);
                }
                else
                {
                    var dates = Dates(frequency, 3);
                    Plot(control, "Air Temperature", "C", dates, rows.Select(r => double.Parse(r.Split('|')[1])).ToArray());
                    Plot(control, "Heating", "W", dates, 1000, frequency == FrequencyType.Hourly ? 2000 : 1000, frequency == FrequencyType.Hourly ? 3000 : 1000);
                }
                control.Display();

                // Item 1 swaps the chart for a DataGridView. Its row headers hold the dates,
                // doubles are rounded to six places, and cells without a double compare as "".
                Menu(chart, 1);
                var grid = control.Controls.OfType<DataGridView>().Single();
                Assert.True(grid.Visible);
                Assert.False(chart.Visible);
                Assert.Equal(rows, grid.Rows.Cast<DataGridViewRow>().Select(r =>
                    r.HeaderCell.Value + "|" + string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value is double d ? Math.Round(d, 6).ToString() : ""))));

                // The save dialog is answered by typing the CSV path into the combo box whose text
                // is "Project" and pressing Save.
                control.ProjectPath = Path.Combine(Path.GetTempPath(), "Project.drb");
                var csv = Path.Combine(Disc.CreateNewTempFolder(Path.GetTempPath()), "grid.csv");
                Answer(f =>
                {
                    All(f).OfType<ComboBox>().Single(c => c.Text == "Project").Text = csv;
                    All(f).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                });
                Menu(chart, 2);
                var unit = frequency == FrequencyType.TimeStep ? "Air Temperature (C)" : "Heating (kWh)";
                // Expected CSV: a run line, a blank line, a "[1] name (unit)" header for each
                // plot, an area row, then the grid's rows, all quoted. Decimals in the file are
                // rounded by the regex before comparing.
                Assert.Equal(new[] { "1,\"Run1\"", "", "\"Date/Time\",\"[1] Air Temperature (C)\",\"[1] " + unit + "\"" }
                    .Concat(new[] { ",\"Zone\",\"Zone\"" }).Concat(rows.Select(r => "\"" + r.Replace("|", "\",\"") + "\"")),
                    File.ReadAllLines(csv).Select(l => Regex.Replace(l, @"\d+\.\d+", m => Math.Round(double.Parse(m.Value), 6).ToString())));

                // The host's way back from the grid.
                control.GraphMode = true;
                control.Display();
                Assert.True(chart.Visible);
                Assert.False(grid.Visible);
            });
        }

        [Fact]
        public void MenuTitlesRenameDeleteAndCopyGraphs()
        {
            WithHost(FrequencyType.Hourly, (control, chart) =>
            {
                // AddNewGraph(true) asks for a name, answered "Loads", and returns true, so
                // "Loads" becomes the current graph.
                Plot(control, "Air Temperature", "C", Dates(FrequencyType.Hourly, 2), 20, 21);
                Answer(Type("Loads"));
                Assert.True(control.AddNewGraph(true));
                Assert.Equal("Loads", control.GraphSet.CurrentGraph.Title);
                Plot(control, "Heating", "W", Dates(FrequencyType.Hourly, 2), 1000, 2000);
                control.Display();

                // Items 4 and 5 each open a text dialog, and the typed text becomes the chart's
                // main title and subtitle.
                Answer(Type("Main"));
                Menu(chart, 4);
                Answer(Type("Sub"));
                Menu(chart, 5);
                Assert.Equal(new[] { "Main", "Sub" }, new[] { chart.PeString.MainTitle, chart.PeString.SubTitle });

                // A name in use is refused with a message, then asked for again.
                Answer(Type("Graph 1"), Press(DialogResult.OK), Type("Heat"));
                Menu(chart, 8);
                Assert.Equal(new[] { "Graph 1", "Heat" }, control.GraphSet.MyGraphs.Select(g => g.Title));
                Assert.Equal("Heat", Table(chart, 4, 0, 0));

                var copies = 0;
                control.CopyGraphsRequested += (s, e) => copies++;
                Menu(chart, 3);
                Assert.Equal(1, copies);

                // No keeps both graphs. Yes deletes the current one, "Heat", from both the graph
                // set and the converted set, and the main title is kept.
                Answer(Press(DialogResult.No));
                Menu(chart, 6);
                Assert.Equal(2, control.GraphSet.Count);
                Answer(Press(DialogResult.Yes));
                Menu(chart, 6);
                Assert.Equal("Graph 1", control.GraphSet.MyGraphs.Single().Title);
                Assert.Single(control.ConvertedGraphSet.MyGraphs);
                Assert.Equal("Main", chart.PeString.MainTitle);

                // Item 7 raises DisplayRestoredToDefault once. After Display, the main title is
                // the localised frequency name and the subtitle no longer holds "Sub".
                var restored = 0;
                control.DisplayRestoredToDefault += (s, e) => restored++;
                Menu(chart, 7);
                control.Display();
                Assert.Equal(1, restored);
                Assert.Equal(Utils.FrequencyTypeAsLocalisedString(FrequencyType.Hourly), chart.PeString.MainTitle);
                Assert.DoesNotContain("Sub", chart.PeString.SubTitle);
            });
        }

        [Fact]
        public void IpUnitsConvertTemperatureEnergyAndPowerPerFrequency()
        {
            WithHost(FrequencyType.Hourly, (control, chart) =>
            {
                var hourly = Dates(FrequencyType.Hourly, 2);
                Plot(control, "Air Temperature", "C", hourly, 20, 100);
                Plot(control, "Heating", "W", hourly, 1000, 2000);
                Plot(control, "Gas", "J", hourly, 3.6e6, 7.2e6);
                // The unit settings are static and shared with other tests, so they are restored
                // in finally.
                var energyUnits = Settings.EnergyUnits;
                var powerUnits = Settings.PowerUnits;
                try
                {
                    // As a host switches to IP units.
                    Settings.EnergyUnits = "kBtu";
                    Settings.PowerUnits = "kBtu/h";
                    control.SiUnits = false;
                    control.EnergyUnits = Settings.EnergyUnits;
                    control.PowerUnits = Settings.PowerUnits;
                    // Both display modes are checked. 20 and 100 C become 68 and 212 F. 1000 W is
                    // 3.4121 kBtu/h, and 3.6e6 J (1 kWh) is 3.4121 kBtu, so the W and J plots
                    // share values and both take the unit chosen by DisplayHourlyAsPower.
                    foreach (var asPower in new[] { false, true })
                    {
                        control.DisplayHourlyAsPower = asPower;
                        control.Display();
                        var shown = control.ConvertedGraphSet.GetAllPlots();
                        Assert.Equal(new[] { "F", asPower ? "kBtu/h" : "kBtu", asPower ? "kBtu/h" : "kBtu" }, shown.Select(p => p.Unit));
                        Assert.Equal(new[] { 68.0, 212 }, shown[0].Results.Select(r => Math.Round(r, 6)));
                        // 1 kW for an hour: 3.412 kBtu/h of power or 3.412 kBtu of energy.
                        Assert.Equal(new[] { 3.4121, 6.8243 }, shown[1].Results.Select(r => Math.Round(r, 4)));
                        Assert.Equal(new[] { 3.4121, 6.8243 }, shown[2].Results.Select(r => Math.Round(r, 4)));
                    }

                    // A monthly set with 1000 W: 744 h gives 744 kWh × 3.41214 = 2538.63 kBtu, and
                    // 672 h gives 2292.96 kBtu.
                    control.GraphSet = new CGraphSet(FrequencyType.Monthly);
                    control.AddNewGraph(false);
                    Plot(control, "Heating", "W", Dates(FrequencyType.Monthly, 2), 1000, 1000);
                    control.DisplayMonthlyAsPower = false;
                    control.Display();
                    // 1 kW for 31 and 28 days, in kBtu.
                    Assert.Equal(new[] { 2538.63, 2292.96 }, control.ConvertedGraphSet.GetAllPlots()[0].Results.Select(r => Math.Round(r, 2)));
                }
                finally
                {
                    Settings.EnergyUnits = energyUnits;
                    Settings.PowerUnits = powerUnits;
                }
                // Back in SI, the same monthly plot shows 744 and 672 kWh.
                control.SiUnits = true;
                control.EnergyUnits = Settings.EnergyUnits;
                control.PowerUnits = Settings.PowerUnits;
                control.Display();
                Assert.Equal(new[] { 744.0, 672 }, control.ConvertedGraphSet.GetAllPlots()[0].Results.Select(r => Math.Round(r, 6)));
                Assert.Equal("kWh", control.ConvertedGraphSet.GetAllPlots()[0].Unit);

                // A first month of 10 days is partial in its own year only.
                control.GraphSet = new CGraphSet(FrequencyType.Monthly);
                control.AddNewGraph(false);
                Plot(control, "Heating", "W", new IntervalDate(FrequencyType.Monthly, 10, 1) { IntervalCount = 13 }, Enumerable.Repeat(1000.0, 13).ToArray());
                control.Display();
                Assert.Equal(new[] { 240.0, 744 }, new[] { 0, 12 }.Select(i => Math.Round(control.ConvertedGraphSet.GetAllPlots()[0].Results[i], 6)));
            });
        }

        // measured, simulated, then the metrics table's value and pass (true) for CV(RMSE), NMBE, R² and GOF.
        [Theory]
        [InlineData(new[] { 10.0, 12, 8, 10 }, new[] { 9.0, 13, 6, 10 }, "14.14%|6.67%|0.98|11.06", true, true, true, true)]
        [InlineData(new[] { 10.0, 12, 8, 10 }, new[] { 12.0, 14, 10, 12 }, "23.09%|-26.67%|1|24.94", true, false, true, false)]
        [InlineData(new[] { 10.0, 11, 9, 10, 11, 9, 20 }, new[] { 9.0, 10, 10, 10, 10, 10, 10 }, "36.6%|16.04%|0.0265|28.26", false, false, false, false)]
        public void CalibrationMetricsPassOrFailAgainstTheThresholds(double[] measured, double[] simulated, string values, bool cv, bool nmbe, bool r2, bool gof)
        {
            // Worked from the first case: errors 1, -1, 2, 0 with a measured mean of 10. CV(RMSE)
            // is sqrt(6 / 3) / 10 = 14.14% and NMBE is 2 / (3 × 10) = 6.67%, both dividing by n -
            // 1. In the second case every error is -2, giving sqrt(16 / 3) / 10 = 23.09% and -8 /
            // 30 = -26.67%, with R² of 1. Thresholds come from the user settings, and a pass
            // colours the cell green.
            WithHost(FrequencyType.Hourly, (control, chart) =>
            {
                Plot(control, "Measured", "C", Dates(FrequencyType.Hourly, measured.Length), measured);
                Plot(control, "Simulated", "C", Dates(FrequencyType.Hourly, measured.Length), simulated);
                // As the program sets them from the user's settings.
                control.CalibrationThresholdHourlyCVRMSE = Settings.CalibrationThresholdHourlyCVRMSE;
                control.CalibrationThresholdHourlyNMBE = Settings.CalibrationThresholdHourlyNMBE;
                control.CalibrationThresholdR2 = Settings.CalibrationThresholdR2;
                control.CalibrationThresholdGOF = Settings.CalibrationThresholdGOF;
                control.SetCalibration(true);

                // Rows 2 to 5 of table 59, column 1, hold CV(RMSE), NMBE, R² and GOF in that
                // order.
                Assert.Equal(values, string.Join("|", Enumerable.Range(2, 4).Select(row => Table(chart, 59, row, 1))));
                chart.PeAnnotation.Table.Working = 59;
                Assert.Equal(new[] { cv, nmbe, r2, gof }, Enumerable.Range(2, 4).Select(row => chart.PeAnnotation.Table.Color[row, 1] == Color.Green));
                chart.PeAnnotation.Table.Working = 0;
            });
        }

        [Fact]
        public void CalibrationOnOffOutliersAndReference()
        {
            WithHost(FrequencyType.Hourly, (control, chart) =>
            {
                var measured = Plot(control, "Measured", "C", Dates(FrequencyType.Hourly, 7), 10, 11, 9, 10, 11, 9, 20);
                Plot(control, "Simulated", "C", Dates(FrequencyType.Hourly, 7), 9, 10, 10, 10, 10, 10, 10);
                // Turning calibration on limits the set to one graph and adds a second graph whose
                // single plot is measured minus simulated (1, 1, -1, 0, 1, -1, 10). Sorted, that
                // is -1, -1, 0, 1, 1, 1, 10: median 1, Q1 -1, Q3 1, IQR 2, and fences at -1 - 1.5
                // × 2 = -4 and 1 + 3 = 4. The minimum -1 is reported at index 5, the later of its
                // two positions.
                control.SetCalibration(true);
                Assert.Equal(1, control.MaxNumberOfGraphs);
                var heatmap = control.GraphSet.MyGraphs[1].Plots.Single();
                Assert.Equal(new[] { 1.0, 1, -1, 0, 1, -1, 10 }, heatmap.Results);
                var stats = heatmap.Statistics;
                Assert.Equal(new[] { 1.0, -1, 1, 2, -4, 4 }, new[] { stats.Median, stats.Q1, stats.Q3, stats.InterQuartileRange, stats.LowFence, stats.HighFence });
                Assert.Equal(new[] { 10.0, -1 }, new[] { stats.MaxValue, stats.MinValue });
                Assert.Equal(new[] { 6, 5 }, new[] { stats.MaxValueIndex, stats.MinValueIndex });
                Assert.Equal(11 / 7.0, stats.Mean, 6);

                // Only the value outside the fences turns khaki.
                control.ShowOutliers();
                Assert.Equal(new[] { 6 }, Enumerable.Range(0, 7).Where(i => chart.PeColor.PointColors[2, i] == Color.Khaki));
                control.HideOutliers();
                Assert.DoesNotContain(Enumerable.Range(0, 7), i => chart.PeColor.PointColors[2, i] == Color.Khaki);

                // The simulated plot becomes the reference.
                control.ToggleCalibrationReference();
                Assert.Equal(new[] { -1.0, -1, 1, 0, -1, 1, -10 }, control.GraphSet.MyGraphs[1].Plots.Single().Results);
                Assert.Equal("-18.6%", Table(chart, 59, 3, 1));

                // Turning calibration off leaves one graph, with the original measured PlotData
                // first, and MaxNumberOfGraphs back at 6.
                control.SetCalibration(false);
                Assert.Same(measured, control.GraphSet.GetAllPlots().First());
                Assert.Single(control.GraphSet.MyGraphs);
                Assert.Equal(6, control.MaxNumberOfGraphs);
            });
        }

        [Fact]
        public void OnePointCalibrationIsItsOwnMedianAndQuartiles()
        {
            WithHost(FrequencyType.Hourly, (control, chart) =>
            {
                // A single difference of 1 is its own median, Q1 and Q3.
                Plot(control, "Measured", "C", Dates(FrequencyType.Hourly, 1), 10);
                Plot(control, "Simulated", "C", Dates(FrequencyType.Hourly, 1), 9);
                control.SetCalibration(true);
                var stats = control.GraphSet.MyGraphs[1].Plots.Single().Statistics;
                Assert.Equal(new[] { 1.0, 1, 1 }, new[] { stats.Median, stats.Q1, stats.Q3 });
            });
        }

        [Fact]
        public void MouseSelectsShowsFollowsAndZooms()
        {
            WithHost(FrequencyType.Hourly, (control, chart) =>
            {
                // An empty graph first, as "new graph" leaves it, then two graphs of one plot.
                control.AddNewGraph(false);
                Plot(control, "A", "C", Dates(FrequencyType.Hourly, 3), 10, 20, 30);
                control.AddNewGraph(false);
                Plot(control, "B", "C", Dates(FrequencyType.Hourly, 3), 1, 2, 3);
                control.Display();

                // Making the middle graph current recolours its title, legend and readout tables.
                control.GraphSet.CurrentGraph = control.GraphSet.MyGraphs[1];
                control.ConvertedGraphSet.CurrentGraph = control.ConvertedGraphSet.MyGraphs[1];
                control.UpdateDstAnnotations();
                // Of the listed annotation tables, only 4, 5 and 7 get a back colour once graph 1
                // is current in both sets.
                Assert.Equal(new[] { 4, 5, 7 }, new[] { 0, 1, 3, 4, 5, 7, 8, 9, 11 }.Where(t =>
                {
                    chart.PeAnnotation.Table.Working = t;
                    return !chart.PeAnnotation.Table.BackColor.IsEmpty;
                }));
                chart.PeAnnotation.Table.Working = 0;

                DataPointClickedEventArgs clicked = null;
                control.DataPointClicked += (s, e) => clicked = (DataPointClickedEventArgs)e;
                // The middle of axis 1 is A's second point, 20, so the tooltip ends "20 C".
                // Clicking there raises DataPointClicked with index 1 and makes A's graph and plot
                // current.
                Mouse(chart, "OnMouseMove", At(chart, 1, 0.5, 0.5));
                var tooltip = control.Controls.OfType<TextBox>().Single();
                Assert.True(tooltip.Visible);
                Assert.EndsWith("20 C", tooltip.Text);
                Mouse(chart, "OnMouseClick", At(chart, 1, 0.5, 0.5));
                Assert.Equal(new object[] { "A", 1 }, new object[] { clicked.Plot.ReportType, clicked.Index });
                Assert.Same(control.GraphSet.MyGraphs[1], control.GraphSet.CurrentGraph);
                Assert.Equal("A", control.GraphSet.CurrentGraph.SelectedPlot.ReportType);

                // With the crosshair on, each graph's readout table shows the clicked date's values.
                control.IsShowCrosshairEnabled = true;
                control.CrosshairShownChanged(true);
                // fx 0.995 picks the last date, so the readouts in tables 7 and 11 show 30.00 and
                // 3.00. fx 0.005 on axis 2 picks the first date and plot B.
                Mouse(chart, "OnMouseClick", At(chart, 1, 0.995, 1));
                Assert.Equal(new[] { "30.00 C", "3.00 C" }, new[] { Table(chart, 7, 0, 0), Table(chart, 11, 0, 0) });
                Mouse(chart, "OnMouseClick", At(chart, 2, 0.005, 0));
                Assert.Equal(new[] { "10.00 C", "1.00 C" }, new[] { Table(chart, 7, 0, 0), Table(chart, 11, 0, 0) });
                Assert.Equal("B", clicked.Plot.ReportType);
                control.IsShowCrosshairEnabled = false;
                // Turning the crosshair off empties both readout tables.
                control.CrosshairShownChanged(false);
                Assert.Equal(new[] { "", "" }, new[] { Table(chart, 7, 0, 0), Table(chart, 11, 0, 0) });

                // A drag zooms to the dates it spans, and the grid follows the zoom.
                var zooms = 0;
                control.ZoomChanged += (s, e) => zooms++;
                // The three points sit at fx 0, 0.5 and 1, so a drag from 0 to 0.6 keeps two
                // dates. ZoomChanged fires once, and the grid shows 2 rows until UndoZoom brings
                // back 3.
                Mouse(chart, "OnMouseDown", At(chart, 1, 0, 0.5));
                Mouse(chart, "OnMouseMove", At(chart, 1, 0.6, 0.5));
                Mouse(chart, "OnMouseUp", At(chart, 1, 0.6, 0.5));
                Assert.Equal(1, zooms);
                Assert.True(control.IsZoomed());
                control.GraphMode = false;
                control.Display();
                var grid = control.Controls.OfType<DataGridView>().Single();
                Assert.Equal(2, grid.RowCount);
                control.UndoZoom();
                control.Display();
                Assert.False(control.IsZoomed());
                Assert.Equal(3, grid.RowCount);

                // A zoom up to the last date shows more points than the markers' threshold (0), so they go.
                control.MarkDataPoints = control.MarkDataPointsUseThreshold = true;
                Mouse(chart, "OnMouseDown", At(chart, 1, 0.4, 0.5));
                Mouse(chart, "OnMouseMove", At(chart, 1, 1.2, 0.5));
                Mouse(chart, "OnMouseUp", At(chart, 1, 1.2, 0.5));
                Assert.False(chart.PePlot.MarkDataPoints);
            });
        }

        /// <summary>
        /// One hourly variable, numbered 7, with four records on two days of the year. The test
        /// below checks that the DST dates read from the converted file fall on those days.
        /// </summary>
        private const string Eso = BinaryResults.DBResultsFileTests.EsoHeader +
            "7,1,Environment,Site Outdoor Air Drybulb Temperature [C] !Hourly\n" +
            "End of Data Dictionary\n" +
            "1,RUN PERIOD 1,  51.15,  -0.18,   0.00,  62.00\n" +
            "2,1, 3,31, 0, 1, 0.00,60.00,Sunday\n7,1.5\n" +
            "2,1, 3,31, 1, 2, 0.00,60.00,Sunday\n7,2.5\n" +
            "2,2,10,27, 1, 1, 0.00,60.00,Sunday\n7,3.5\n" +
            "2,2,10,27, 0, 2, 0.00,60.00,Sunday\n7,4.5\n" +
            "End of Data\n";

        [Fact]
        public void DaylightSavingLinesOfAFileFallOnItsChangeDays()
        {
            var folder = Disc.CreateNewTempFolder(Path.GetTempPath());
            File.WriteAllText(Path.Combine(folder, "run.eso"), Eso);
            // The ESO is imported to a DRB and closed, then reopened to read its DST start and
            // end. The file is closed before the host runs.
            IDBResultsFile writer = new DBResultsFile();
            writer.ImportESOResults(Path.Combine(folder, "run.eso"), Path.Combine(folder, "run.drb"));
            writer.Close();
            var file = new DBResultsFile();
            file.InitialiseDRB(Path.Combine(folder, "run.drb"));
            var dstStart = file.DstStartDate;
            var dstEnd = file.DstEndDate;
            file.Close();

            WithHost(FrequencyType.Hourly, (control, chart) =>
            {
                var dates = Dates(FrequencyType.Hourly, 4);
                Plot(control, "Air Temperature", "C", dates, 1.5, 2.5, 3.5, 4.5);
                control.GraphSet.DstStart = dstStart;
                control.GraphSet.DstEnd = dstEnd;
                control.Display();

                // The annotation lines' XAxis values are OLE Automation dates, converted with
                // DateTime.FromOADate. The lines fall at 01:00 on each change day, with Start and
                // End texts.
                Assert.True(chart.PeAnnotation.Show);
                var line = chart.PeAnnotation.Line;
                Assert.Equal(new[] { new DateTime(2002, 3, 31, 1, 0, 0), new DateTime(2002, 10, 27, 1, 0, 0) },
                    new[] { line.XAxis[0], line.XAxis[1] }.Select(DateTime.FromOADate));
                Assert.Equal(new[] { "|HDST Start", "|HDST End" }, new[] { line.XAxisText[0], line.XAxisText[1] });
            });
        }

        [Fact]
        public void ComCollectionsAddRemoveAndCount()
        {
            // Uses CGraphs on its own without the control. Graph A gets two plots of the same
            // three values, then B is added and becomes current. The max and min results of A's
            // first plot are 5 and 1.
            var graphs = new CGraphs("Main", "", new DateTime(2002, 1, 1));
            graphs.Add("A");
            var values = new[] { 1f, 5f, 3f };
            graphs.CurrentGraph.Plots.Add("Run1", "Heating", "Zone", "W", ref values);
            graphs.CurrentGraph.Plots.Add("Run2", "Heating", "Zone", "W", ref values);
            graphs.Add("B");
            Assert.Equal("B", graphs.CurrentGraph.Title);
            Assert.Equal(new[] { 2, 3, 2, 3 }, new[] { graphs.Count, graphs.PointCount, graphs.GetPlotCount(false), graphs.GetPlotCount(true) });
            var plots = graphs.Item(0).Plots;
            Assert.Equal(new[] { 5f, 1f }, new[] { plots.Item(0).MaxResult, plots.Item(0).MinResult });
            Assert.Equal(1, graphs.Item(0).AxisCount);

            // A key removes only once. RemoveByIndex(1) fails with one plot left, and Item(1)
            // throws.
            Assert.True(plots.Remove("Run1", "Heating", "Zone"));
            Assert.False(plots.Remove("Run1", "Heating", "Zone"));
            Assert.False(plots.RemoveByIndex(1));
            Assert.Equal("Run2", plots.Cast<CPlot>().Single().ResultsSetId);
            Assert.Throws<Exception>(() => plots.Item(1));

            // Removing current B makes A current. Removing the already-gone B returns false. With
            // A removed, there is no current graph and PointCount is 0.
            Assert.True(graphs.RemoveCurrent());
            Assert.Equal("A", graphs.CurrentGraph.Title);
            Assert.False(graphs.Remove("B"));
            Assert.True(graphs.Remove("A"));
            Assert.Null(graphs.CurrentGraph);
            Assert.Equal(0, graphs.PointCount);
        }
    }
}
