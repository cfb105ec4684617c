// Stand-in for the Gigasoft ProEssentials chart library, which cannot be had from any package
// registry. Written from what this project's callers (002_DBResultsGraph) need: the property
// objects of the Pesgo chart and the indexed collections behind them.
//
// Shape rules that come from 002's ExtensionMethods.BackupClass/RestoreClass, which walk public
// properties by reflection: indexed values live in collection types behind get-only properties
// (skipped by the walk), nested property objects are settable and never null (the walk recurses
// into them and restores them in place), and the table annotation object is named
// SGraphTableAnnotationItems (its Location is not restored).
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Gigasoft.ProEssentials.Enums;

namespace Gigasoft.ProEssentials
{
    /// <summary>Sparse int-indexed values; unset indices read as the default.</summary>
    public sealed class OneDimensionalArray<T>
    {
        private readonly Dictionary<int, T> _items = new Dictionary<int, T>();

        public T this[int index]
        {
            get => _items.TryGetValue(index, out var v) ? v : default;
            set => _items[index] = value;
        }

        public void Clear() => _items.Clear();

        internal IEnumerable<int> Indices => _items.Keys.OrderBy(k => k);
    }

    /// <summary>Sparse [i, j]-indexed values; unset cells read as the default.</summary>
    public sealed class TwoDimensionalArray<T>
    {
        private readonly Dictionary<(int, int), T> _items = new Dictionary<(int, int), T>();

        public T this[int i, int j]
        {
            get => _items.TryGetValue((i, j), out var v) ? v : default;
            set => _items[(i, j)] = value;
        }
    }

    /// <summary>Settings the chart keeps for each Y axis (chosen by PeGrid.WorkingAxis).</summary>
    internal sealed class AxisState
    {
        public ManualScaleControl ScaleY, ScaleRY;
        public double MinY, MaxY, MinRY, MaxRY;
        public Color YColor, RYColor;
        public string YLabel = "", RYLabel = "";
        public ShowAxis ShowY;
    }

    // ---- PeAnnotation -------------------------------------------------------------------------

    public class AnnotationItems
    {
        public bool InFront { get; set; }
        public bool Show { get; set; }
        public LineAnnotationItems Line { get; set; } = new LineAnnotationItems();
        public SGraphTableAnnotationItems Table { get; set; } = new SGraphTableAnnotationItems();
    }

    public class LineAnnotationItems
    {
        public string TopMargin { get; set; } = "";
        public OneDimensionalArray<double> XAxis { get; } = new OneDimensionalArray<double>();
        public OneDimensionalArray<string> XAxisText { get; } = new OneDimensionalArray<string>();
        public OneDimensionalArray<Color> XAxisColor { get; } = new OneDimensionalArray<Color>();
        public OneDimensionalArray<LineAnnotationType> XAxisType { get; } = new OneDimensionalArray<LineAnnotationType>();
    }

    /// <summary>One table annotation; the table object shows the one picked by Working.</summary>
    internal sealed class TableState
    {
        public bool Show, FontSizeFixed, HasX, HasY;
        public int Rows, Columns, HeaderRows, TextSize = 100, X, Y;
        public TABorder Border;
        public Color BackColor, ForeColor;
        public string Font = "Arial";
        public SGraphTALocation Location;
        public SGraphTAAxisLocation AxisLocation;
        public TAMoveable Moveable;
        public readonly TwoDimensionalArray<string> Text = new TwoDimensionalArray<string>();
        public readonly TwoDimensionalArray<bool> Bold = new TwoDimensionalArray<bool>();
        public readonly TwoDimensionalArray<Color> Color = new TwoDimensionalArray<Color>();
        public readonly TwoDimensionalArray<TAJustification> Justification = new TwoDimensionalArray<TAJustification>();
        public readonly TwoDimensionalArray<LegendAnnotationType> Type = new TwoDimensionalArray<LegendAnnotationType>();
        public readonly TwoDimensionalArray<bool> HotSpot = new TwoDimensionalArray<bool>();
        /// <summary>Where the last layout put the table.</summary>
        public Rectangle LastRect;
    }

    /// <summary>Table annotations, addressed through Working; X/Y pin a table to a pixel position.</summary>
    public class SGraphTableAnnotationItems
    {
        private readonly SortedDictionary<int, TableState> _tables = new SortedDictionary<int, TableState>();
        private int _working;

