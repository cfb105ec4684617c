// Stand-in for the Gigasoft ProEssentials chart library, which cannot be had from any package
// registry. Written from what this project's callers (002_DBResultsGraph) need: the Pesgo
// scientific graph control, drawn plainly (polylines/bars per subset, titles, table and line
// annotations), with hot spots, a right-click custom menu, horizontal drag zoom, a crosshair
// moved by the arrow keys or a click, Y axis clicks and dragged Moveable tables; and
// Api.PEvsetW, which hands it the X/Y data.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Gigasoft.ProEssentials.Enums;
using Gigasoft.ProEssentials.EventArg;
using Gigasoft.ProEssentials.Structs;

namespace Gigasoft.ProEssentials
{
    public static class Api
    {
        public const int XData = 3013;
        public const int YData = 3014;

        /// <summary>
        /// Sets the X (3013) or Y (3014) values of the chart whose PeSpecial.HObject is hObject:
        /// count values, subset after subset, PeData.Points per subset. Returns 0 if the handle or
        /// property is unknown.
        /// </summary>
        public static int PEvsetW(IntPtr hObject, int property, double[] data, int count)
        {
            var chart = Pesgo.FromHandle(hObject);
            if (chart == null || data == null || (property != XData && property != YData)) return 0;
            var copy = new double[Math.Max(0, Math.Min(count, data.Length))];
            Array.Copy(data, copy, copy.Length);
            if (property == XData)
                chart.XValues = copy;
            else
                chart.YValues = copy;
            chart.Invalidate();
            return 1;
        }
    }

    public class Pesgo : Control
    {
        // HObject is a per-instance number, not a window handle, so it exists before the window does.
        private static readonly Dictionary<IntPtr, Pesgo> Charts = new Dictionary<IntPtr, Pesgo>();
        private static int _lastId;

        private const int HotSpotRadius = 6;
        private static readonly Color[] Palette =
        {
            Color.RoyalBlue, Color.Firebrick, Color.ForestGreen, Color.DarkOrange, Color.Purple,
            Color.Teal, Color.SaddleBrown, Color.DeepPink, Color.Olive, Color.SlateGray
        };

        private readonly IntPtr _hObject;
        private readonly Dictionary<int, AxisState> _axes = new Dictionary<int, AxisState>();
        private AnnotationItems _annotation;
        private ColorItems _color;
        private ConfigureItems _configure;
        private FontItems _font;
        private LegendItems _legend;
        private SpecialItems _special;
        private DataItems _data;
        private GridItems _grid;
        private PlotItems _plot;
        private StringItems _string;
        private UserInterfaceItems _ui;
        private ContextMenuStrip _menu;
        private int? _dragStartX;
        private int _dragX;
        private TableState _dragTable;
        private int _dragTableIndex;
        private Point _dragTableGrab;
        private bool _dragTableMoved;

        internal double[] XValues = new double[0];
        internal double[] YValues = new double[0];
        internal Point LastMouse;
        internal HotSpotData HotSpot;

        public Pesgo()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            lock (Charts)
            {
                _hObject = new IntPtr(Interlocked.Increment(ref _lastId));
                Charts[_hObject] = this;
            }
            PeFunction = new FunctionItems(this);
            CreateProperties();
        }

        internal static Pesgo FromHandle(IntPtr hObject)
        {
            lock (Charts) return Charts.TryGetValue(hObject, out var chart) ? chart : null;
        }

        public AnnotationItems PeAnnotation => _annotation;
        public ColorItems PeColor => _color;
        public ConfigureItems PeConfigure => _configure;
        public FontItems PeFont => _font;
        public LegendItems PeLegend => _legend;
        public SpecialItems PeSpecial => _special;
        public DataItems PeData => _data;
        public GridItems PeGrid => _grid;
        public PlotItems PePlot => _plot;
        public StringItems PeString => _string;
        public UserInterfaceItems PeUserInterface => _ui;
        public FunctionItems PeFunction { get; }

        public event EventHandler<CustomGridNumberEventArgs> PeCustomGridNumber;
        public event EventHandler<GridNumberEventArgs> PeGridNumber;
        public event EventHandler<YAxisEventArgs> PeYAxis;
        public event EventHandler<YAxisLabelEventArgs> PeYAxisLabel;
        public event EventHandler<TableAnnotationEventArgs> PeTableAnnotation;
        public event EventHandler<CustomMenuEventArgs> PeCustomMenu;
        public event EventHandler<TAMovedEventArgs> PeTAMoved;
        public event EventHandler<EventArg.ScrollEventArgs> PeHorzScroll;
        public event EventHandler<EventArg.ScrollEventArgs> PeVertScroll;
        public event EventHandler PeCustomizeDlg;
        public event EventHandler PeZoomIn;
        public event EventHandler PeZoomOut;
        public event EventHandler PePreCursorMove;
        public event EventHandler PeCursorMoved;

        internal AxisState CurrentAxis => Axis(_grid.WorkingAxis);

        private AxisState Axis(int index)
        {
            if (!_axes.TryGetValue(index, out var a)) _axes[index] = a = new AxisState();
            return a;
        }

        private void CreateProperties()
        {
            _annotation = new AnnotationItems();
            _color = new ColorItems(this);
            _configure = new ConfigureItems();
            _font = new FontItems();
            _legend = new LegendItems();
            _special = new SpecialItems(_hObject);
            _data = new DataItems();
            _grid = new GridItems(this);
            _plot = new PlotItems();
            _string = new StringItems(this);
            _ui = new UserInterfaceItems(this);
        }

