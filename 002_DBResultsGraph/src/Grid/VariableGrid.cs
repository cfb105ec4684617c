#region Using directives

using DBResultsGraph.Entry;
using DBResultsGraph.Enums;
using DBUtil;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using UtilityClasses;
using Settings = DBResultsGraph.Entry.Settings;

#endregion Using directives

namespace DBResultsGraph.Grid
{
    /// <summary>
    ///     A control that displays a list of variables.  Besides displaying the variables it also
    ///     allows the user to select them, and to sort them by variable name, unit, etc.
    /// </summary>
    public sealed class VariableGrid : DataGridView
    {
        #region Fields

        private bool _columnWidthChangeSuspended;
        private ContextMenuStrip _contextMenuStrip1;
        private bool _isEnabled;
        private System.ComponentModel.IContainer components;
        private ToolStripMenuItem contextMenuStrip1AddToCurrentGraph;
        private ToolStripMenuItem contextMenuStrip1AddNewGraph;
        private ToolStripMenuItem contextMenuStrip1RemoveFromCurrentGraph;
        private ToolStripMenuItem contextMenuStrip1AddMultipleCurrent;
        private ToolStripMenuItem contextMenuStrip1AddMultipleNew;
        private ToolStripMenuItem contextMenuStrip1RemoveMultiple;
        private ToolStripMenuItem contextMenuStrip1AddCompositeVariable;
        private ToolStripMenuItem contextMenuStrip1DeleteVariables;
        private readonly ToolTip _tooltip = new ToolTip();

        #endregion Fields

        #region Delegates and Events (20)

        // Delegates (10)

        public delegate void AddCompositeVariableClickedEvent(object sender, EventArgs args);

        public delegate void AddRowClickedEvent(object sender, EventArgs args);

        public delegate void AddRowToNewGraphClickedEvent(object sender, EventArgs args);

        public delegate void DeleteSelectedPlotsClickedEvent(object sender, EventArgs args);

        public delegate void DeleteSelectedRowsMultipleDataSetsClickedEvent(object sender, EventArgs args);

        public delegate void DeleteSelectedVariablesClickedEvent(object sender, EventArgs args);

        public delegate void GridCellClickedEvent(object sender, GridCellClickEventArgs args);

        public delegate void GridRowDoubleClickedEvent(object sender, EventArgs args);

        public delegate void MultiplePlotsOnCurrentGraphClickedEvent(object sender, EventArgs args);

        public delegate void MultiplePlotsOnNewGraphClickedEvent(object sender, EventArgs args);

        // Events (10)

        /// <summary>
        ///     Occurs when a grid row is double-clicked.
        /// </summary>
        public event GridRowDoubleClickedEvent GridRowDoubleClicked;

        /// <summary>
        ///     Occurs when a grid cell is clicked.  We use this instead of CellClicked because we need the context.
        /// </summary>
        public event GridCellClickedEvent GridCellClicked;

        /// <summary>
        ///     Occurs when the "Add Selected Variable to Graph" context menu option is clicked.
        /// </summary>
        public event AddRowClickedEvent AddRowClicked;

        /// <summary>
        ///     Occurs when the "Add Selected Variable to New Graph" context menu option is clicked.
        /// </summary>
        public event AddRowToNewGraphClickedEvent AddRowToNewGraphClicked;

        /// <summary>
        ///     Occurs when the "Add Selected Variable to Each Year on Current Graph" context menu
        ///     option is clicked.
        /// </summary>
        public event MultiplePlotsOnCurrentGraphClickedEvent MultiplePlotsOnCurrentGraphClicked;

        /// <summary>
        ///     Occurs when the "Add Selected Variable to Each Year on New Graph" context menu option is
        ///     clicked.
        /// </summary>
        public event MultiplePlotsOnNewGraphClickedEvent MultiplePlotsOnNewGraphClicked;

        /// <summary>
        ///     Occurs when the "Remove Selected Variable From graph" context menu option is clicked.
        /// </summary>
        public event DeleteSelectedPlotsClickedEvent DeleteSelectedPlotsClicked;

        /// <summary>
        ///     Occurs when the "Delete Selected Rows for Multiple Datasets" context menu option is clicked.
        /// </summary>
        public event DeleteSelectedRowsMultipleDataSetsClickedEvent DeleteSelectedRowsMultipleDataSetsClicked;

        /// <summary>
        ///     Occurs when the "Generate a Composite Variable" context menu option is clicked.
        /// </summary>
        public event AddCompositeVariableClickedEvent AddCompositeVariableClicked;

        /// <summary>
        ///     Occurs when the "Delete selected variables from grid" context menu option is clicked.
        /// </summary>
        public event DeleteSelectedVariablesClickedEvent DeleteSelectedVariablesClicked;

        #endregion Delegates and Events

        #region Properties

        /// <summary>
        ///     Gets or sets the enabled or Disabled state of the "Add Variable(s) to Graph" context menu
        ///     option.
        /// </summary>
        /// <value><c>true</c> if [add selected rows enabled]; otherwise, <c>false</c>.</value>
        public bool AddSelectedRowsEnabled { get; set; }

        /// <summary>
        ///     Gets or sets the enabled or Disabled state of the "Add Variable(s) to New Graph" context
        ///     menu option.
        /// </summary>
        /// <value><c>true</c> if [add row to new graph enabled]; otherwise, <c>false</c>.</value>
        public bool AddRowToNewGraphEnabled { get; set; }

        /// <summary>
        ///     Gets or sets the enabled or Disabled state of the "Remove Variable from Graph" context
        ///     menu option.
        /// </summary>
        /// <value><c>true</c> if [delete selected rows enabled]; otherwise, <c>false</c>.</value>
        public bool DeleteSelectedRowsEnabled { get; set; }