        internal IEnumerable<KeyValuePair<int, TableState>> All => _tables;

        private TableState Cur
        {
            get
            {
                if (!_tables.TryGetValue(_working, out var t)) _tables[_working] = t = new TableState();
                return t;
            }
        }

        public int Working
        {
            get => _working;
            set => _working = value;
        }

        public bool Show
        {
            get => Cur.Show;
            set => Cur.Show = value;
        }

        public int Rows
        {
            get => Cur.Rows;
            set => Cur.Rows = value;
        }

        public int Columns
        {
            get => Cur.Columns;
            set => Cur.Columns = value;
        }

        public int HeaderRows
        {
            get => Cur.HeaderRows;
            set => Cur.HeaderRows = value;
        }

        public TABorder Border
        {
            get => Cur.Border;
            set => Cur.Border = value;
        }

        public Color BackColor
        {
            get => Cur.BackColor;
            set => Cur.BackColor = value;
        }

        public Color ForeColor
        {
            get => Cur.ForeColor;
            set => Cur.ForeColor = value;
        }

        public string Font
        {
            get => Cur.Font;
            set => Cur.Font = value;
        }

        public int TextSize
        {
            get => Cur.TextSize;
            set => Cur.TextSize = value;
        }

        public bool FontSizeFixed
        {
            get => Cur.FontSizeFixed;
            set => Cur.FontSizeFixed = value;
        }

        public SGraphTALocation Location
        {
            get => Cur.Location;
            set => Cur.Location = value;
        }

        public SGraphTAAxisLocation AxisLocation
        {
            get => Cur.AxisLocation;
            set => Cur.AxisLocation = value;
        }

        public TAMoveable Moveable
        {
            get => Cur.Moveable;
            set => Cur.Moveable = value;
        }

        public int X
        {
            get => Cur.X;
            set
            {
                Cur.X = value;
                Cur.HasX = true;
            }
        }

        public int Y
        {
            get => Cur.Y;
            set
            {
                Cur.Y = value;
                Cur.HasY = true;
            }
        }

        public TwoDimensionalArray<string> Text => Cur.Text;
        public TwoDimensionalArray<bool> Bold => Cur.Bold;
        public TwoDimensionalArray<Color> Color => Cur.Color;
        public TwoDimensionalArray<TAJustification> Justification => Cur.Justification;
        public TwoDimensionalArray<LegendAnnotationType> Type => Cur.Type;
        public TwoDimensionalArray<bool> HotSpot => Cur.HotSpot;

        /// <summary>The working table's rectangle as last laid out.</summary>
        public Rectangle GetRectTA() => Cur.LastRect;
    }

    // ---- PeColor, PeConfigure, PeFont, PeLegend, PeSpecial, PeData, PeString --------------------

    public class ColorItems
    {
        private readonly Pesgo _owner;
        internal ColorItems(Pesgo owner)
        {
            _owner = owner;
        }

        public OneDimensionalArray<Color> SubsetColors { get; } = new OneDimensionalArray<Color>();
        public TwoDimensionalArray<Color> PointColors { get; } = new TwoDimensionalArray<Color>();
        public Color GraphBackground { get; set; } = Color.White;
        public Color Desk { get; set; } = Color.White;
        /// <summary>Colour of the working axis when it is a left axis.</summary>
        public Color YAxis
        {
            get => _owner.CurrentAxis.YColor;
            set => _owner.CurrentAxis.YColor = value;
        }

        /// <summary>Colour of the working axis when it is a right axis.</summary>
        public Color RYAxis
        {
            get => _owner.CurrentAxis.RYColor;
            set => _owner.CurrentAxis.RYColor = value;
        }

        public bool BitmapGradientMode { get; set; }
        public QuickStyle QuickStyle { get; set; }
        public ViewingStyle ViewingStyle { get; set; }
    }

    public class ConfigureItems
    {
        public bool PrepareImages { get; set; }
        public bool AntiAliasGraphics { get; set; }
        public bool AntiAliasText { get; set; }
        public TextShadows TextShadows { get; set; }
        public RenderEngine RenderEngine { get; set; }
        public TABorder BorderTypes { get; set; }
        /// <summary>Extra pixels kept free left of the graph.</summary>
        public int ImageAdjustLeft { get; set; }
    }