        internal void ResetAll()
        {
            CreateProperties();
            _axes.Clear();
            XValues = new double[0];
            YValues = new double[0];
            HotSpot = default;
            _dragStartX = null;
            _dragTable = null;
            Invalidate();
        }

        internal void UndoZoom()
        {
            var zoom = _grid.Zoom;
            var wasZoomed = zoom.Mode;
            zoom.Mode = false;
            zoom.MinX = zoom.MaxX = zoom.MinY = zoom.MaxY = 0;
            Invalidate();
            if (wasZoomed) PeZoomOut?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            lock (Charts) Charts.Remove(_hObject);
            if (disposing) _menu?.Dispose();
            base.Dispose(disposing);
        }

        // ---- data access ------------------------------------------------------------------------

        private int Points => Math.Max(0, _data.Points);

        /// <summary>Subsets to draw: PeData.Subsets, or as many as the Y data holds.</summary>
        private int Subsets => _data.Subsets > 0 ? _data.Subsets : (Points > 0 ? YValues.Length / Points : 0);

        private double X(int s, int p)
        {
            var i = s * Points + p;
            if (i < XValues.Length) return XValues[i];
            return p < XValues.Length ? XValues[p] : p + 1;
        }

        private bool TryY(int s, int p, out double y)
        {
            var i = s * Points + p;
            y = i < YValues.Length ? YValues[i] : double.NaN;
            return !double.IsNaN(y) && !double.IsInfinity(y) && y != _data.NullDataValue &&
                   y != double.MinValue && y != double.MaxValue;
        }

        private bool IsBar(int s) =>
            ((int)_plot.Methods[s] & ~(int)SGraphPlottingMethods.Pres4) == (int)SGraphPlottingMethods.Bar;

        private Color SubsetColor(int s)
        {
            var c = _color.SubsetColors[s];
            return c.IsEmpty ? Palette[s % Palette.Length] : c;
        }

        // ---- layout -----------------------------------------------------------------------------

        private sealed class AxisGeom
        {
            public int Index, First, Count, Group, Slot;
            public Rectangle Rect;
            public double MinY, MaxY;
        }

        private sealed class Geom
        {
            public Rectangle Graph;
            public readonly List<Rectangle> Groups = new List<Rectangle>();
            public readonly List<AxisGeom> Axes = new List<AxisGeom>();
            public double MinX, MaxX;
            public int TitleHeight, SubTitleHeight;

            public float SX(double x) => Clamp(Graph.Left + (x - MinX) / (MaxX - MinX) * Graph.Width);
            public double DataX(int px) => MinX + (px - Graph.Left) * (MaxX - MinX) / Math.Max(1, Graph.Width);
            public static float SY(AxisGeom a, double y) => Clamp(a.Rect.Bottom - (y - a.MinY) / (a.MaxY - a.MinY) * a.Rect.Height);
            private static float Clamp(double v) => (float)Math.Max(-1e6, Math.Min(1e6, v));
            public AxisGeom AxisOf(int s) => Axes.FirstOrDefault(a => s >= a.First && s < a.First + a.Count);
        }

        private Font TitleFont(bool main)
        {
            var f = main ? _font.MainTitle : _font.SubTitle;
            return new Font(string.IsNullOrEmpty(f.Font) ? "Arial" : f.Font, main ? 12f : 9.5f, f.Bold ? FontStyle.Bold : FontStyle.Regular);
        }

        private Geom Measure()
        {
            var geo = new Geom();
            using (var f = TitleFont(true))
                geo.TitleHeight = string.IsNullOrEmpty(_string.MainTitle) ? 0 : TextRenderer.MeasureText(_string.MainTitle, f).Height;
            using (var f = TitleFont(false))
                geo.SubTitleHeight = string.IsNullOrEmpty(_string.SubTitle) ? 0 : TextRenderer.MeasureText(_string.SubTitle, f).Height;

            // Axes: PeGrid.MultiAxesSubsets subsets on each, until all subsets are placed.
            var subsets = Subsets;
            var counts = new List<int>();
            for (var sum = 0; sum < subsets;)
            {
                var c = _grid.MultiAxesSubsets[counts.Count];
                if (c <= 0) c = subsets - sum;
                counts.Add(c);
                sum += c;
            }
            if (counts.Count == 0) counts.Add(0);

            // Graph areas: PeGrid.OverlapMultiAxes axes share each one (1 when unset).
            var groups = new List<int>();
            for (var a = 0; a < counts.Count;)
            {
                var n = Math.Max(1, Math.Min(_grid.OverlapMultiAxes[groups.Count], counts.Count - a));
                groups.Add(n);
                a += n;
            }

            var left = 60 + Math.Max(0, _configure.ImageAdjustLeft);
            var right = groups.Any(n => n > 1) ? 60 : 15;
            var top = 6 + geo.TitleHeight + geo.SubTitleHeight + 4;
            var bottom = _grid.Option.ShowXAxis == ShowAxis.Empty ? 10 : 28;
            geo.Graph = new Rectangle(left, top, Math.Max(20, Width - left - right), Math.Max(20, Height - top - bottom));

            // Heights by PeGrid.MultiAxesProportions; unset shares split what is left.
            var props = Enumerable.Range(0, groups.Count).Select(g => Math.Max(0f, _grid.MultiAxesProportions[g])).ToArray();
            var setSum = props.Sum();
            var unset = props.Count(p => p <= 0);
            for (var g = 0; g < props.Length; g++)
                if (props[g] <= 0) props[g] = setSum > 0 ? Math.Max(0.05f, (1 - setSum) / unset) : 1f;
            var total = props.Sum();
            const int gap = 6;
            var avail = geo.Graph.Height - gap * (groups.Count - 1);
            var y = (double)geo.Graph.Top;
            for (var g = 0; g < groups.Count; g++)
            {
                var h = avail * props[g] / total;
                geo.Groups.Add(new Rectangle(geo.Graph.Left, (int)y, geo.Graph.Width, Math.Max(1, (int)h)));
                y += h + gap;
            }

            var axis = 0;
            var first = 0;
            for (var g = 0; g < groups.Count; g++)
                for (var k = 0; k < groups[g]; k++, axis++)
                {
                    geo.Axes.Add(new AxisGeom { Index = axis, First = first, Count = counts[axis], Group = g, Slot = k, Rect = geo.Groups[g] });
                    first += counts[axis];
                }

            MeasureX(geo);
            foreach (var a in geo.Axes) MeasureY(geo, a);
            return geo;
        }