        /// <summary>
        ///     Gets or sets the enabled or Disabled state of the "Add Variables to Each Dataset on Current
        ///     Graph" context menu option.
        /// </summary>
        /// <value><c>true</c> if [multiple plots on current graph enabled]; otherwise, <c>false</c>.</value>
        public bool MultiplePlotsOnCurrentGraphEnabled { get; set; }

        /// <summary>
        ///     Gets or sets the enabled or Disabled state of the "Add variables to each dataset on new
        ///     Graph" context menu option.
        /// </summary>
        /// <value><c>true</c> if [multiple plots on new graph enabled]; otherwise, <c>false</c>.</value>
        public bool MultiplePlotsOnNewGraphEnabled { get; set; }

        /// <summary>
        ///     Gets or sets the enabled or Disabled state of the "Remove selected variables from current
        ///     graph for all datasets" context menu option.
        /// </summary>
        /// <value><c>true</c> if [remove multiple plots enabled]; otherwise, <c>false</c>.</value>
        public bool RemoveMultiplePlotsEnabled { get; set; }

        /// <summary>
        ///     Gets or sets the enabled or Disabled state of the "Generate a Composite Variable" context
        ///     menu option.
        /// </summary>
        /// <value><c>true</c> if [add composite variable enabled]; otherwise, <c>false</c>.</value>
        public bool AddCompositeVariableEnabled { get; set; }

