/*
 * Event data for a grid cell click, carrying the clicked row index in a settable Row property.
 */
using System;

namespace DBResultsGraph.Grid
{
    public class GridCellClickEventArgs : EventArgs
    {
        /// <summary>
        /// Selected datagridview row
        /// </summary>
        public int Row
        {
            get;
            set;
        }

        public GridCellClickEventArgs()
        {
        }
    }
}