        private void MeasureX(Geom geo)
        {
            var zoom = _grid.Zoom;
            var cfg = _grid.Configure;
            if (zoom.Mode && zoom.MaxX > zoom.MinX)
            {
                geo.MinX = zoom.MinX;
                geo.MaxX = zoom.MaxX;
                return;
            }
            if (cfg.ManualScaleControlX == ManualScaleControl.MinMax && cfg.ManualMaxX > cfg.ManualMinX)
            {
                geo.MinX = cfg.ManualMinX;
                geo.MaxX = cfg.ManualMaxX;
                return;
            }
            double lo = double.MaxValue, hi = double.MinValue;
            var bars = false;
            for (var s = 0; s < Subsets; s++)
            {
                bars |= IsBar(s);
                for (var p = 0; p < Points; p++)
                {
                    if (!TryY(s, p, out _)) continue;
                    var x = X(s, p);
                    lo = Math.Min(lo, x);
                    hi = Math.Max(hi, x);
                }
            }
            if (lo > hi)
            {
                lo = 0;
                hi = 1;
            }
            if (bars)
            {
                var w = BarWidthData(lo, hi) / 2;
                lo -= w;
                hi += w;
            }
            if (hi - lo < 1e-9)
            {
                lo -= 0.5;
                hi += 0.5;
            }
            geo.MinX = lo;
            geo.MaxX = hi;
        }