    public class FontItems
    {
        public bool Fixed { get; set; }
        public FontSize FontSize { get; set; }
        public int GraphAnnotationTextSize { get; set; } = 100;
        public TitleFontItems MainTitle { get; set; } = new TitleFontItems { Bold = true };
        public TitleFontItems SubTitle { get; set; } = new TitleFontItems();
        public TitleFontItems Label { get; set; } = new TitleFontItems();
    }

    public class TitleFontItems
    {
        public string Font { get; set; } = "Arial";
        public bool Bold { get; set; }
    }

    public class LegendItems
    {
        public OneDimensionalArray<int> SubsetsToLegend { get; } = new OneDimensionalArray<int>();
        public bool Show { get; set; } = true;
        public bool SimplePoint { get; set; }
        public bool SimpleLine { get; set; }
        public LegendStyle Style { get; set; }
    }

    public class SpecialItems
    {
        internal SpecialItems(System.IntPtr hObject)
        {
            HObject = hObject;
        }

        public int DpiX { get; set; }
        public int DpiY { get; set; }
        /// <summary>The chart's handle, as taken by Api.PEvsetW.</summary>
        public System.IntPtr HObject { get; }
    }

    public class DataItems
    {
        public bool DateTimeMode { get; set; }
        public bool SpecialDateTimeMode { get; set; }
        public bool UsingXDataii { get; set; }
        public bool UsingYDataii { get; set; }
        public int Subsets { get; set; }
        public int Points { get; set; }
        public int SpeedBoost { get; set; }
        public int ScaleForYData { get; set; }
        public int ScaleForRYData { get; set; }
        /// <summary>Y values equal to this are not drawn.</summary>
        public double NullDataValue { get; set; } = double.MinValue;
    }

    public class StringItems
    {
        private readonly Pesgo _owner;
        internal StringItems(Pesgo owner)
        {
            _owner = owner;
        }

        public string MainTitle { get; set; } = "";
        public string SubTitle { get; set; } = "";
        public string XAxisLabel { get; set; } = "";
        public string YAxisLabel
        {
            get => _owner.CurrentAxis.YLabel;
            set => _owner.CurrentAxis.YLabel = value;
        }

        public string RYAxisLabel
        {
            get => _owner.CurrentAxis.RYLabel;
            set => _owner.CurrentAxis.RYLabel = value;
        }

        public OneDimensionalArray<string> SubsetLabels { get; } = new OneDimensionalArray<string>();
    }

    // ---- PeGrid ---------------------------------------------------------------------------------

    public class GridItems
    {
        internal GridItems(Pesgo owner)
        {
            Configure = new GridConfigureItems(owner);
            Option = new GridOptionItems(owner);
        }

        public GridLineControl LineControl { get; set; }
        public GridStyle Style { get; set; }
        /// <summary>Axis that per-axis settings and GetRectAxis refer to.</summary>
        public int WorkingAxis { get; set; }
        /// <summary>Number of subsets on each axis, axis after axis.</summary>
        public OneDimensionalArray<int> MultiAxesSubsets { get; } = new OneDimensionalArray<int>();
        /// <summary>Number of axes sharing each stacked graph area.</summary>
        public OneDimensionalArray<int> OverlapMultiAxes { get; } = new OneDimensionalArray<int>();
        /// <summary>Share of the height of each stacked graph area.</summary>
        public OneDimensionalArray<float> MultiAxesProportions { get; } = new OneDimensionalArray<float>();
        public GridConfigureItems Configure { get; set; }
        public GridOptionItems Option { get; set; }
        public ZoomItems Zoom { get; set; } = new ZoomItems();
    }

    /// <summary>Scales; the Y/RY ones belong to the working axis, the X ones to the chart.</summary>
    public class GridConfigureItems
    {
        private readonly Pesgo _owner;
        internal GridConfigureItems(Pesgo owner)
        {
            _owner = owner;
        }

        public double ManualMinX { get; set; }
        public double ManualMaxX { get; set; }
        public ManualScaleControl ManualScaleControlX { get; set; }
        public double ManualMinY
        {
            get => _owner.CurrentAxis.MinY;
            set => _owner.CurrentAxis.MinY = value;
        }

