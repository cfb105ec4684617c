/*
 * Declares the COM-visible contracts for a graphing control and its data. The control exposes a
 * set of graphs, and each graph holds a title and a collection of plots. Each plot carries one
 * results series with its results set id, report type, area, unit and min/max range. The
 * collection interfaces redeclare GetEnumerator with new, giving them their own member alongside
 * the one inherited from IEnumerable.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace DBResultsGraph
{
    [ComVisible(true)]
    public interface IDBResultsGraphControl
    {
        bool GraphMode { get; set; }
        /// <summary>
        /// The graph set is handed back through an out parameter, not a return value.
        /// </summary>
        void GetGraphs(out CGraphSet graphs);
        void Display();
        string SaveSelectedResultsToCSV();
        void RenameCurrentGraph();
        bool AddNewGraph(bool promptForGraphName);
    }

    [ComVisible(true)]
    public interface IGraphs : IEnumerable
    {
        new IEnumerator GetEnumerator();
        double Timestep { get; set; }
        string RFString { get; set; }
        string MainTitle { get; set; }
        string SubTitle { get; set; }
        CGraph CurrentGraph { get; set; }

        /// <summary>
        /// Start Datetime of results files. Parsed from run period
        /// </summary>
        System.DateTime StartDate { get; set;}
        int Count { get; }
        int PointCount { get; }
        /// <summary>
        /// Items are reached by an index method, not a C# indexer.
        /// </summary>
        CGraph Item(int index);
        void Add(string title);
        bool RemoveCurrent();
        bool Remove(string title);
        void Clear();
        /// <summary>
        /// Sets both titles and the start date in one call.
        /// </summary>
        void Initialise(string mainTitle, string subTitle, System.DateTime startDate);
        /// <summary>
        /// The flag chooses whether plots with no results count towards the total.
        /// </summary>
        int GetPlotCount(bool IncludeEmptyPlots);
    }

    [ComVisible(true)]
    public interface IGraph
    {
        string Title { get; set; }
        CPlots Plots { get; set; }
    }

    [ComVisible(true)]
    public interface IPlot
    {
        string ResultsSetId { get; set; }
        string ReportType { get; set; }
        string Area { get; set; }
        string Unit { get; set; }
        float MaxResult { get; set; }
        float MinResult { get; set; }
        /// <summary>
        /// Results arrive as a float array passed by reference.
        /// </summary>
        void SetResults(ref float[] results);
    }

    [ComVisible(true)]
    public interface IPlots : IEnumerable
    {
        new IEnumerator GetEnumerator();
        int Count {get;}
        CPlot Item(int index);
        /// <summary>
        /// A plot is identified by results set id, report type and area, the same three keys that
        /// Remove takes.
        /// </summary>
        void Add(string resultsSetId, string reportType, string area, string unit, ref float[] results);
        bool RemoveByIndex(int index);
        bool Remove(string resultsSetId, string reportType, string area);
        void Clear();
    }
}