        private void MeasureY(Geom geo, AxisGeom a)
        {
            var st = Axis(a.Index);
            if (st.ScaleY == ManualScaleControl.MinMax && st.MaxY > st.MinY)
            {
                a.MinY = st.MinY;
                a.MaxY = st.MaxY;
                return;
            }
            if (st.ScaleRY == ManualScaleControl.MinMax && st.MaxRY > st.MinRY)
            {
                a.MinY = st.MinRY;
                a.MaxY = st.MaxRY;
                return;
            }
            double lo = double.MaxValue, hi = double.MinValue;
            var bars = false;
            for (var s = a.First; s < a.First + a.Count; s++)
            {
                bars |= IsBar(s);
                for (var p = 0; p < Points; p++)
                {
                    if (!TryY(s, p, out var v)) continue;
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
            }
            if (lo > hi)
            {
                lo = 0;
                hi = 1;
            }
            if (bars)
            {
                lo = Math.Min(lo, 0);
                hi = Math.Max(hi, 0);
            }
            if (hi - lo < 1e-12)
            {
                var d = Math.Abs(hi) * 0.1 + 1;
                lo -= d;
                hi += d;
            }
            var pad = (hi - lo) * 0.05;
            a.MinY = bars && lo == 0 ? 0 : lo - pad;
            a.MaxY = hi + pad;
        }

        /// <summary>Bar width in X units: PePlot.Option.BarWidth, or 80% of the closest spacing.</summary>
        private double BarWidthData(double minX, double maxX)
        {
            if (_plot.Option.BarWidth > 0) return _plot.Option.BarWidth;
            var step = double.MaxValue;
            for (var p = 1; p < Points; p++)
            {
                var d = Math.Abs(X(0, p) - X(0, p - 1));
                if (d > 0) step = Math.Min(step, d);
            }
            if (step == double.MaxValue) step = maxX > minX ? (maxX - minX) / 10 : 1;
            return step * 0.8;
        }

        internal Rectangle GraphRect() => Measure().Graph;

        internal Rectangle AxisRect()
        {
            var a = Measure().Axes.FirstOrDefault(x => x.Index == _grid.WorkingAxis);
            return a?.Rect ?? Rectangle.Empty;
        }

        /// <summary>Screen bar of subset s at point p (bars of one axis stand side by side).</summary>
        private RectangleF BarRect(Geom geo, AxisGeom a, int s, double x, double y)
        {
            var barSubsets = Enumerable.Range(a.First, a.Count).Where(IsBar).ToList();
            var n = Math.Max(1, barSubsets.Count);
            var slot = Math.Max(0, barSubsets.IndexOf(s));
            var w = Math.Max(1f, (float)(BarWidthData(geo.MinX, geo.MaxX) / (geo.MaxX - geo.MinX) * geo.Graph.Width));
            var left = geo.SX(x) - w / 2 + slot * w / n;
            var y0 = Geom.SY(a, Math.Max(a.MinY, Math.Min(a.MaxY, 0)));
            var y1 = Geom.SY(a, y);
            return new RectangleF(left, Math.Min(y0, y1), w / n, Math.Max(1f, Math.Abs(y1 - y0)));
        }

        // ---- table annotations ------------------------------------------------------------------

        private sealed class TableBox : IDisposable
        {
            public int Index;
            public TableState T;
            public Rectangle Rect;
            public int[] ColWidths;
            public int RowHeight;
            public Font Font, BoldFont;

            public void Dispose()
            {
                Font.Dispose();
                BoldFont.Dispose();
            }
        }

        /// <summary>
        /// Lays out the shown tables: pinned ones at X/Y, the others stacked from the top of the
        /// graph area named by Location, left or centred by AxisLocation.
        /// </summary>
        private List<TableBox> LayoutTables(Geom geo)
        {
            var boxes = new List<TableBox>();
            var nextY = new Dictionary<(int, int), int>();
            foreach (var kv in _annotation.Table.All)
            {
                var t = kv.Value;
                if (!t.Show || t.Rows <= 0 || t.Columns <= 0) continue;
                var size = 8.25f * (t.TextSize > 0 ? t.TextSize : 100) / 100f;
                var name = string.IsNullOrEmpty(t.Font) ? "Arial" : t.Font;
                var box = new TableBox
                {
                    Index = kv.Key, T = t, ColWidths = new int[t.Columns],
                    Font = new Font(name, size), BoldFont = new Font(name, size, FontStyle.Bold)
                };
                box.RowHeight = box.Font.Height + 3;
                for (var c = 0; c < t.Columns; c++)
                    for (var r = 0; r < t.Rows; r++)
                    {
                        var w = t.Type[r, c] != 0 ? 22 : 0;
                        var text = t.Text[r, c];
                        if (!string.IsNullOrEmpty(text))
                            w += TextRenderer.MeasureText(text, IsBold(t, r, c) ? box.BoldFont : box.Font).Width + 4;
                        box.ColWidths[c] = Math.Max(box.ColWidths[c], w);
                    }
                var width = Math.Max(8, box.ColWidths.Sum() + 4);
                var height = box.RowHeight * t.Rows + 4;

                var loc = (int)t.Location;
                var area = loc >= 1 && loc <= geo.Groups.Count ? geo.Groups[loc - 1] : geo.Graph;
                var centred = ((int)t.AxisLocation & 0xFF) == (int)SGraphTAAxisLocation.FromPlotCenter;
                var key = (loc, centred ? 1 : 0);
                if (!nextY.TryGetValue(key, out var y)) y = area.Top + 3;
                var x = centred ? area.Left + (area.Width - width) / 2 : area.Left + 3;
                if (t.HasX || t.HasY)
                {
                    x = t.X;
                    y = t.Y;
                }
                else nextY[key] = y + height + 2;
                box.Rect = t.LastRect = new Rectangle(x, y, width, height);
                boxes.Add(box);
            }
            return boxes;
        }

        private static bool IsBold(TableState t, int r, int c) => t.Bold[r, c] || r < t.HeaderRows;

        /// <summary>Row and column of the table cell under (x, y), or false.</summary>
        private static bool CellAt(TableBox box, int x, int y, out int row, out int col)
        {
            row = col = -1;
            if (!box.Rect.Contains(x, y)) return false;
            row = Math.Min(box.T.Rows - 1, Math.Max(0, (y - box.Rect.Top - 2) / box.RowHeight));
            var cx = box.Rect.Left + 2;
            for (col = 0; col < box.ColWidths.Length - 1 && x >= cx + box.ColWidths[col]; col++) cx += box.ColWidths[col];
            return true;
        }

        /// <summary>The topmost table hot-spot cell under (x, y).</summary>
        private bool TableHotSpotAt(Geom geo, int x, int y, out int table, out int row)
        {
            table = row = -1;
            var boxes = LayoutTables(geo);
            try
            {
                foreach (var box in Enumerable.Reverse(boxes))
                    if (CellAt(box, x, y, out row, out var col) && box.T.HotSpot[row, col])
                    {
                        table = box.Index;
                        return true;
                    }
                return false;
            }
            finally
            {
                boxes.ForEach(b => b.Dispose());
            }
        }

        // ---- hot spots --------------------------------------------------------------------------

        internal void FindHotSpot(int x, int y)
        {
            var geo = Measure();
            HotSpot = new HotSpotData { Type = HotSpotType.None };
            if (TableHotSpotAt(geo, x, y, out var table, out var row))
            {
                HotSpot = new HotSpotData { Type = HotSpotType.TableAnnotation, Data1 = table, Data2 = row };
                return;
            }
            var best = (double)HotSpotRadius * HotSpotRadius;
            foreach (var a in geo.Axes)
            {
                if (!a.Rect.Contains(x, y)) continue;
                for (var s = a.First; s < a.First + a.Count; s++)
                    for (var p = 0; p < Points; p++)
                    {
                        if (!TryY(s, p, out var v)) continue;
                        var dx = X(s, p);
                        if (dx < geo.MinX || dx > geo.MaxX) continue;
                        double d;
                        if (IsBar(s))
                        {
                            var r = BarRect(geo, a, s, dx, v);
                            d = r.Contains(x, y) ? 0 : Dist2(r.Left + r.Width / 2, v >= 0 ? r.Top : r.Bottom, x, y);
                        }
                        else d = Dist2(geo.SX(dx), Geom.SY(a, v), x, y);
                        if (d > best) continue;
                        best = d;
                        HotSpot = new HotSpotData { Type = HotSpotType.DataPoint, Data1 = s, Data2 = p };
                    }
            }
        }

        private static double Dist2(float px, float py, int x, int y) => (px - x) * (px - x) + (py - y) * (py - y);

        // ---- mouse ------------------------------------------------------------------------------

        // A left press on a shown Moveable table drags the table; elsewhere in the graph it starts a zoom.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            LastMouse = e.Location;
            Focus();
            _dragTable = null;
            if (e.Button == MouseButtons.Left)
                foreach (var kv in _annotation.Table.All.Reverse())
                    if (kv.Value.Show && kv.Value.Moveable != 0 && kv.Value.LastRect.Contains(e.Location))
                    {
                        _dragTable = kv.Value;
                        _dragTableIndex = kv.Key;
                        _dragTableGrab = new Point(e.X - kv.Value.LastRect.X, e.Y - kv.Value.LastRect.Y);
                        _dragTableMoved = false;
                        break;
                    }
            if (_dragTable == null && e.Button == MouseButtons.Left && _ui.Allow.Zooming != 0 && GraphRect().Contains(e.Location))
                _dragStartX = _dragX = e.X;
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            LastMouse = e.Location;
            if (_dragStartX != null)
            {
                _dragX = e.X;
                Invalidate();
            }
            if (_dragTable != null && e.Button == MouseButtons.Left)
            {
                // Moveable Region: the table stays inside the graph.
                var graph = GraphRect();
                var size = _dragTable.LastRect.Size;
                _dragTable.X = Math.Max(graph.Left, Math.Min(graph.Right - size.Width, e.X - _dragTableGrab.X));
                _dragTable.Y = Math.Max(graph.Top, Math.Min(graph.Bottom - size.Height, e.Y - _dragTableGrab.Y));
                _dragTable.HasX = true;
                _dragTable.HasY = true;
                _dragTableMoved = true;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        // WinForms raises MouseClick before MouseUp, so a drag is finished in whichever comes
        // first: the zoom (and PeZoomIn) then happens before 002's MouseClick handler runs. A
        // table drag ends there too, and is no click. With MouseCursorControl on, a click on a
        // data point moves the crosshair to it.
        protected override void OnMouseClick(MouseEventArgs e)
        {
            LastMouse = e.Location;
            if (FinishTableDrag())
                return;
            if (!FinishDrag(e.X) && e.Button == MouseButtons.Left)
            {
                RaiseTableAnnotation(e, false);
                RaiseYAxis(e, false);
                FindHotSpot(e.X, e.Y);
                if (_ui.Cursor.MouseCursorControl && HotSpot.Type == HotSpotType.DataPoint)
                    MoveCursor(HotSpot.Data1, HotSpot.Data2);
            }
            base.OnMouseClick(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                RaiseTableAnnotation(e, true);
                RaiseYAxis(e, true);
            }
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            FinishTableDrag();
            FinishDrag(e.X);
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right) ShowCustomMenu(e.Location);
        }

        /// <summary>Ends a drag; a horizontal drag of a few pixels zooms to it. True if it zoomed.</summary>
        private bool FinishDrag(int x)
        {
            if (_dragStartX == null) return false;
            var start = _dragStartX.Value;
            _dragStartX = null;
            Invalidate();
            if (Math.Abs(x - start) < 5) return false;
            var geo = Measure();
            int Clip(int v) => Math.Max(geo.Graph.Left, Math.Min(geo.Graph.Right, v));
            var zoom = _grid.Zoom;
            zoom.MinX = geo.DataX(Clip(Math.Min(start, x)));
            zoom.MaxX = geo.DataX(Clip(Math.Max(start, x)));
            if (geo.Axes.Count > 0)
            {
                zoom.MinY = geo.Axes[0].MinY;
                zoom.MaxY = geo.Axes[0].MaxY;
            }
            zoom.Mode = true;
            PeZoomIn?.Invoke(this, EventArgs.Empty);
            return true;
        }

        private void RaiseTableAnnotation(MouseEventArgs e, bool doubleClick)
        {
            if (PeTableAnnotation != null && TableHotSpotAt(Measure(), e.X, e.Y, out var table, out var row))
                PeTableAnnotation(this, new TableAnnotationEventArgs(table, row, doubleClick));
        }

        /// <summary>
        /// A click by a Y axis: on the axis line raises PeYAxis, on its numbers PeGridNumber, on
        /// its label PeYAxisLabel.
        /// </summary>
        private void RaiseYAxis(MouseEventArgs e, bool doubleClick)
        {
            foreach (var a in Measure().Axes)
            {
                var d = a.Slot == 0 ? a.Rect.Left - e.X : e.X - a.Rect.Right;
                if (e.Y < a.Rect.Top || e.Y > a.Rect.Bottom || d < -3 || d > 58 + Font.Height || Axis(a.Index).ShowY == ShowAxis.Empty)
                    continue;
                if (d <= 3)
                    PeYAxis?.Invoke(this, new YAxisEventArgs(doubleClick));
                else if (d <= 54)
                    PeGridNumber?.Invoke(this, new GridNumberEventArgs(a.Slot == 0 ? GridNumberType.YAxis : GridNumberType.YAxisRight, doubleClick));
                else
                    PeYAxisLabel?.Invoke(this, new YAxisLabelEventArgs(doubleClick));
                return;
            }
        }

        /// <summary>
        /// Moves the crosshair: PePreCursorMove sees the new place in Cursor.Subset/Point and may
        /// change it, then PeCursorMoved follows.
        /// </summary>
        private void MoveCursor(int subset, int point)
        {
            var cursor = _ui.Cursor;
            if (subset == cursor.Subset && point == cursor.Point)
                return;
            cursor.Subset = subset;
            cursor.Point = point;
            PePreCursorMove?.Invoke(this, EventArgs.Empty);
            Invalidate();
            PeCursorMoved?.Invoke(this, EventArgs.Empty);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            var arrow = keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Up || keyData == Keys.Down;
            return arrow && _ui.Cursor.Mode == CursorMode.DataCross || base.IsInputKey(keyData);
        }

        /// <summary>With the crosshair on, Left/Right move it a point and Up/Down a subset, round the subsets.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            var cursor = _ui.Cursor;
            var subsets = Subsets;
            if (cursor.Mode == CursorMode.DataCross && subsets > 0 && Points > 0)
            {
                var point = cursor.Point + (e.KeyCode == Keys.Right ? 1 : e.KeyCode == Keys.Left ? -1 : 0);
                var subset = cursor.Subset + (e.KeyCode == Keys.Down ? 1 : e.KeyCode == Keys.Up ? -1 : 0);
                MoveCursor((subset % subsets + subsets) % subsets, Math.Max(0, Math.Min(Points - 1, point)));
            }
            base.OnKeyDown(e);
        }