        /// <summary>
        ///     Gets or sets the enabled or Disabled state of the "Delete Selected Variables" context menu
        ///     option.
        /// </summary>
        /// <value><c>true</c> if [delete selected variables enabled]; otherwise, <c>false</c>.</value>
        public bool DeleteSelectedVariablesEnabled { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this <see cref="VariableGrid" /> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
                // The base Enabled property is set together with the backing field so the two
                // never disagree.
                Enabled = _isEnabled;
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [automatic schedules visible].
        /// </summary>
        /// <value><c>true</c> if [automatic schedules visible]; otherwise, <c>false</c>.</value>
        public bool AutoSchedulesVisible { get; set; }

        /// <summary>
        ///     Gets a value indicating whether this <see cref="VariableGrid" /> is schedule visible.
        /// </summary>
        /// <value><c>true</c> if schedule visible; otherwise, <c>false</c>.</value>
        public bool ScheduleVisibility
        {
            get
            {
                var isScheduleVisible = false;
                // A setting of 0 always shows the Schedule column and 2 defers to
                // AutoSchedulesVisible. Any other value hides it.
                switch (Settings.ScheduleVisibility)
                {
                    case 0:
                        isScheduleVisible = true;
                        break;

                    case 2:
                        isScheduleVisible = AutoSchedulesVisible;
                        break;
                }
                return isScheduleVisible;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether [grid row is selected].
        /// </summary>
        /// <value><c>true</c> if [grid row is selected]; otherwise, <c>false</c>.</value>
        public bool GridRowIsSelected
        {
            get
            {
                // There is a selected row only when a current row exists and that row is itself
                // selected. A current cell alone is not enough.
                return SelectedGridRow != null && SelectedGridRow.Selected;
            }
        }

        /// <summary>
        ///     Gets the selected grid row.
        /// </summary>
        /// <value>The selected grid row.</value>
        public DataGridViewRow SelectedGridRow
        {
            get
            {
                return CurrentRow;
            }
        }

        /// <summary>
        ///     Gets the selected area.
        /// </summary>
        /// <value>The selected area.</value>
        public string SelectedArea
        {
            get
            {
                if (SelectedGridRow == null) { return string.Empty; }
                // Cells are read by position: 1 ReportType, 2 Area, 3 Schedule, 4 DisplayUnits and
                // 5 Units. An empty string is returned when there is no current row.
                return (string)SelectedGridRow.Cells[(int)ColumnType.Area].Value;
            }
        }

        /// <summary>
        ///     Gets the selected schedule.
        /// </summary>
        /// <value>The selected schedule.</value>
        public string SelectedSchedule
        {
            get
            {
                if (SelectedGridRow == null) { return string.Empty; }
                return (string)SelectedGridRow.Cells[(int)ColumnType.Schedule].Value;
            }
        }

        /// <summary>
        ///     Gets the type of the selected report.
        /// </summary>
        /// <value>The type of the selected report.</value>
        public string SelectedReportType
        {
            get
            {
                if (SelectedGridRow == null) { return string.Empty; }
                return (string)SelectedGridRow.Cells[(int)ColumnType.ReportType].Value;
            }
        }

        /// <summary>
        ///     Gets the selected units.
        /// </summary>
        /// <value>The selected units.</value>
        public string SelectedUnits
        {
            get
            {
                if (SelectedGridRow == null) { return string.Empty; }
                return (string)SelectedGridRow.Cells[(int)ColumnType.DisplayUnits].Value;
            }
        }

        public string SelectedSourceUnits
        {
            get
            {
                if (SelectedGridRow == null) { return string.Empty; }
                return (string)SelectedGridRow.Cells[(int)ColumnType.Units].Value;
            }
        }

        #endregion Properties

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="VariableGrid"/> class.
        /// </summary>
        public VariableGrid()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Wire up the grid events.
            CellClick += OnCellClick;
            CellDoubleClick += OnCellDoubleClick;
            CellMouseDown += OnCellMouseDown;
            ColumnHeaderMouseClick += OnColumnHeaderMouseClick;
            ColumnWidthChanged += OnColumnWidthChanged;
            CellContextMenuStripNeeded += OnCellContextNeeded;
            SelectionChanged += OnSelectionChanged;
            SizeChanged += OnSizeChanged;

            // Turn off options that we don't allow from the native DataGridView control.
            AllowUserToAddRows = false;
            AllowUserToResizeRows = false;

            //Allow ToolTips to display
            ShowCellToolTips = true;

            DoubleBuffered = true;
            Dock = DockStyle.Fill;
        }

        #endregion Constructors

        #region Methods

        // Event Handlers

        /// <summary>
        ///     Called when the grid changes size.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">
        ///     The <see cref="System.EventArgs" />
        ///     instance containing the event data.
        /// </param>
        private void OnSizeChanged(object sender, EventArgs e)
        {
            // A zero width is skipped so a collapsed or not yet laid out grid does not recompute
            // its column widths. The grid is stretched to fill its parent.
            if (Parent != null && Width != 0)
            {
                // Usercontrol has been hosted on a panel
                Width = Parent.Width;
                Height = Parent.Height;
                // An empty column name makes the widths reload from the saved settings instead of
                // adjusting for one resized column.
                SetDataGridColumnWidths(string.Empty);
                Refresh();
            }
        }

        /// <summary>
        ///     Handles the SelectionChanged event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">
        ///     The <see cref="System.EventArgs" />
        ///     instance containing the event data.
        /// </param>
        private void OnSelectionChanged(object sender, EventArgs e)
        {
            var rows = SelectedRows.Count;

            // Add a ToolTip to the Header so users can see the Number of Selected Rows.
            Columns[0].HeaderCell.ToolTipText = rows.ToString() + " " + LocalisedText.Current["14686", "RV"];

            if (rows > 5)
            {
                _tooltip.Show(Columns[0].HeaderCell.ToolTipText, this);
            }
            else
            {
                _tooltip.Hide(this);
            }

            // Hidden rows can stay selected after filtering. They are deselected here so that
            // actions on the selection ignore them.
            RemoveSelectionFromInvisibleRows();
        }

        private void SetGridContextMenu()
        {
            // Item positions must match the order in which InitializeComponent adds the menu
            // items. Items 6 and 7 have the same text whether one row or several are selected.
            if (SelectedRows.Count > 1)
            {
                _contextMenuStrip1.Items[(int)ContextMenuItems.AddToCurrentGraph].Text = LocalisedText.Current["14540", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.AddNewGraph].Text = LocalisedText.Current["14541", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.RemoveFromCurrentGraph].Text = LocalisedText.Current["14542", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.AddMultipleCurrent].Text = LocalisedText.Current["14626", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.AddMultipleNew].Text = LocalisedText.Current["14627", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.RemoveMultiple].Text = LocalisedText.Current["14674", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.AddCompositeVariable].Text = LocalisedText.Current["14693", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.DeleteSelectedVariables].Text = LocalisedText.Current["14694", "RV"];
            }
            else
            {
                _contextMenuStrip1.Items[(int)ContextMenuItems.AddToCurrentGraph].Text = LocalisedText.Current["14628", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.AddNewGraph].Text = LocalisedText.Current["14629", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.RemoveFromCurrentGraph].Text = LocalisedText.Current["14630", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.AddMultipleCurrent].Text = LocalisedText.Current["14631", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.AddMultipleNew].Text = LocalisedText.Current["14632", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.RemoveMultiple].Text = LocalisedText.Current["14673", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.AddCompositeVariable].Text = LocalisedText.Current["14693", "RV"];
                _contextMenuStrip1.Items[(int)ContextMenuItems.DeleteSelectedVariables].Text = LocalisedText.Current["14694", "RV"];
            }
        }

        public void OnCellContextNeeded(object sender, DataGridViewCellContextMenuStripNeededEventArgs e)
        {
            // Row index -1 is the header row, which gets no menu from this handler.
            if (-1 == e.RowIndex) { return; }
            e.ContextMenuStrip = _contextMenuStrip1;
            // Labels are chosen each time the menu is requested, because the selection count can
            // change between openings.
            SetGridContextMenu();
        }

        internal void gridContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // Enabled states are re-read from the properties every time the menu opens. Setting a
            // property takes effect at the next opening, not while the menu is shown.
            _contextMenuStrip1.Items[(int)ContextMenuItems.AddToCurrentGraph].Enabled = AddSelectedRowsEnabled;
            _contextMenuStrip1.Items[(int)ContextMenuItems.AddNewGraph].Enabled = AddRowToNewGraphEnabled;
            _contextMenuStrip1.Items[(int)ContextMenuItems.RemoveFromCurrentGraph].Enabled = DeleteSelectedRowsEnabled;
            _contextMenuStrip1.Items[(int)ContextMenuItems.AddMultipleCurrent].Enabled = MultiplePlotsOnCurrentGraphEnabled;
            _contextMenuStrip1.Items[(int)ContextMenuItems.AddMultipleNew].Enabled = MultiplePlotsOnNewGraphEnabled;
            _contextMenuStrip1.Items[(int)ContextMenuItems.RemoveMultiple].Enabled = RemoveMultiplePlotsEnabled;
            _contextMenuStrip1.Items[(int)ContextMenuItems.AddCompositeVariable].Enabled = AddCompositeVariableEnabled;
            _contextMenuStrip1.Items[(int)ContextMenuItems.DeleteSelectedVariables].Enabled = DeleteSelectedVariablesEnabled;
        }

        /// <summary>
        ///     Removes the selection from rows that are not visible.
        /// </summary>
        private void RemoveSelectionFromInvisibleRows()
        {
            // This walks every row, so its cost grows with the total row count, not just the
            // visible rows.
            foreach (DataGridViewRow row in Rows)
            {
                if (row.Selected && !row.Visible)
                {
                    row.Selected = false;
                }
            }
        }

        internal void MenuAddRowClick(object sender, EventArgs e)
        {
	        AddRowClicked?.Invoke(this, EventArgs.Empty);

        }

        public void MenuAddRowToNewGraphClick(object sender, EventArgs e)
        {
	        AddRowToNewGraphClicked?.Invoke(this, EventArgs.Empty);

        }

        internal void MenuMultiplePlotsOnCurrentGraphClick(object sender, EventArgs e)
        {
	        MultiplePlotsOnCurrentGraphClicked?.Invoke(this, EventArgs.Empty);

        }

        internal void MenuMultiplePlotsOnNewGraphClick(object sender, EventArgs e)
        {
	        MultiplePlotsOnNewGraphClicked?.Invoke(this, EventArgs.Empty);

        }

        internal void MenuDeleteSelectedPlotsClick(object sender, EventArgs e)
        {
	        DeleteSelectedPlotsClicked?.Invoke(this, EventArgs.Empty);

        }

        internal void MenuDeleteSelectedRowsMultipleDataSetsClick(object sender, EventArgs e)
        {
	        DeleteSelectedRowsMultipleDataSetsClicked?.Invoke(this, EventArgs.Empty);

        }

        internal void MenuAddCompositeVariableClick(object sender, EventArgs e)
        {
	        AddCompositeVariableClicked?.Invoke(this, EventArgs.Empty);

        }

        internal void MenuDeleteSelectedVariablesClick(object sender, EventArgs e)
        {
	        DeleteSelectedVariablesClicked?.Invoke(this, EventArgs.Empty);
        }

        // Methods

        /// <summary>
        ///     Initializes the variable grid.
        /// </summary>
        public void InitializeVariableGrid()
        {
            // Setup the grid columns.
            _columnWidthChangeSuspended = true;
            AutoGenerateColumns = false;

            Columns.Add(new DataGridViewImageColumn
            {
                Name = "Selected",
                DataPropertyName = "Selected",
                HeaderText = "Selected"
            });

            Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ReportType",
                DataPropertyName = "ReportType",
                HeaderText = "ReportType",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });

            Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Area",
                DataPropertyName = "Area",
                HeaderText = "Area"
            });

            Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Schedule",
                DataPropertyName = "Schedule",
                HeaderText = "Schedule"
            });

            Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "DisplayUnits",
                DataPropertyName = "DisplayUnits",
                HeaderText = "DisplayUnits"
            });

            Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Units",
                DataPropertyName = "Units",
                HeaderText = "Units"
            });

            // Set up default grid column sizes and visibility.
            foreach (DataGridViewColumn column in Columns)
            {
                switch (column.Name)
                {
                    case "Selected":
                        ((DataGridViewImageColumn)column).DefaultCellStyle.NullValue = null;
                        column.Resizable = DataGridViewTriState.False;
                        // The Selected column is fixed at 30 pixels and cannot be resized. Its
                        // width also comes from the saved settings later.
                        column.Width = 30;
                        break;

                    case "Schedule":
                        column.Visible = ScheduleVisibility;
                        // Switching to AllCells sizes the column to its content once. Switching
                        // back to None then freezes that width, so later content changes do not
                        // resize it.
                        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                        column.FillWeight = 2.0f;
                        break;

                    case "Units":
                        column.Visible = Settings.GridUnitsVisible;
                        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                        column.FillWeight = 1.0f;
                        break;

                    case "DisplayUnits":
                        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                        column.FillWeight = 1.0f;
                        break;

                    default:
                        column.FillWeight = 2.0f;
                        break;
                }
                // Every column ends up with no auto-sizing, so SetDataGridColumnWidths alone
                // controls the widths.
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                // OnColumnHeaderMouseClick sorts the bound list and sets the glyph itself; an
                // automatic column would also have the grid flip the glyph first.
                column.SortMode = DataGridViewColumnSortMode.Programmatic;
            }

            // Then set up localisable strings.
            LocaliseColumns();

            // The flag is released before SetDataGridColumnWidths runs. That method sets and
            // clears it again around its own width changes.
            _columnWidthChangeSuspended = false;

            // Enable the grid and size the columns.
            Enabled = true;
            SetDataGridColumnWidths();
        }

        /// <summary>
        ///     Sets the localized name of the variable grid columns.
        /// </summary>
        public void LocaliseColumns()
        {
            foreach (DataGridViewColumn column in Columns)
            {
                switch (column.Name)
                {
                    case "Selected":
                        column.HeaderText = string.Empty;
                        break;

                    case "ReportType":
                        column.HeaderText = LocalisedText.Current["14641", "RV"];
                        break;

                    case "Area":
                        column.HeaderText = LocalisedText.Current["14642", "RV"];
                        break;

                    case "Schedule":
                        column.HeaderText = LocalisedText.Current["14735", "RV"];
                        break;

                    case "DisplayUnits":
                        column.HeaderText = LocalisedText.Current["14643", "RV"];
                        break;

                    case "Units":
                        column.HeaderText = LocalisedText.Current["14666", "RV"];
                        break;
                }
            }
        }

        /// <summary>
        ///     Updates this instance from options.
        /// </summary>
        public void UpdateFromOptions(FrequencyType frequency)
        {
            // Make sure columns are visible
            Columns[(int)ColumnType.Units].Visible = Settings.GridUnitsVisible;
            Columns[(int)ColumnType.Schedule].Visible = ScheduleVisibility;

            // Generate Columns Width
            SetDataGridColumnWidths(null);

            // Find the scale factor.
            var converter = new UnitConverter();

            foreach (DataGridViewRow row in Rows)
            {
                // Cell 5 is the Units column and holds the source units. Cell 4 (DisplayUnits) is
                // overwritten from them on every call, so running this again with new options
                // starts from the same source value each time.
                var sourceUnits = row.Cells[(int)ColumnType.Units].Value.ToString();
                var isPower = false;

                // Annual and RunPeriod share the yearly setting. A frequency not listed here
                // leaves isPower false, which means energy units.
                switch (frequency)
                {
                    case FrequencyType.Timestep:
                        isPower = Settings.DisplayTimestepAsPower;
                        break;

                    case FrequencyType.Hourly:
                        isPower = Settings.DisplayHourlyAsPower;
                        break;

                    case FrequencyType.Daily:
                        isPower = Settings.DisplayDailyAsPower;
                        break;

                    case FrequencyType.Monthly:
                        isPower = Settings.DisplayMonthlyAsPower;
                        break;

                    case FrequencyType.Annual:
                    case FrequencyType.RunPeriod:
                        isPower = Settings.DisplayYearlyAsPower;
                        break;
                }

                var actualUnits = converter.ConvertUnitsToPowerOrEnergy(isPower, sourceUnits);
                var destinationUnits = actualUnits;
                var performedConversion = false;
                var isSi = Settings.SelectedUnits == "SI";
                string newUnitSystem;
                // The three checks short-circuit. The first one that reports a needed conversion
                // supplies newUnitSystem, and the later ones are not evaluated.
                if (converter.NeedToConvertEnergy(isSi, isPower, Settings.EnergyUnits, actualUnits, out newUnitSystem) ||
                    converter.NeedToConvertPower(isSi, isPower, Settings.PowerUnits, actualUnits, out newUnitSystem) ||
                    converter.NeedToConvertOther(isSi, Settings.EnergyUnits, Settings.PowerUnits, actualUnits, out newUnitSystem))
                {
                    destinationUnits = newUnitSystem;
                    performedConversion = true;
                }

                // If conversion hasn't taken place then, go ahead and check some of the potential
                // composite units.
                if (performedConversion)
                {
                    converter.Convert(actualUnits, destinationUnits, 1, out newUnitSystem);
                }
                else if (newUnitSystem.Contains('/'))
                {
                    // ReSharper disable StringLiteralTypo
                    foreach (var unit in new[] { "(m3/s)", "(W/K)", "kW", "m2", "m3" })
                    {
                        // The pattern anchors the known denominator at the end of the unit string.
                        // For example, "ton/m2" matches the "m2" entry, and the loop stops at the
                        // first entry that matches.
                        var expr = new System.Text.RegularExpressions.Regex(string.Concat(@"^.+\/", unit, "$"));

                        if (expr.IsMatch(newUnitSystem))
                        {
                            // Break Units into Amount and Kind, e.g., [ton] [Energy].
                            // Attempt to convert each part to the new system and merge afterwards.
                            var numerator = newUnitSystem.Replace(string.Concat("/", unit), string.Empty);
                            string unitA;
                            string unitK;
                            converter.DecomposeUnits(isPower ? Settings.PowerUnits : Settings.EnergyUnits, out unitA, out unitK);
                            string tempStringA = null;
                            string tempStringB = null;
                            // A NaN result means the converter could not map the part. In that
                            // case newUnitSystem keeps that part unchanged.
                            if (!double.IsNaN(converter.Convert(numerator, unitK, 1, out tempStringA)))
                            {
                                // Then perform the merge of the parts under the most basic assumptions.
                                newUnitSystem = newUnitSystem.Replace(numerator, tempStringA);
                            }
                            else if (isSi != converter.IsSiUnit(unitK) && !double.IsNaN(converter.Convert(numerator, null, 1, out tempStringA)))
                            {
                                // Otherwise when u.s and si try converting only the amount
                                converter.Convert(numerator, null, 1, out tempStringA);
                                newUnitSystem = newUnitSystem.Replace(numerator, tempStringA);
                            }

                            converter.DecomposeUnits(isPower ? Settings.PowerUnits : Settings.EnergyUnits, out unitA, out unitK);
                            // The denominator is converted on its own by pairing it with a
                            // placeholder numerator "$/". The placeholder is stripped again before
                            // the result is merged back.
                            if (!double.IsNaN(converter.Convert(string.Concat("$/", unit), unitK, 1, out tempStringB)))
                            {
                                // Then perform the merge of the parts under the most basic assumptions.
                                newUnitSystem = newUnitSystem.Replace(unit, tempStringB.Replace("$/", string.Empty));
                            }
                            else if (!isSi && !double.IsNaN(converter.Convert(string.Concat("$/", unit), null, 1, out tempStringB)))
                            {
                                // Otherwise when u.s and si try converting only the amount
                                converter.Convert(string.Concat("$/", unit), null, 1, out tempStringB);
                                newUnitSystem = newUnitSystem.Replace(unit, tempStringB.Replace("$/", string.Empty));
                            }
                            // Once a denominator matched, the row counts as converted even if
                            // neither part could be mapped. This forces the Area label update
                            // below.
                            performedConversion = true;
                            break;
                        }
                    }
                    // ReSharper restore StringLiteralTypo
                }
                var conversionScaleFactor = false;
                var scaleUnits = isPower ? Settings.PowerUnits : Settings.EnergyUnits;
                string displayUnits;
                // displayUnits receives the unit text to display. It is written to DisplayUnits
                // whether or not any conversion or scaling happened.
                var scale = converter.GetScaleFactor(isPower, newUnitSystem, scaleUnits, out displayUnits);

                if (!scale.Equals(1)) { conversionScaleFactor = true; }

                // The non-short-circuit "|" evaluates both flags. Either one causes the Area text
                // to be relabelled.
                if (performedConversion | conversionScaleFactor)
                {
                    var area = row.Cells[(int)ColumnType.Area].Value.ToString();

                    // Only the first bracketed segment of the Area text is read. Every identical
                    // bracketed segment is then replaced, so "Zone [kWh]" becomes "Zone [" plus
                    // displayUnits plus "]". Area text without "[" is left alone.
                    if (area.Contains('['))
                    {
                        var toScale = area.Substring(area.IndexOf('[') + 1, area.IndexOf(']') - area.IndexOf('[') - 1);
                        row.Cells[(int)ColumnType.Area].Value = area.Replace(string.Concat("[", toScale, "]"), string.Concat("[", displayUnits, "]"));
                    }
                }

                row.Cells[(int)ColumnType.DisplayUnits].Value = displayUnits;
            }
        }

        /// <summary>
        ///     Sets a grid's column widths to fit its content
        /// </summary>
        public void SetDataGridColumnWidths()
        {
            SetDataGridColumnWidths(string.Empty);
        }

        /// <summary>
        ///     Sets a grid's column widths to fit its content
        /// </summary>
        /// <param name="changedColumn">The changed column.</param>
        public void SetDataGridColumnWidths(string changedColumn)
        {
            // Just incase users have altered the grid from the constructor.
            if (Columns.Count != (int)ColumnType.Count) { return; }
            var tickColumn = Columns[(int)ColumnType.Tick];
            var reportTypeColumn = Columns[(int)ColumnType.ReportType];
            var areaColumn = Columns[(int)ColumnType.Area];
            var scheduleColumn = Columns[(int)ColumnType.Schedule];
            var displayUnitsColumn = Columns[(int)ColumnType.DisplayUnits];
            var unitsColumn = Columns[(int)ColumnType.Units];

            // Lock change events for events which get fired when updating width values.
            _columnWidthChangeSuspended = true;

            // The 3 pixels are a fixed margin. The vertical scrollbar's width is subtracted only
            // while it is showing, so columns do not overflow under it.
            var scrollbarWidth = 3;
            if (Controls.OfType<VScrollBar>().First().Visible)
            {
                scrollbarWidth += SystemInformation.VerticalScrollBarWidth;
            }

            // Hidden Units and Schedule columns count as zero width here, so their stored widths
            // do not eat into the space given to the visible columns.
            var shiftWidth = Width - scrollbarWidth;
            var includeUnitsColumn = Settings.GridUnitsVisible ? unitsColumn.Width : 0;
            var includeScheduleColumn = ScheduleVisibility ? scheduleColumn.Width : 0;

            if (!string.IsNullOrEmpty(changedColumn))
            {
                // Get the remaining space to distribute among the columns
                var remainingWidth = shiftWidth - tickColumn.Width;

                // The first part's easy: Horizontal padding adjustments apply to the Area column.
                if (changedColumn == reportTypeColumn.Name)
                {
                    // When ReportType was resized by hand, Area absorbs the difference so the
                    // visible columns still add up to the grid width. The recomputation below then
                    // hands ReportType back its own new width.
                    areaColumn.Width = remainingWidth - reportTypeColumn.Width - includeUnitsColumn - displayUnitsColumn.Width - includeScheduleColumn;
                }
            }
            else
            {
                // The saved string must hold at least six comma-separated integers, or the
                // indexing or int.Parse throws. Entry 1 is never read back, because the ReportType
                // column is always recomputed below from the space the others leave.
                var setSize = Settings.GridColumnSizes.Split(',');
                tickColumn.Width = int.Parse(setSize[0]);
                areaColumn.Width = int.Parse(setSize[2]);
                scheduleColumn.Width = int.Parse(setSize[3]);
                displayUnitsColumn.Width = int.Parse(setSize[4]);
                unitsColumn.Width = int.Parse(setSize[5]);
            }

            // ReportType takes whatever width is left over. For example, a grid 800 wide with no
            // vertical scrollbar gives shiftWidth 797. With widths 30, 200, 100, 80 and 80 and
            // both optional columns visible, this yields 797 - 30 - 200 - 100 - 80 - 80 = 307.
            reportTypeColumn.Width = shiftWidth - tickColumn.Width - areaColumn.Width - includeScheduleColumn - displayUnitsColumn.Width - includeUnitsColumn;

            // Release lock on change events for width
            _columnWidthChangeSuspended = false;

            // Save the settings for the width of the columns
            Settings.GridColumnSizes = tickColumn.Width + "," + reportTypeColumn.Width + "," +
                                       areaColumn.Width + "," + scheduleColumn.Width + "," +
                                       displayUnitsColumn.Width + "," + unitsColumn.Width;
        }

        /// <summary>
        ///     Checks if the specifed row is ticked.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <returns>Whether or not the variable is selected</returns>
        public bool RowIsTicked(int row)
        {
            // Ticked means the image cell holds any non-null value. An index outside the row range
            // counts as not ticked.
            return row >= 0 && row < Rows.Count && Rows[row].Cells[(int)ColumnType.Tick].Value != null;
        }

        /// <summary>
        ///     Select a row
        /// </summary>
        /// <param name="row">The row to select</param>
        public void SelectRow(int row)
        {
            if (row >= 0 && row < Rows.Count)
            {
                // Only the first cell of the row is selected, and only while the row is visible. A
                // hidden row's first cell is deselected instead.
                Rows[row].Cells[0].Selected = Rows[row].Visible;
            }
        }

        /// <summary>
        ///     Called when column width changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">
        ///     The
        ///     <see cref="T:System.Windows.Forms.DataGridViewColumnEventArgs" />
        ///     instance containing the event data.
        /// </param>
        internal void OnColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            // Width changes are ignored while there are no rows, and while the width code has
            // suspended them.
            if (Rows.Count == 0 || _columnWidthChangeSuspended)
            {
                return;
            }

            // The column's DataPropertyName is passed as the changed column. It matches the column
            // Name for all six columns, which is what SetDataGridColumnWidths compares against.
            SetDataGridColumnWidths(e.Column.DataPropertyName);
        }

        /// <summary>
        ///     Called when cell double click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">
        ///     The
        ///     <see cref="T:System.Windows.Forms.DataGridViewCellEventArgs" />
        ///     instance containing the event data.
        /// </param>
        internal void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Double-clicks on the header row (index -1) are ignored. A null argument still raises
            // the event.
            if (e != null && e.RowIndex < 0) { return; }
            GridRowDoubleClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Called when cell click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">
        ///     The
        ///     <see cref="T:System.Windows.Forms.DataGridViewCellEventArgs" />
        ///     instance containing the event data.
        /// </param>
        internal void OnCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks and null arguments raise nothing. The event carries the row index so
            // listeners can use the row that was clicked.
            if (e == null || e.RowIndex < 0) { return; }

            if (sender is DataGridView)
            {
                GridCellClicked?.Invoke(this, new GridCellClickEventArgs { Row = e.RowIndex });
            }
        }

        /// <summary>
        ///     Called when cell mouse down.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">
        ///     The
        ///     <see cref="T:System.Windows.Forms.DataGridViewCellMouseEventArgs" />
        ///     instance containing the event data.
        /// </param>
        internal void OnCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && -1 != e.RowIndex)
            {
                // With two or more rows already selected, a right-click leaves the selection
                // alone, so a context-menu action applies to the whole multi-selection.
                if (SelectedRows.Count < 2)
                {
                    // Moving the current cell before raising the event means SelectedGridRow and
                    // the Selected* properties already point at the clicked row when listeners
                    // read them. A click on the row header takes the row's first cell.
                    CurrentCell = Rows[e.RowIndex].Cells[Math.Max(e.ColumnIndex, 0)];
                    Rows[e.RowIndex].Selected = true;
                    GridCellClicked?.Invoke(this, new GridCellClickEventArgs { Row = e.RowIndex });
                }
                // Focus is taken on every right-click on a data row, whether or not the selection
                // changed.
                Focus();
            }
        }

        /// <summary>
        ///     Called when column header mouse click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">
        ///     The
        ///     <see cref="T:System.Windows.Forms.DataGridViewCellMouseEventArgs" />
        ///     instance containing the event data.
        /// </param>
        internal void OnColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // The selected row's identity (report type, area and schedule) is captured before
            // sorting, because re-binding the data source discards the current row.
            var reportType = GridRowIsSelected ? SelectedReportType : string.Empty;
            var area = GridRowIsSelected ? SelectedArea : string.Empty;
            var schedule = GridRowIsSelected ? SelectedSchedule : string.Empty;

            // The column index is cast straight to the enum, so the enum's order must match the
            // column order set up in InitializeVariableGrid.
            var columnType = (Enums.ColumnType)e.ColumnIndex;
            var sortOrder = VariableComparer.GetSortOrder(this, columnType);

            // Sorting assumes the data source is a List of VariableColumns. The list is sorted in
            // place and then reassigned so the grid rebinds to the new order.
            var sortableList = (List<VariableColumns>)DataSource;
            sortableList.Sort(new VariableComparer(columnType, sortOrder));
            DataSource = sortableList;

            Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection = sortOrder;

            // The selection is cleared first so that only the restored row ends up selected after
            // the rebind.
            ClearSelection();

            if (!string.IsNullOrEmpty(reportType))
            {
                foreach (DataGridViewRow row in Rows)
                {
                    // A row is matched on report type, area and schedule together. Only the first
                    // match becomes the current cell again.
                    if (row.Cells[(int)ColumnType.ReportType].Value.ToString().Equals(reportType) && row.Cells[(int)ColumnType.Area].Value.ToString().Equals(area) && row.Cells[(int)ColumnType.Schedule].Value.ToString().Equals(schedule))
                    {
                        CurrentCell = row.Cells[0];
                        break;
                    }
                }
            }

            Invalidate();
        }

        /// <summary>
        /// Get the Visible Rows in the DataGridView
        /// </summary>
        /// <returns>The visible rows.</returns>
        private List<DataGridViewRow> GetVisibleRows()
        {
            var visibleRows = new List<DataGridViewRow>();
            // The range runs from the first displayed row over the displayed count. Passing true
            // includes a partly visible last row.
            var startCell = FirstDisplayedCell.RowIndex;
            var dataRowsCount = DisplayedRowCount(true);
            var endCell = startCell + dataRowsCount - 1;

            // populating rows
            for (var displayedCell = startCell; displayedCell <= endCell; displayedCell++)
            {
                visibleRows.Add(Rows[displayedCell]);
            }
            return visibleRows;
        }

        /// <summary>
        /// Sets the first displayed row in the Grid
        /// </summary>
        /// <param name="index">The current index.</param>
        public void SetFirstDisplayedRow(int index)
        {
            // Ensure we don't try to scroll off the grid
            var firstDisplayedIndex = index > 10 ? index - 10 : 0;
            // Scrolling cannot start on a hidden row, so the start moves forward to the next
            // visible one.
            while (!Rows[firstDisplayedIndex].Visible)
            {
                firstDisplayedIndex++;
            }

            // Set the first displayed row.
            FirstDisplayedScrollingRowIndex = firstDisplayedIndex;
        }

        #endregion Methods

        #region Component Dispose and Initalization Code

        /// <summary>
        ///     Disposes the specified disposing.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            _contextMenuStrip1 = new ContextMenuStrip(components);
            contextMenuStrip1AddToCurrentGraph = new ToolStripMenuItem();
            contextMenuStrip1AddNewGraph = new ToolStripMenuItem();
            contextMenuStrip1RemoveFromCurrentGraph = new ToolStripMenuItem();
            contextMenuStrip1AddMultipleCurrent = new ToolStripMenuItem();
            contextMenuStrip1AddMultipleNew = new ToolStripMenuItem();
            contextMenuStrip1RemoveMultiple = new ToolStripMenuItem();
            contextMenuStrip1AddCompositeVariable = new ToolStripMenuItem();
            contextMenuStrip1DeleteVariables = new ToolStripMenuItem();
            ((ISupportInitialize)this).BeginInit();
            _contextMenuStrip1.SuspendLayout();
            SuspendLayout();

            // _contextMenuStrip1
            ContextMenuStrip = _contextMenuStrip1;
            CellContextMenuStripNeeded += OnCellContextNeeded;
            _contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
            contextMenuStrip1AddToCurrentGraph,
            contextMenuStrip1AddNewGraph,
            contextMenuStrip1RemoveFromCurrentGraph,
            contextMenuStrip1AddMultipleCurrent,
            contextMenuStrip1AddMultipleNew,
            contextMenuStrip1RemoveMultiple,
            contextMenuStrip1AddCompositeVariable,
            contextMenuStrip1DeleteVariables});
            _contextMenuStrip1.Name = "_contextMenuStrip1";
            _contextMenuStrip1.Size = new System.Drawing.Size(396, 136);
            _contextMenuStrip1.Opening += gridContextMenuStrip_Opening;

            // contextMenuStrip1AddToCurrentGraph
            contextMenuStrip1AddToCurrentGraph.Name = "contextMenuStrip1AddToCurrentGraph";
            contextMenuStrip1AddToCurrentGraph.Size = new System.Drawing.Size(395, 22);
            contextMenuStrip1AddToCurrentGraph.Text = "Add selected variable to current graph";
            contextMenuStrip1AddToCurrentGraph.Click += MenuAddRowClick;

            // contextMenuStrip1AddNewGraph
            contextMenuStrip1AddNewGraph.Name = "contextMenuStrip1AddNewGraph";
            contextMenuStrip1AddNewGraph.Size = new System.Drawing.Size(395, 22);
            contextMenuStrip1AddNewGraph.Text = "Add selected variable to new graph";
            contextMenuStrip1AddNewGraph.Click += MenuAddRowToNewGraphClick;

            // contextMenuStrip1RemoveFromCurrentGraph
            contextMenuStrip1RemoveFromCurrentGraph.Name = "contextMenuStrip1RemoveFromCurrentGraph";
            contextMenuStrip1RemoveFromCurrentGraph.Size = new System.Drawing.Size(395, 22);
            contextMenuStrip1RemoveFromCurrentGraph.Text = "Remove selected variable from current graph";
            contextMenuStrip1RemoveFromCurrentGraph.Click += MenuDeleteSelectedPlotsClick;

            // contextMenuStrip1AddMultipleCurrent
            contextMenuStrip1AddMultipleCurrent.Name = "contextMenuStrip1AddMultipleCurrent";
            contextMenuStrip1AddMultipleCurrent.Size = new System.Drawing.Size(395, 22);
            contextMenuStrip1AddMultipleCurrent.Text = "Add selected variable(s) to current graph for each dataset.";
            contextMenuStrip1AddMultipleCurrent.Click += MenuMultiplePlotsOnCurrentGraphClick;

            // contextMenuStrip1AddMultipleNew
            contextMenuStrip1AddMultipleNew.Name = "contextMenuStrip1AddMultipleNew";
            contextMenuStrip1AddMultipleNew.Size = new System.Drawing.Size(395, 22);
            contextMenuStrip1AddMultipleNew.Text = "Add selected variable(s) to new graph for all datasets.";
            contextMenuStrip1AddMultipleNew.Click += MenuMultiplePlotsOnNewGraphClick;

            // contextMenuStrip1RemoveMultiple
            contextMenuStrip1RemoveMultiple.Name = "contextMenuStrip1RemoveMultiple";
            contextMenuStrip1RemoveMultiple.Size = new System.Drawing.Size(395, 22);
            contextMenuStrip1RemoveMultiple.Text = "Remove selected variables from current graph for all datasets";
            contextMenuStrip1RemoveMultiple.Click += MenuDeleteSelectedRowsMultipleDataSetsClick;

            // contextMenuStrip1AddCompositeVariable
            contextMenuStrip1AddCompositeVariable.Name = "contextMenuStrip1AddCompositeVariable";
            contextMenuStrip1AddCompositeVariable.Size = new System.Drawing.Size(395, 22);
            contextMenuStrip1AddCompositeVariable.Text = "Generate a composite plot";
            contextMenuStrip1AddCompositeVariable.Click += MenuAddCompositeVariableClick;

            // contextMenuStrip1DeleteVariables
            contextMenuStrip1DeleteVariables.Name = "contextMenuStrip1DeleteVariables";
            contextMenuStrip1DeleteVariables.Size = new System.Drawing.Size(395, 22);
            contextMenuStrip1DeleteVariables.Text = "Remove selected variables from the grid";
            contextMenuStrip1DeleteVariables.Click += MenuDeleteSelectedVariablesClick;
            _contextMenuStrip1.Name = "_contextMenuStrip1";
            ((ISupportInitialize)this).EndInit();
            _contextMenuStrip1.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion Component Dispose and Initalization Code
    }
}