        public double ManualMaxY
        {
            get => _owner.CurrentAxis.MaxY;
            set => _owner.CurrentAxis.MaxY = value;
        }

        public ManualScaleControl ManualScaleControlY
        {
            get => _owner.CurrentAxis.ScaleY;
            set => _owner.CurrentAxis.ScaleY = value;
        }

        public double ManualMinRY
        {
            get => _owner.CurrentAxis.MinRY;
            set => _owner.CurrentAxis.MinRY = value;
        }

        public double ManualMaxRY
        {
            get => _owner.CurrentAxis.MaxRY;
            set => _owner.CurrentAxis.MaxRY = value;
        }

        public ManualScaleControl ManualScaleControlRY
        {
            get => _owner.CurrentAxis.ScaleRY;
            set => _owner.CurrentAxis.ScaleRY = value;
        }

        public bool XAxisWholeNumbers { get; set; }
        public bool AutoPadBeyondZeroY { get; set; }
        public int AutoMinMaxPaddingX { get; set; }
    }

    public class GridOptionItems
    {
        private readonly Pesgo _owner;
        internal GridOptionItems(Pesgo owner)
        {
            _owner = owner;
        }

        public DayLabelType DayLabelType { get; set; }
        public bool DayLightSavings { get; set; }
        public YearLabelType YearLabelType { get; set; }
        public YearMonthDayPrompt YearMonthDayPrompt { get; set; }
        /// <summary>When set, X axis numbers go through the PeCustomGridNumber event.</summary>
        public bool CustomGridNumbersX { get; set; }
        public ShowAxis ShowXAxis { get; set; }
        /// <summary>Per working axis.</summary>
        public ShowAxis ShowYAxis
        {
            get => _owner.CurrentAxis.ShowY;
            set => _owner.CurrentAxis.ShowY = value;
        }

        public MultiAxisStyle MultiAxisStyle { get; set; }
        public MultiAxesSeparators MultiAxesSeparators { get; set; }
        public bool YAxisVertGridNumbers { get; set; }
        public bool VgnAxisLabelLocation { get; set; }
    }

    /// <summary>Horizontal zoom: while Mode is set, the X scale runs MinX..MaxX.</summary>
    public class ZoomItems
    {
        public bool Mode { get; set; }
        public double MinX { get; set; }
        public double MaxX { get; set; }
        public double MinY { get; set; }
        public double MaxY { get; set; }
    }

    // ---- PePlot ---------------------------------------------------------------------------------

    public class PlotItems
    {
        public OneDimensionalArray<SGraphPlottingMethods> Methods { get; } = new OneDimensionalArray<SGraphPlottingMethods>();
        public OneDimensionalArray<LineType> SubsetLineTypes { get; } = new OneDimensionalArray<LineType>();
        public OneDimensionalArray<PointType> SubsetPointTypes { get; } = new OneDimensionalArray<PointType>();
        public OneDimensionalArray<int> SubsetForPointColors { get; } = new OneDimensionalArray<int>();
        public PointSize PointSize { get; set; }
        public bool MarkDataPoints { get; set; }
        public DataShadows DataShadows { get; set; }
        public PlotOptionItems Option { get; set; } = new PlotOptionItems();
        public ZoomWindowItems ZoomWindow { get; set; } = new ZoomWindowItems();
    }

    public class PlotOptionItems
    {
        /// <summary>Bar width in X data units; 0 fits the bars to the point spacing.</summary>
        public double BarWidth { get; set; }
        public bool GraphDataLabels { get; set; }
        public bool NullDataGaps { get; set; }
        public bool LineShadows { get; set; }
        public int GradientBars { get; set; }
    }

    public class ZoomWindowItems
    {
        public bool Show { get; set; }
        public bool ShowXAxis { get; set; }
        public float Height { get; set; }
        public OneDimensionalArray<bool> SubsetsToShow { get; } = new OneDimensionalArray<bool>();
    }

    // ---- PeUserInterface ------------------------------------------------------------------------

    public class UserInterfaceItems
    {
        internal UserInterfaceItems(Pesgo owner)
        {
            Cursor = new CursorItems(owner);
        }

        public AllowItems Allow { get; set; } = new AllowItems();
        public HotSpotItems HotSpot { get; set; } = new HotSpotItems();
        public MenuItems Menu { get; set; } = new MenuItems();
        public DialogItems Dialog { get; set; } = new DialogItems();
        public ScrollbarItems Scrollbar { get; set; } = new ScrollbarItems();
        public CursorItems Cursor { get; set; }
    }