        /// <summary>Ends a drag of a Moveable table; one that moved raises PeTAMoved. True if it moved.</summary>
        private bool FinishTableDrag()
        {
            var moved = _dragTable != null && _dragTableMoved;
            _dragTable = null;
            if (moved)
                PeTAMoved?.Invoke(this, new TAMovedEventArgs(0, _dragTableIndex));
            return moved;
        }

        /// <summary>
        /// Shows PeUserInterface.Menu.CustomMenuText as a context menu: "title|a|b" is a submenu whose
        /// items raise PeCustomMenu with SubmenuIndex = the item's position in the split text
        /// (title 0, so a = 1, b = 2); text without '|' is a plain item raising SubmenuIndex 0; "|"
        /// (all parts empty) is a separator.
        /// </summary>
        private void ShowCustomMenu(Point at)
        {
            if (_menu == null) _menu = new ContextMenuStrip();
            var old = _menu.Items.Cast<ToolStripItem>().ToList();
            _menu.Items.Clear();
            old.ForEach(i => i.Dispose());
            var texts = _ui.Menu.CustomMenuText;
            foreach (var index in texts.Indices)
            {
                var text = texts[index] ?? "";
                var parts = text.Split('|');
                if (parts.All(p => p.Length == 0))
                {
                    if (parts.Length > 1) _menu.Items.Add(new ToolStripSeparator());
                    continue;
                }
                if (parts.Length == 1)
                {
                    _menu.Items.Add(MenuItem(text, 0));
                    continue;
                }
                var sub = new ToolStripMenuItem(parts[0]);
                for (var k = 1; k < parts.Length; k++)
                    sub.DropDownItems.Add(parts[k].Length == 0 ? new ToolStripSeparator() : (ToolStripItem)MenuItem(parts[k], k));
                _menu.Items.Add(sub);
            }
            while (_menu.Items.Count > 0 && _menu.Items[_menu.Items.Count - 1] is ToolStripSeparator)
                _menu.Items.RemoveAt(_menu.Items.Count - 1);
            if (_menu.Items.Count > 0) _menu.Show(this, at);
        }

