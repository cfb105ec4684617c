/*
 * Tests for the variable grid. Each test runs its body through GraphControlTests.RunSta and builds
 * a form holding a fill-docked panel with a VariableGrid. The grid is bound to a fresh list of
 * three VariableColumns and then driven by calling its protected or private handlers through
 * reflection. The tests check the units shown for each frequency, that the selected row survives
 * sorting, that a right-click on a row header selects that row, and that column widths are written
 * to the user settings file. ShowGrid writes the shared static Settings, so every test starts from
 * SI units with kWh and kW.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DBResultsGraph.Grid;
using DBUtil;
using UtilityClasses;
using Xunit;
using Settings = DBResultsGraph.Entry.Settings;

namespace DBResults.Tests.DBResultsGraph
{
    [Collection("WinForms")]
    public class VariableGridTests
    {
        /// <summary>
        /// Two energy variables in J and one temperature in C, in a fixed order (Heating, Air
        /// Temperature, Electricity). Before a sort, the tests find rows by this list index.
        /// </summary>
        private static List<VariableColumns> Variables() => new List<VariableColumns>
        {
            new VariableColumns("Heating", "Zone 1 [J]", "J"),
            new VariableColumns("Air Temperature", "Zone 1 [C]", "C"),
            new VariableColumns("Electricity", "Building [J]", "J")
        };

        /// <summary>
        /// Sets the static unit settings and builds the grid, then binds the list, shows the form
        /// and pumps pending messages, so rows and layout exist before the caller reads them.
        /// </summary>
        private static VariableGrid ShowGrid(Form form, List<VariableColumns> variables)
        {
            Settings.SelectedUnits = "SI";
            Settings.EnergyUnits = "kWh";
            Settings.PowerUnits = "kW";
            // Hosted on a borderless panel: the grid sizes itself to its parent's outer size.
            var panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            var grid = new VariableGrid();
            panel.Controls.Add(grid);
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.InitializeVariableGrid();
            grid.DataSource = variables;
            form.Show();
            Application.DoEvents();
            return grid;
        }

        private static void ClickHeader(VariableGrid grid, int column)
        {
            // OnColumnHeaderMouseClick is protected on DataGridView, so it is reached through
            // reflection. A row index of -1 marks the header row, and the column argument picks
            // the header that is clicked.
            var click = typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.Instance | BindingFlags.NonPublic);
            click.Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(column, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) });
        }

        [Theory]
        [InlineData(FrequencyType.Hourly, "kW")]
        [InlineData(FrequencyType.Monthly, "kWh")]
        public void GridShowsEnergyVariablesInTheUnitsOfTheFrequency(FrequencyType frequency, string shown)
        {
            GraphControlTests.RunSta(() =>
            {
                using (var form = new Form { ClientSize = new Size(600, 300) })
                {
                    var variables = Variables();
                    var grid = ShowGrid(form, variables);

                    // The energy variable shows as kW for Hourly and kWh for Monthly, and its area
                    // label is rewritten to match. The source Units stays J, and the temperature
                    // row is left unchanged.
                    grid.UpdateFromOptions(frequency);
                    Assert.Equal(shown, variables[0].DisplayUnits);
                    Assert.Equal("Zone 1 [" + shown + "]", variables[0].Area);
                    Assert.Equal("J", variables[0].Units);
                    Assert.Equal("C", variables[1].DisplayUnits);
                    Assert.Equal("Zone 1 [C]", variables[1].Area);

                    // Selecting a cell in row 0 makes Heating the selected variable. SelectedArea
                    // and SelectedUnits report the converted display values, while
                    // SelectedSourceUnits keeps J.
                    grid.CurrentCell = grid.Rows[0].Cells[1];
                    Assert.Equal(new[] { "Heating", "Zone 1 [" + shown + "]", shown, "J" },
                        new[] { grid.SelectedReportType, grid.SelectedArea, grid.SelectedUnits, grid.SelectedSourceUnits });
                }
            });
        }

        [Fact]
        public void SortingKeepsTheSelectedVariableSelected()
        {
            GraphControlTests.RunSta(() =>
            {
                using (var form = new Form { ClientSize = new Size(600, 300) })
                {
                    var variables = Variables();
                    // A non-null Selected image marks Electricity as ticked (plotted). The sort on
                    // column 0 below depends on this.
                    variables[2].Selected = new Bitmap(8, 8);
                    var grid = ShowGrid(form, variables);
                    grid.CurrentCell = grid.Rows[0].Cells[1];

                    // The first click sorts column 1 ascending. The current row follows Heating
                    // from index 0 to index 2 instead of staying at the same index.
                    ClickHeader(grid, 1);
                    Assert.Equal(new[] { "Air Temperature", "Electricity", "Heating" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));
                    Assert.Equal(SortOrder.Ascending, grid.Columns[1].HeaderCell.SortGlyphDirection);
                    Assert.Equal(2, grid.CurrentRow.Index);
                    Assert.Equal("Heating", grid.SelectedReportType);

                    // A second click on the same header reverses the order to descending, which
                    // brings Heating back to row 0.
                    ClickHeader(grid, 1);
                    Assert.Equal("Heating", grid.Rows[0].Cells[1].Value);
                    Assert.Equal(SortOrder.Descending, grid.Columns[1].HeaderCell.SortGlyphDirection);
                    Assert.Equal(0, grid.CurrentRow.Index);

                    // Ticked (plotted) variables sort first.
                    ClickHeader(grid, 0);
                    // After the sort on the tick column, only row 0 (Electricity) reports as
                    // ticked.
                    Assert.Equal("Electricity", grid.Rows[0].Cells[1].Value);
                    Assert.True(grid.RowIsTicked(0));
                    Assert.False(grid.RowIsTicked(1));
                }
            });
        }

        [Fact]
        public void RightClickOnARowHeaderSelectsItsRow()
        {
            GraphControlTests.RunSta(() =>
            {
                using (var form = new Form { ClientSize = new Size(600, 300) })
                {
                    // The handler is private and takes (object, DataGridViewCellMouseEventArgs),
                    // so it is looked up by its exact parameter types. Column -1 is the row
                    // header, and row 2 is Electricity.
                    var grid = ShowGrid(form, Variables());
                    // As the grid's CellMouseDown handler gets a right-click on the row header.
                    typeof(VariableGrid).GetMethod("OnCellMouseDown", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(object), typeof(DataGridViewCellMouseEventArgs) }, null)
                        .Invoke(grid, new object[] { grid, new DataGridViewCellMouseEventArgs(-1, 2, 0, 0, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0)) });
                    Assert.Equal("Electricity", grid.SelectedReportType);
                }
            });
        }

        [Fact]
        public void ColumnWidthsAreKeptInTheUserSettingsFile()
        {
            GraphControlTests.RunSta(() =>
            {
                // GridColumnSizes is shared static state and Save writes it to disk, so the old
                // value is put back and saved again in finally.
                var saved = Settings.GridColumnSizes;
                try
                {
                    using (var form = new Form { ClientSize = new Size(600, 300) })
                    {
                        // Six widths are stored. The file read back below keeps five of them
                        // unchanged, while the second column ends wider than its stored 100 once
                        // the grid lays out in the 600-pixel form.
                        Settings.GridColumnSizes = "30,100,150,60,70,80";
                        ShowGrid(form, Variables());
                        Settings.Save();
                    }
                    // Reading the file through DBUtil.Settings shows that GridColumnSizes is saved
                    // under the key ResultsGridColumnSizes as comma-separated integers.
                    var file = new DBUtil.Settings(Path.Combine(Util.UserApplicationPath, "DBUserSettings.txt"));
                    var widths = file["ResultsGridColumnSizes"].Split(',').Select(int.Parse).ToList();
                    Assert.Equal(new[] { 30, 150, 60, 70, 80 }, widths.Where((w, i) => i != 1));
                    Assert.True(widths[1] > 100);
                }
                finally
                {
                    Settings.GridColumnSizes = saved;
                    Settings.Save();
                }
            });
        }
    }
}