    public class AllowItems
    {
        public bool MultiAxesSizing { get; set; }
        public bool FocalRect { get; set; }
        public AllowZooming Zooming { get; set; }
    }

    public class HotSpotItems
    {
        public bool Data { get; set; }
        public HotSpotSize Size { get; set; }
    }

    public class MenuItems
    {
        public MenuControl IncludeDataLabels { get; set; }
        public MenuControl ShowLegend { get; set; }
        public MenuControl DataPrecision { get; set; }
        public MenuControl DataShadow { get; set; }
        public MenuControl MarkDataPoints { get; set; }
        public MenuControl UndoZoom { get; set; }
        public MenuControl PlotMethod { get; set; }
        public MenuControl ViewingStyle { get; set; }
        public bool AnnotationControl { get; set; }
        /// <summary>"title|item1|item2|..." gives a submenu; text without '|' a plain item; "|" a separator.</summary>
        public OneDimensionalArray<string> CustomMenuText { get; } = new OneDimensionalArray<string>();
        public OneDimensionalArray<CustomMenuLocation> CustomMenuLocation { get; } = new OneDimensionalArray<CustomMenuLocation>();
    }

    public class DialogItems
    {
        public bool Page1 { get; set; } = true;
        public bool Page2 { get; set; } = true;
        public bool Subsets { get; set; } = true;
        public bool Axis { get; set; } = true;
        public bool Style { get; set; } = true;
    }

    public class ScrollbarItems
    {
        public int CursorPageAmount { get; set; }
        public bool ScrollingHorzZoom { get; set; }
    }

    public class CursorItems
    {
        private readonly Pesgo _owner;
        internal CursorItems(Pesgo owner)
        {
            _owner = owner;
        }

        public int Subset { get; set; }
        public int Point { get; set; }
        public CursorMode Mode { get; set; }
        public bool MouseCursorControl { get; set; }
        public CursorPromptStyle PromptStyle { get; set; }
        public int Hand { get; set; }
        /// <summary>Client position of the last mouse move over the chart.</summary>
        public Point LastMouseMove => _owner.LastMouse;
    }

    // ---- PeFunction -----------------------------------------------------------------------------

    public class FunctionItems
    {
        private readonly Pesgo _owner;
        internal FunctionItems(Pesgo owner)
        {
            _owner = owner;
        }

        /// <summary>Puts every property, the data and the zoom back to their defaults.</summary>
        public void Reset() => _owner.ResetAll();
        public void Reinitialize() => _owner.Invalidate();
        /// <summary>
        /// The width and height are ignored in this stub, which only requests a repaint of the
        /// control; the chart library rebuilds its image at the size given.
        /// </summary>
        public void ResetImage(int width, int height) => _owner.Invalidate();
        /// <summary>
        /// The table index is ignored in this stub and the whole control is invalidated; the chart
        /// library redraws just the table annotation given.
        /// </summary>
        public void DrawTable(int table) => _owner.Invalidate();
        /// <summary>
        /// Empty in this stub, as is SetFallDayLight below, so the month, nth Sunday and hour
        /// passed are dropped; the chart library keeps them as the daylight-saving switch dates it
        /// uses for date-time X axes.
        /// </summary>
        public void SetSpringDayLight(int month, int nthSunday, int hour) { }
        public void SetFallDayLight(int month, int nthSunday, int hour) { }
        /// <summary>Language resources are not part of this stand-in.</summary>
        public void ChangeResoureces(string file, int language, bool a, bool b) { }

        /// <summary>Finds what lies under client point (x, y); read it with GetHotSpotData.</summary>
        public void GetHotSpot(int x, int y) => _owner.FindHotSpot(x, y);
        public Structs.HotSpotData GetHotSpotData() => _owner.HotSpot;

        /// <summary>Rectangle of the graph area that holds PeGrid.WorkingAxis.</summary>
        public Rectangle GetRectAxis() => _owner.AxisRect();
        /// <summary>Rectangle holding all graph areas.</summary>
        public Rectangle GetRectGraph() => _owner.GraphRect();

        public void UndoZoom() => _owner.UndoZoom();
    }
}
