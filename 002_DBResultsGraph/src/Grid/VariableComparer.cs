/*
 * Sorts VariableColumns rows by one chosen column, ascending or descending. GetSortOrder flips the
 * clicked column's header glyph and returns the new direction as the same SortOrder type the
 * constructor takes. Compare switches on the stored column. Text columns use ordinal string
 * comparison, and the Tick column orders rows by whether a selection bitmap is present.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DBResultsGraph.Enums;

namespace DBResultsGraph.Grid
{
    public class VariableComparer : IComparer<VariableColumns>
    {
        private readonly ColumnType _column;
        private readonly SortOrder _sortOrder;

        public VariableComparer(ColumnType column, SortOrder sortOrder)
        {
            _column = column;
            _sortOrder = sortOrder;
        }

        /// <summary>
        /// None and Descending are treated alike, so the first click on an unsorted column gives
        /// Ascending and the next gives Descending. The glyph on the grid is updated before the
        /// direction is returned.
        /// </summary>
        public static SortOrder GetSortOrder(DataGridView dgv, ColumnType columnIndex)
        {
            if (dgv.Columns[(int)columnIndex].HeaderCell.SortGlyphDirection == SortOrder.None ||
                dgv.Columns[(int)columnIndex].HeaderCell.SortGlyphDirection == SortOrder.Descending)
            {
                dgv.Columns[(int) columnIndex].HeaderCell.SortGlyphDirection = SortOrder.Ascending;
                return SortOrder.Ascending;
            }
            dgv.Columns[(int) columnIndex].HeaderCell.SortGlyphDirection = SortOrder.Descending;
            return SortOrder.Descending;
        }

        public int Compare(VariableColumns v1, VariableColumns v2)
        {
            // A null argument compares as equal instead of throwing.
            if (v1 == null || v2 == null)
            {
                return 0;
            }

            var isAscending = _sortOrder == SortOrder.Ascending;

            switch (_column)
            {
                case ColumnType.Tick:
                    // Descending swaps the operands instead of negating the result. Ascending puts
                    // rows that have a bitmap first (-1), and descending puts them last.
                    return isAscending ? v1.CompareTo(v2.Selected) : v2.CompareTo(v1.Selected);

                case ColumnType.ReportType:
                    // Ordinal comparison is case-sensitive and ignores culture, so "Zone" sorts
                    // before "area" because 'Z' (0x5A) is below 'a' (0x61).
                    return isAscending 
                        ? string.Compare(v1.ReportType, v2.ReportType, StringComparison.Ordinal) 
                        : string.Compare(v2.ReportType, v1.ReportType, StringComparison.Ordinal);
             
                case ColumnType.Area:
                    return isAscending 
                        ? string.Compare(v1.Area, v2.Area, StringComparison.Ordinal) 
                        : string.Compare(v2.Area, v1.Area, StringComparison.Ordinal);

                case ColumnType.Schedule:
                    return isAscending
                        ? string.Compare(v1.Schedule, v2.Schedule, StringComparison.Ordinal)
                        : string.Compare(v2.Schedule, v1.Schedule, StringComparison.Ordinal);

                case ColumnType.DisplayUnits:
                    return isAscending
                        ? string.Compare(v1.DisplayUnits, v2.DisplayUnits, StringComparison.Ordinal)
                        : string.Compare(v2.DisplayUnits, v1.DisplayUnits, StringComparison.Ordinal);

                case ColumnType.Units:
                    return isAscending
                        ? string.Compare(v1.Units, v2.Units, StringComparison.Ordinal)
                        : string.Compare(v2.Units, v1.Units, StringComparison.Ordinal);

                // Count, or any other value, makes every pair compare equal, so the order is left
                // unchanged.
                default:
                    return 0;
            }
        }
    }
}
