// Stand-in for the Gigasoft ProEssentials chart library, which cannot be had from any package
// registry. Written from what this project's callers (002_DBResultsGraph) need; only the members
// they use are here. Numeric values are this stand-in's own.
namespace Gigasoft.ProEssentials.Enums
{
    public enum LineType
    {
        ThinSolid = 0
    }

    public enum PointType
    {
        DotSolid = 0
    }

    /// <summary>What a table cell shows besides text; 0 means plain text.</summary>
    public enum LegendAnnotationType
    {
        LineAnnotate = 1,
        PointAnnotate = 2
    }

    /// <summary>Area a table annotation is placed in: tabGraphAreaN is the N-th stacked graph.</summary>
    public enum SGraphTALocation
    {
        tabGraphArea1 = 1,
        tabGraphArea2,
        tabGraphArea3,
        tabGraphArea4,
        tabGraphArea5,
        tabGraphArea6
    }

    /// <summary>Low byte is the horizontal anchor; NewRow is a flag added to it.</summary>
    public enum SGraphTAAxisLocation
    {
        FromPlotLeft = 0,
        FromPlotCenter = 1,
        NewRow = 0x100
    }

    public enum DayLabelType
    {
        DateOnly = 0,
        DateAbbreviated = 1
    }

    public enum YearLabelType
    {
        DateOnly = 0
    }

    public enum YearMonthDayPrompt
    {
        YearOnly = 0
    }

    public enum CursorMode
    {
        NoCursor = 0,
        DataCross = 1
    }

    public enum LineAnnotationType
    {
        Dash = 1
    }

    public enum CustomMenuLocation
    {
        Up = 0
    }

    public enum ManualScaleControl
    {
        None = 0,
        MinMax = 3
    }

    public enum GridLineControl
    {
        Both = 0,
        YAxis = 1
    }

    public enum ShowAxis
    {
        All = 0,
        Empty = 1
    }

    /// <summary>Plotting method per subset; Pres4 is a flag or-ed onto the method.</summary>
    public enum SGraphPlottingMethods
    {
        Line = 0,
        Point = 1,
        Bar = 2,
        Pres4 = 0x1000
    }

    public enum PointSize
    {
        Small = 1
    }

    public enum TAJustification
    {
        Center = 1,
        Right = 2
    }

    public enum TABorder
    {
        Flat = 1,
        Shadow = 2
    }

    public enum TAMoveable
    {
        Region = 1
    }

    public enum MultiAxisStyle
    {
        AllAxisOpenLeft = 1
    }

    public enum HotSpotSize
    {
        NormalSize = 0
    }

    public enum CursorPromptStyle
    {
        Advanced = 1
    }

    public enum MenuControl
    {
        Hide = 1
    }

    public enum GridStyle
    {
        Dot = 1
    }

    public enum LegendStyle
    {
        LeftTable = 1
    }

    public enum FontSize
    {
        Small = 1
    }

    public enum MultiAxesSeparators
    {
        Continuous = 1
    }

    public enum DataShadows
    {
        None = 0
    }

    public enum QuickStyle
    {
        LightLine = 1
    }

    public enum ViewingStyle
    {
        Bitmap3D = 1
    }

    public enum TextShadows
    {
        Both = 1
    }

    public enum RenderEngine
    {
        GDIPlus = 1
    }

    /// <summary>0 (unnamed) means zooming is off.</summary>
    public enum AllowZooming
    {
        Horizontal = 1
    }

    /// <summary>TableAnnotation is this stand-in's own: a hot-spot cell of a table annotation.</summary>
    public enum HotSpotType
    {
        None = 0,
        DataPoint = 1,
        TableAnnotation = 2
    }

    public enum GridNumberType
    {
        YAxis = 0,
        YAxisRight = 1
    }
}
