// Stand-in for the Gigasoft ProEssentials chart library, which cannot be had from any package
// registry. Written from what this project's callers (002_DBResultsGraph) need: the event
// arguments the chart raises and the hot-spot result it hands back.
using System;
using Gigasoft.ProEssentials.Enums;

namespace Gigasoft.ProEssentials.EventArg
{
    /// <summary>Asks for the text of a grid number; the handler may replace NumberString.</summary>
    public class CustomGridNumberEventArgs : EventArgs
    {
        public CustomGridNumberEventArgs(double numberValue, string numberString, int axisType)
        {
            NumberValue = numberValue;
            NumberString = numberString;
            AxisType = axisType;
        }

        public double NumberValue { get; }
        public string NumberString { get; set; }
        /// <summary>2 for the X axis numbers (the only kind this stand-in asks for).</summary>
        public int AxisType { get; }
    }

    public class GridNumberEventArgs : EventArgs
    {
        public GridNumberEventArgs(GridNumberType gridType, bool doubleClick)
        {
            GridType = gridType;
            DoubleClick = doubleClick;
        }

        public GridNumberType GridType { get; }
        public bool DoubleClick { get; }
    }

    public class YAxisEventArgs : EventArgs
    {
        public YAxisEventArgs(bool doubleClick)
        {
            DoubleClick = doubleClick;
        }

        public bool DoubleClick { get; }
    }

    public class YAxisLabelEventArgs : EventArgs
    {
        public YAxisLabelEventArgs(bool doubleClick)
        {
            DoubleClick = doubleClick;
        }

        public bool DoubleClick { get; }
    }

    /// <summary>A hot-spot cell of table annotation WorkingTable was clicked.</summary>
    public class TableAnnotationEventArgs : EventArgs
    {
        public TableAnnotationEventArgs(int workingTable, int rowIndex, bool doubleClick)
        {
            WorkingTable = workingTable;
            RowIndex = rowIndex;
            DoubleClick = doubleClick;
        }

        public int WorkingTable { get; }
        public int RowIndex { get; }
        public bool DoubleClick { get; }
    }

    /// <summary>
    /// A custom menu item was chosen. SubmenuIndex is the position of the item in its
    /// CustomMenuText split at '|' (the title is 0, so items start at 1).
    /// </summary>
    public class CustomMenuEventArgs : EventArgs
    {
        public CustomMenuEventArgs(int submenuIndex)
        {
            SubmenuIndex = submenuIndex;
        }

        public int SubmenuIndex { get; }
    }

    /// <summary>Table annotation tableIndex was moved; movement type 0 is a drag with the mouse.</summary>
    public class TAMovedEventArgs : EventArgs
    {
        public TAMovedEventArgs(int tableMovementType, int tableIndex)
        {
            this.tableMovementType = tableMovementType;
            this.tableIndex = tableIndex;
        }

        public int tableMovementType { get; }
        public int tableIndex { get; }
    }

    public class ScrollEventArgs : EventArgs
    {
    }
}

namespace Gigasoft.ProEssentials.Structs
{
    /// <summary>Result of PeFunction.GetHotSpot: Data1 = subset, Data2 = point for a DataPoint.</summary>
    public struct HotSpotData
    {
        public int Data1;
        public int Data2;
        public HotSpotType Type;
    }
}
