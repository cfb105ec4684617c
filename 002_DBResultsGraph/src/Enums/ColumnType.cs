/*
 * Lists the grid's sortable columns. VariableComparer casts each value to an int and uses it as a
 * DataGridView column index, so the order here must match the grid's column order.
 */
namespace DBResultsGraph.Enums
{
    public enum ColumnType
    {
        Tick,
        ReportType,
        Area,
        Schedule,
        DisplayUnits,
        Units,
        Count
    }
}