        private ToolStripMenuItem MenuItem(string text, int submenuIndex)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (s, e) => PeCustomMenu?.Invoke(this, new CustomMenuEventArgs(submenuIndex));
            return item;
        }

        // ---- painting ---------------------------------------------------------------------------

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(_color.Desk.IsEmpty ? Color.White : _color.Desk);
            var geo = Measure();
            g.SmoothingMode = _configure.AntiAliasGraphics ? SmoothingMode.AntiAlias : SmoothingMode.None;

            DrawTitles(g, geo);
            var back = _color.GraphBackground.IsEmpty ? Color.White : _color.GraphBackground;
            using (var brush = new SolidBrush(back))
                foreach (var r in geo.Groups)
                {
                    g.FillRectangle(brush, r);
                    g.DrawRectangle(Pens.Gray, r);
                }
            foreach (var a in geo.Axes) DrawYAxis(g, geo, a);
            DrawXAxis(g, geo);
            foreach (var a in geo.Axes)
            {
                var clip = g.Clip;
                g.SetClip(a.Rect);
                for (var s = a.First; s < a.First + a.Count; s++) DrawSubset(g, geo, a, s);
                g.Clip = clip;
            }
            DrawLineAnnotations(g, geo);
            DrawCrosshair(g, geo);
            DrawTables(g, geo);
            if (_dragStartX != null)
            {
                var x1 = Math.Max(geo.Graph.Left, Math.Min(_dragStartX.Value, _dragX));
                var x2 = Math.Min(geo.Graph.Right, Math.Max(_dragStartX.Value, _dragX));
                using (var brush = new SolidBrush(Color.FromArgb(60, Color.SteelBlue)))
                    g.FillRectangle(brush, x1, geo.Graph.Top, Math.Max(0, x2 - x1), geo.Graph.Height);
            }
            base.OnPaint(e);
        }

        private void DrawTitles(Graphics g, Geom geo)
        {
            var y = 6;
            if (geo.TitleHeight > 0)
                using (var f = TitleFont(true))
                    TextRenderer.DrawText(g, _string.MainTitle, f, new Rectangle(0, y, Width, geo.TitleHeight), Color.Black, TextFormatFlags.HorizontalCenter);
            y += geo.TitleHeight;
            if (geo.SubTitleHeight > 0)
                using (var f = TitleFont(false))
                    TextRenderer.DrawText(g, _string.SubTitle, f, new Rectangle(0, y, Width, geo.SubTitleHeight), Color.Black, TextFormatFlags.HorizontalCenter);
        }

        /// <summary>About five round-numbered ticks covering lo..hi.</summary>
        private static IEnumerable<double> Ticks(double lo, double hi, double minStep = 0)
        {
            var raw = (hi - lo) / 4;
            if (!(raw > 0)) yield break;
            var mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            var step = new[] { 1, 2, 5, 10 }.Select(m => m * mag).First(v => v >= raw);
            step = Math.Max(step, minStep);
            for (var v = Math.Ceiling(lo / step) * step; v <= hi + step * 1e-9; v += step)
                yield return Math.Abs(v) < step * 1e-9 ? 0 : v;
        }

        private void DrawYAxis(Graphics g, Geom geo, AxisGeom a)
        {
            var st = Axis(a.Index);
            var labelColour = a.Slot == 0 ? (st.YColor.IsEmpty ? st.RYColor : st.YColor) : (st.RYColor.IsEmpty ? st.YColor : st.RYColor);
            if (labelColour.IsEmpty) labelColour = Color.Black;
            using (var grid = new Pen(Color.LightGray) { DashStyle = DashStyle.Dot })
                foreach (var v in Ticks(a.MinY, a.MaxY))
                {
                    var y = (int)Geom.SY(a, v);
                    if (a.Slot == 0) g.DrawLine(grid, a.Rect.Left, y, a.Rect.Right, y);
                    if (st.ShowY == ShowAxis.Empty) continue;
                    var text = v.ToString(Math.Abs(a.MaxY - a.MinY) >= 100 ? "N0" : "G4", CultureInfo.CurrentCulture);
                    var r = a.Slot == 0
                        ? new Rectangle(a.Rect.Left - 54, y - 8, 50, 16)
                        : new Rectangle(a.Rect.Right + 4, y - 8, 54, 16);
                    if (_grid.Option.YAxisVertGridNumbers)
                        DrawUpwards(g, text, labelColour, a.Slot == 0 ? a.Rect.Left - 4 - Font.Height : a.Rect.Right + 4, y);
                    else
                        TextRenderer.DrawText(g, text, Font, r, labelColour,
                            (a.Slot == 0 ? TextFormatFlags.Right : TextFormatFlags.Left) | TextFormatFlags.VerticalCenter);
                }
            var unit = a.Slot == 0 ? st.YLabel : st.RYLabel;
            if (st.ShowY == ShowAxis.Empty || string.IsNullOrEmpty(unit)) return;
            var cx = a.Slot == 0 ? a.Rect.Left - 56 - Font.Height : a.Rect.Right + 58 - Font.Height;
            DrawUpwards(g, unit, labelColour, cx, a.Rect.Top + a.Rect.Height / 2f);
        }

        /// <summary>Text reading upwards, centred on y, one line high to the right of x.</summary>
        private void DrawUpwards(Graphics g, string text, Color colour, float x, float y)
        {
            var state = g.Save();
            g.TranslateTransform(x, y);
            g.RotateTransform(-90);
            using (var brush = new SolidBrush(colour))
            using (var format = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString(text, Font, brush, 0, 0, format);
            g.Restore(state);
        }

        private void DrawXAxis(Graphics g, Geom geo)
        {
            var dates = _data.DateTimeMode;
            var minStep = _grid.Configure.XAxisWholeNumbers ? 1 : 0;
            var ticks = dates
                ? Enumerable.Range(0, 5).Select(i => geo.MinX + i * (geo.MaxX - geo.MinX) / 4)
                : Ticks(geo.MinX, geo.MaxX, minStep);
            using (var grid = new Pen(Color.LightGray) { DashStyle = DashStyle.Dot })
                foreach (var x in ticks)
                {
                    var sx = (int)geo.SX(x);
                    if (_grid.LineControl == GridLineControl.Both)
                        foreach (var r in geo.Groups) g.DrawLine(grid, sx, r.Top, sx, r.Bottom);
                    if (_grid.Option.ShowXAxis == ShowAxis.Empty) continue;
                    var text = dates && x > -657435 && x < 2958465
                        ? DateTime.FromOADate(x).ToString(geo.MaxX - geo.MinX < 4 ? "g" : "d", CultureInfo.CurrentCulture)
                        : x.ToString("G6", CultureInfo.CurrentCulture);
                    if (_grid.Option.CustomGridNumbersX && PeCustomGridNumber != null)
                    {
                        var args = new CustomGridNumberEventArgs(x, text, 2);
                        PeCustomGridNumber(this, args);
                        text = args.NumberString ?? "";
                    }
                    TextRenderer.DrawText(g, text, Font, new Rectangle(Math.Max(0, Math.Min(Width - 120, sx - 60)), geo.Graph.Bottom + 4, 120, 16), Color.Black, TextFormatFlags.HorizontalCenter);
                }
        }

        private void DrawSubset(Graphics g, Geom geo, AxisGeom a, int s)
        {
            var colour = SubsetColor(s);
            if (IsBar(s))
            {
                for (var p = 0; p < Points; p++)
                {
                    if (!TryY(s, p, out var v)) continue;
                    var x = X(s, p);
                    if (x < geo.MinX - (geo.MaxX - geo.MinX) || x > geo.MaxX + (geo.MaxX - geo.MinX)) continue;
                    var pc = _color.PointColors[s, p];
                    using (var brush = new SolidBrush(pc.IsEmpty ? colour : pc))
                        g.FillRectangle(brush, BarRect(geo, a, s, x, v));
                }
                return;
            }
            var points = ((int)_plot.Methods[s] & 0xFF) == (int)SGraphPlottingMethods.Point;
            var run = new List<PointF>();
            using (var pen = new Pen(colour, 1.5f))
            using (var brush = new SolidBrush(colour))
            {
                void Flush()
                {
                    if (run.Count > 1 && !points) g.DrawLines(pen, run.ToArray());
                    if (points || _plot.MarkDataPoints || run.Count == 1)
                        foreach (var pt in run) g.FillEllipse(brush, pt.X - 2.5f, pt.Y - 2.5f, 5, 5);
                    run.Clear();
                }
                for (var p = 0; p < Points; p++)
                {
                    if (TryY(s, p, out var v)) run.Add(new PointF(geo.SX(X(s, p)), Geom.SY(a, v)));
                    else Flush();
                }
                Flush();
            }
        }

        private void DrawLineAnnotations(Graphics g, Geom geo)
        {
            if (!_annotation.Show) return;
            var line = _annotation.Line;
            foreach (var i in line.XAxis.Indices)
            {
                var x = line.XAxis[i];
                if (x < geo.MinX || x > geo.MaxX) continue;
                var sx = geo.SX(x);
                var colour = line.XAxisColor[i].IsEmpty ? Color.DarkRed : line.XAxisColor[i];
                using (var pen = new Pen(colour) { DashStyle = line.XAxisType[i] == LineAnnotationType.Dash ? DashStyle.Dash : DashStyle.Solid })
                    g.DrawLine(pen, sx, geo.Graph.Top, sx, geo.Graph.Bottom);
                var text = line.XAxisText[i] ?? "";
                if (text.StartsWith("|") && text.Length >= 2) text = text.Substring(2); // "|H..." style codes
                if (text.Length > 0)
                    TextRenderer.DrawText(g, text, Font, new Point((int)sx + 2, geo.Graph.Top + 2), colour);
            }
        }

        private void DrawCrosshair(Graphics g, Geom geo)
        {
            var cursor = _ui.Cursor;
            if (cursor.Mode != CursorMode.DataCross || cursor.Point < 0 || cursor.Point >= Points) return;
            var a = geo.AxisOf(cursor.Subset);
            if (a == null || !TryY(cursor.Subset, cursor.Point, out var v)) return;
            var sx = geo.SX(X(cursor.Subset, cursor.Point));
            var sy = Geom.SY(a, v);
            g.DrawLine(Pens.DimGray, sx, geo.Graph.Top, sx, geo.Graph.Bottom);
            if (sy >= a.Rect.Top && sy <= a.Rect.Bottom) g.DrawLine(Pens.DimGray, a.Rect.Left, sy, a.Rect.Right, sy);
        }

        private void DrawTables(Graphics g, Geom geo)
        {
            var boxes = LayoutTables(geo);
            foreach (var box in boxes)
            {
                var t = box.T;
                if (!t.BackColor.IsEmpty)
                    using (var brush = new SolidBrush(t.BackColor)) g.FillRectangle(brush, box.Rect);
                if (t.Border != 0) g.DrawRectangle(Pens.DimGray, box.Rect);
                var fore = t.ForeColor.IsEmpty ? Color.Black : t.ForeColor;
                for (var r = 0; r < t.Rows; r++)
                {
                    var x = box.Rect.Left + 2;
                    var y = box.Rect.Top + 2 + r * box.RowHeight;
                    for (var c = 0; c < t.Columns; x += box.ColWidths[c], c++)
                    {
                        var colour = t.Color[r, c].IsEmpty ? fore : t.Color[r, c];
                        var cell = new Rectangle(x, y, box.ColWidths[c], box.RowHeight);
                        if (t.Type[r, c] == LegendAnnotationType.LineAnnotate)
                            using (var pen = new Pen(colour, 2)) g.DrawLine(pen, x + 3, y + box.RowHeight / 2, x + 19, y + box.RowHeight / 2);
                        else if (t.Type[r, c] == LegendAnnotationType.PointAnnotate)
                            using (var brush = new SolidBrush(colour)) g.FillEllipse(brush, x + 8, y + box.RowHeight / 2 - 3, 6, 6);
                        if (t.Type[r, c] != 0)
                        {
                            cell.X += 22;
                            cell.Width -= 22;
                        }
                        var text = t.Text[r, c];
                        if (string.IsNullOrEmpty(text)) continue;
                        var align = t.Justification[r, c] == TAJustification.Center ? TextFormatFlags.HorizontalCenter
                            : t.Justification[r, c] == TAJustification.Right ? TextFormatFlags.Right : TextFormatFlags.Left;
                        TextRenderer.DrawText(g, text, IsBold(t, r, c) ? box.BoldFont : box.Font, cell, colour,
                            align | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                }
                box.Dispose();
            }
        }
    }
}
