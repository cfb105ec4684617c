/*
 * The main window. Opened files are kept in _datasets and named in _datasetList in the same order,
 * so the list's selected index picks the dataset. Picking a dataset fills the frequency list, and
 * picking a frequency fills the variable grid and starts a fresh graph set. Grid actions add or
 * remove plots on the current graph, after which the rows whose variables are plotted are ticked
 * again. The unit choices are written to Settings and copied to the graph, and closing the form
 * closes every dataset and saves Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DBResultsBinary;
using DBResultsGraph;
using DBResultsGraph.Entry;
using DBResultsGraph.Grid;
using RVFileHandling;
using UtilityClasses;

namespace DBResults
{
    /// <summary>
    /// The main window: a File menu to open results files, the open datasets with their reporting
    /// frequencies, and the parts that show them.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// When this is set, it is opened in OnShown.
        /// </summary>
        private readonly string _startFile;
        /// <summary>
        /// OpenDrb appends to this list and to _datasetList.Items together, and only after a
        /// successful load, so the two stay index for index.
        /// </summary>
        private readonly List<DBResultsFile> _datasets = new List<DBResultsFile>();
        private readonly ListBox _datasetList = new ListBox { Dock = DockStyle.Top, Height = 90 };
        private readonly ComboBox _frequencyList = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };
        private readonly VariableGrid _grid = new VariableGrid { Dock = DockStyle.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, ReadOnly = true };
        private readonly DBResultsGraphControl _graph = new DBResultsGraphControl();
        /// <summary>
        /// Drawn once in the constructor and shared by every ticked grid row.
        /// </summary>
        private readonly Bitmap _tick = new Bitmap(12, 12);
        /// <summary>
        /// Kept as a field so ShowFrequency can clear its tick when calibration is switched off for
        /// a new graph set.
        /// </summary>
        private readonly ToolStripMenuItem _calibration;

        public MainForm(string startFile)
        {
            _startFile = startFile;
            Text = "DBResults";
            Width = 1100;
            Height = 700;
            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Open...", null, (s, e) => OpenFromDialog());
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            menu.Items.Add(file);
            var graph = new ToolStripMenuItem("&Graph");
            graph.DropDownItems.Add("&New graph", null, (s, e) =>
            {
                // A graph is added only when a graph set exists, and the graph is redrawn only if
                // the add succeeded.
                Redisplay(_graph.GraphSet != null && AddGraph(true));
                MarkPlottedVariables();
            });
            graph.DropDownItems.Add("&Graph mode", null, (s, e) =>
            {
                _graph.GraphMode = true;
                _graph.Display();
            });
            graph.DropDownItems.Add(new ToolStripMenuItem("&Crosshair", null, (s, e) =>
            {
                var item = (ToolStripMenuItem)s;
                item.Checked = !item.Checked;
                _graph.IsShowCrosshairEnabled = item.Checked;
                _graph.CrosshairShownChanged(item.Checked);
            }));
            // After undoing a zoom, the graph is redrawn only when graph mode is off.
            graph.DropDownItems.Add("&Undo zoom", null, (s, e) => { _graph.UndoZoom(); Redisplay(!_graph.GraphMode); });
            // The SI pair matches the defaults in Settings.
            graph.DropDownItems.Add("&SI units", null, (s, e) => SetUnits("SI", "kWh", "kW"));
            graph.DropDownItems.Add("&IP units", null, (s, e) => SetUnits("IP", "kBtu", "kBtu/h"));
            _calibration = new ToolStripMenuItem("C&alibration", null, (s, e) =>
            {
                var item = (ToolStripMenuItem)s;
                item.Checked = !item.Checked;
                _graph.SetCalibration(item.Checked);
            });
            graph.DropDownItems.Add(_calibration);
            var outliers = new ToolStripMenuItem("&Outliers", null, (s, e) =>
            {
                var item = (ToolStripMenuItem)s;
                item.Checked = !item.Checked;
                if (item.Checked)
                {
                    _graph.ShowOutliers();
                }
                else
                {
                    _graph.HideOutliers();
                }
            });
            graph.DropDownItems.Add(outliers);
            var reference = graph.DropDownItems.Add("&Toggle reference", null, (s, e) => _graph.ToggleCalibrationReference());
            // Outliers and Toggle reference only act on the calibration heat map, so they are
            // enabled or disabled each time the menu opens.
            graph.DropDownOpening += (s, e) =>
            {
                outliers.Enabled = _graph.IsCalibrationHeatMapVisible;
                reference.Enabled = _graph.IsCalibrationHeatMapVisible;
            };
            menu.Items.Add(graph);

            var left = new Panel { Dock = DockStyle.Left, Width = 420 };
            var gridHost = new Panel { Dock = DockStyle.Fill };
            gridHost.Controls.Add(_grid);
            // WinForms docks the controls added last first, so the dataset list takes the top
            // edge, the frequency list sits under it and the grid fills the rest. The menu is
            // likewise added last so that it takes the window's top edge.
            left.Controls.Add(gridHost);
            left.Controls.Add(_frequencyList);
            left.Controls.Add(_datasetList);
            DBResultsGraphControl.Owner = this;
            _graph.Initialise();
            _graph.Locale = 1;
            _graph.CalibrationMetricsX = -1;
            _graph.CalibrationMetricsY = -1;
            Controls.Add(_graph);
            Controls.Add(left);
            Controls.Add(menu);
            MainMenuStrip = menu;

            _datasetList.SelectedIndexChanged += (s, e) => ShowFrequencies();
            _frequencyList.SelectedIndexChanged += (s, e) => ShowFrequency();
            // The items are FrequencyType values, so this shows their names instead of the enum
            // names.
            _frequencyList.Format += (s, e) => e.Value = Utils.FrequencyTypeAsLocalisedString((FrequencyType)e.ListItem);

            using (var g = Graphics.FromImage(_tick))
            {
                g.DrawLines(new Pen(Color.Green, 2), new[] { new Point(1, 6), new Point(4, 10), new Point(11, 1) });
            }
            _grid.InitializeVariableGrid();
            _grid.AddSelectedRowsEnabled = true;
            _grid.AddRowToNewGraphEnabled = true;
            _grid.DeleteSelectedRowsEnabled = true;
            // Add and a double-click both plot on the current graph, while Add to new graph first
            // creates another graph.
            _grid.AddRowClicked += (s, e) => AddSelectedVariable(false);
            _grid.GridRowDoubleClicked += (s, e) => AddSelectedVariable(false);
            _grid.AddRowToNewGraphClicked += (s, e) => AddSelectedVariable(true);
            _grid.DeleteSelectedPlotsClicked += (s, e) => RemoveSelectedVariable();
            _graph.SelectedGraphChanged += (s, e) => MarkPlottedVariables();
            _graph.SelectedGraphDeleted += (s, e) => MarkPlottedVariables();
            _graph.CopyGraphsRequested += (s, e) => CopyGraphs();
            // Called last so the graph starts with the stored unit, power-display and calibration
            // settings.
            ApplyUnitSettings();
        }

        /// <summary>
        /// This is null while nothing in the dataset list is selected.
        /// </summary>
        private DBResultsFile CurrentDataset => _datasetList.SelectedIndex >= 0 ? _datasets[_datasetList.SelectedIndex] : null;

        /// <summary>
        /// The start file is opened only once the window is on screen.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!string.IsNullOrEmpty(_startFile))
            {
                OpenFile(_startFile);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Datasets are closed before Settings is saved, which keeps any units chosen through
            // SetUnits.
            _datasets.ForEach(d => d.Close());
            Settings.Save();
            base.OnFormClosed(e);
        }

        private void OpenFromDialog()
        {
            using (var dialog = new OpenFileDialog { Filter = "Results files|*.drb;*.eso;*.epw;*.csv;*.sql|All files|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenFile(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Opens a DRB file, or imports an ESO, EPW, CSV or SQLite file into new DRB files in a new
        /// temporary folder and opens those.
        /// </summary>
        public void OpenFile(string path)
        {
            // The extension is lowercased, so ".DRB" and ".drb" are handled alike.
            var extension = Path.GetExtension(path).ToLowerInvariant();
            _graph.ProjectPath = path;
            if (extension == ".drb")
            {
                OpenDrb(path);
                return;
            }
            // Each importer method takes the source path and a target DRB path and returns the DRB
            // files it wrote, each of which is then opened. For example, "run.eso" is imported to
            // "run.drb" in a new temporary folder.
            var importer = new Importer { Owner = this };
            Func<string, string, List<string>> import;
            switch (extension)
            {
                case ".eso":
                    import = importer.ImportEso;
                    break;
                case ".epw":
                    import = importer.ImportEpw;
                    break;
                case ".csv":
                    import = importer.ImportCsv;
                    break;
                case ".sql":
                    import = importer.ImportSql;
                    break;
                default:
                    Utils.Failed("Unknown results file: " + path);
                    return;
            }
            var written = import(path, Path.Combine(Disc.CreateNewTempFolder(null), Disc.GetFileNameWithoutExtension(path) + ".drb"));
            written.ForEach(OpenDrb);
        }

        private void OpenDrb(string path)
        {
            // If a file fails to load, an error box is shown and neither list is touched.
            var dataset = new DBResultsFile();
            try
            {
                dataset.InitialiseDRB(path);
            }
            catch (Exception e)
            {
                Utils.Failed(path + ": " + e.Message);
                return;
            }
            _datasets.Add(dataset);
            _datasetList.Items.Add(Path.GetFileName(path));
            // Selecting the new entry raises SelectedIndexChanged, which runs ShowFrequencies,
            // which selects the first frequency, which runs ShowFrequency. So a newly opened file
            // is shown at once.
            _datasetList.SelectedIndex = _datasets.Count - 1;
        }

        private void ShowFrequencies()
        {
            _frequencyList.Items.Clear();
            foreach (var frequency in CurrentDataset?.PossibleRFs ?? new FrequencyType[0])
            {
                _frequencyList.Items.Add(frequency);
            }
            if (_frequencyList.Items.Count > 0)
            {
                _frequencyList.SelectedIndex = 0;
            }
        }

        private void ShowFrequency()
        {
            // The type test also skips the null selection left by Items.Clear in ShowFrequencies.
            if (_frequencyList.SelectedItem is FrequencyType frequency)
            {
                // Changing frequency rebuilds everything: the grid gets rows from this frequency's
                // variable labels, calibration and its menu tick are switched off, and a fresh
                // graph set with one graph replaces the old one, dropping its plots.
                CurrentDataset.Frequency = frequency;
                _grid.DataSource = CurrentDataset.GetResultsVariableLabels(frequency)
                    .Select(v => new VariableColumns(v.reportType, v.area, v.unit, v.Schedule)).ToList();
                _grid.UpdateFromOptions(frequency);
                _graph.SetCalibration(false);
                _calibration.Checked = false;
                _graph.GraphSet = new CGraphSet(frequency);
                _graph.GraphSet.Add(false);
                _graph.Display();
            }
        }

        /// <summary>
        /// Plots the variable of the grid's current row on the current graph, or on a new one.
        /// </summary>
        private void AddSelectedVariable(bool newGraph)
        {
            var dataset = CurrentDataset;
            // The grid's area text carries the display units in brackets, and these are swapped
            // for the source units before the dataset is searched. For example, "Zone1 [kWh]" with
            // source units "J" becomes "Zone1 [J]".
            var area = _grid.SelectedArea.Replace("[" + _grid.SelectedUnits + "]", "[" + _grid.SelectedSourceUnits + "]");
            // This returns early when there is no dataset, no grid row or no graph set, when a
            // graph needed for a new plot or an empty set cannot be added, or when the dataset has
            // no results for the variable.
            if (dataset == null || _grid.SelectedGridRow == null || _graph.GraphSet == null ||
                (newGraph || _graph.GraphSet.CurrentGraph == null) && !AddGraph(newGraph) ||
                !dataset.GetVariableResults(_grid.SelectedReportType, area, _grid.SelectedSchedule, out var results))
            {
                return;
            }
            // The plot is keyed by the file name shown in the dataset list, and its colour is
            // chosen from the report type.
            _graph.GraphSet.CurrentGraph.AddPlot(_datasetList.Text, _grid.SelectedReportType, area, _grid.SelectedSchedule,
                _grid.SelectedSourceUnits, dataset.TimestepDate, dataset.StartDate, dataset.EndDate, dataset.DstStartDate, dataset.DstEndDate,
                results.ToList(), _graph.ColourPicker.GetPlotColour(_grid.SelectedReportType));
            // The graph set's daylight-saving dates follow the dataset most recently plotted.
            _graph.GraphSet.DstStart = dataset.DstStartDate;
            _graph.GraphSet.DstEnd = dataset.DstEndDate;
            _graph.IsDirty = true;
            _graph.Display();
            MarkPlottedVariables();
        }

        private void RemoveSelectedVariable()
        {
            // Unlike the add path, removal passes the area as the grid shows it, together with
            // both units. The graph is redrawn only if a plot was removed.
            if (_graph.GraphSet != null && _graph.RemovePlotFromCurrentGraph(_datasetList.Text, _grid.SelectedReportType, _grid.SelectedArea,
                    _grid.SelectedSchedule, _grid.SelectedUnits, _grid.SelectedSourceUnits))
            {
                _graph.Display();
                MarkPlottedVariables();
            }
        }

        private bool AddGraph(bool promptForName)
        {
            // The limit is checked first, so AddNewGraph, which may prompt for a name, is not
            // called once the set is full.
            return _graph.GraphSet.Count < _graph.MaxNumberOfGraphs && _graph.AddNewGraph(promptForName);
        }

        /// <summary>
        /// Ticks the grid's rows whose variables are on the current graph.
        /// </summary>
        private void MarkPlottedVariables()
        {
            var graph = _graph.GraphSet?.CurrentGraph;
            // With no current graph, every tick is cleared. Rows are matched on file name, report
            // type, area, schedule and both units.
            foreach (var row in (_grid.DataSource as List<VariableColumns>) ?? new List<VariableColumns>())
            {
                row.Selected = graph?.FindPlot(_datasetList.Text, row.ReportType, row.Area, row.Schedule, row.DisplayUnits, row.Units) != null ? _tick : null;
            }
            // Changing the row objects does not repaint the grid, so it is invalidated here.
            _grid.Invalidate();
        }

        private void Redisplay(bool changed)
        {
            if (changed)
            {
                _graph.Display();
            }
        }

        private void SetUnits(string units, string energyUnits, string powerUnits)
        {
            // These values are only saved to the settings file when the form closes.
            Settings.SelectedUnits = units;
            Settings.EnergyUnits = energyUnits;
            Settings.PowerUnits = powerUnits;
            ApplyUnitSettings();
            // Unit changes alter the values the calibration metrics are worked from, so the
            // metrics are flagged for recalculation before the redraw.
            _graph.NewCalibrationCalcRequired();
            Redisplay(_graph.GraphSet != null);
            if (_frequencyList.SelectedItem is FrequencyType frequency)
            {
                _grid.UpdateFromOptions(frequency);
            }
        }

        /// <summary>
        /// Puts the picture of the graphs on the clipboard.
        /// </summary>
        private void CopyGraphs()
        {
            // Single throws unless the control holds exactly one chart.
            var chart = _graph.Controls.OfType<PESGOGraph>().Single();
            // Not disposed: the clipboard hands the picture over only when another program asks.
            var picture = new Bitmap(chart.Width, chart.Height);
            // The chart is rendered at its current on-screen size.
            chart.DrawToBitmap(picture, chart.ClientRectangle);
            Clipboard.SetImage(picture);
        }

        private void ApplyUnitSettings()
        {
            // Only the exact text "SI" selects SI, and any other value gives IP units.
            _graph.SiUnits = Settings.SelectedUnits == "SI";
            _graph.EnergyUnits = Settings.EnergyUnits;
            _graph.PowerUnits = Settings.PowerUnits;
            _graph.DisplayTimestepAsPower = Settings.DisplayTimestepAsPower;
            _graph.DisplayHourlyAsPower = Settings.DisplayHourlyAsPower;
            _graph.DisplayDailyAsPower = Settings.DisplayDailyAsPower;
            _graph.DisplayMonthlyAsPower = Settings.DisplayMonthlyAsPower;
            _graph.DisplayYearlyAsPower = Settings.DisplayYearlyAsPower;
            _graph.CalibrationThresholdHourlyCVRMSE = Settings.CalibrationThresholdHourlyCVRMSE;
            _graph.CalibrationThresholdMonthlyCVRMSE = Settings.CalibrationThresholdMonthlyCVRMSE;
            _graph.CalibrationThresholdHourlyNMBE = Settings.CalibrationThresholdHourlyNMBE;
            _graph.CalibrationThresholdMonthlyNMBE = Settings.CalibrationThresholdMonthlyNMBE;
            _graph.CalibrationThresholdR2 = Settings.CalibrationThresholdR2;
            _graph.CalibrationThresholdGOF = Settings.CalibrationThresholdGOF;
        }
    }
}
