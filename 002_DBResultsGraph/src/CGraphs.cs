/*
 * Holds an ordered list of graphs for COM callers and tracks a current graph: Add makes the new
 * graph current, and a successful removal moves the current graph to the first one left, or to
 * null. Titles, start date, timestep and the RFString frequency text are reset together by Init,
 * called from both constructors and from Initialise, which also clears the graphs first. When no
 * subtitle is set, one is built from the start date, Timestep and the length of the first plot of
 * the first graph that has plots.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;
using System.Linq;

namespace DBResultsGraph
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class CGraphs : IGraphs, IEnumerable
    {
        #region Properties

        public double Timestep { get; set; }

        public string RFString { get; set; }

        public string MainTitle { get; set; }

        private string _subtitle;

        public CGraph CurrentGraph { get; set; }

        public DateTime StartDate { get; set; }

        [ComVisible(false)] // Not marked visible, since we cannot marshal a List<CGraph> for the VB code.
        public List<CGraph> MyGraphs => _myGraphs;

        public int Count => _myGraphs.Count;

        public int PointCount => GetPointCount();

        public string SubTitle
        {
            // An empty or null subtitle is never stored as a result; the default text is rebuilt
            // on each read, so it follows later changes to Timestep, RFString or the plots.
            get => string.IsNullOrEmpty(_subtitle) ? GetDefaultSubtitle() : _subtitle;
            set => _subtitle = value;
        }

        /// <summary>
        /// Only the exact lower-case values "hourly" and "timestep" count.
        /// </summary>
        public bool IncludesTime => RFString == "hourly" || RFString == "timestep";

        private readonly List<CGraph> _myGraphs = new List<CGraph>();
        #endregion Properties

        #region Constructors

        public CGraphs()
        {
            Init("", "", DateTime.MinValue);
        }

        public CGraphs(string mainTitle, string subTitle, DateTime startDate)
        {
            Init(mainTitle, subTitle, startDate);
        }

        /// <summary>
        /// Timestep and RFString go back to 0 and empty, so callers must set them again after this.
        /// </summary>
        public void Initialise(string mainTitle, string subTitle, DateTime startDate)
        {
            Clear();
            Init(mainTitle, subTitle, startDate);
        }

        private void Init(string mainTitle, string subTitle, DateTime startDate)
        {
            Timestep = 0.0;
            RFString = "";

            MainTitle = mainTitle;
            _subtitle = subTitle;
            StartDate = startDate;
        }
        #endregion Constructors

        #region Functions

        public IEnumerator GetEnumerator()
        {
            return _myGraphs.GetEnumerator();
        }

        /// <summary>
        /// Throws for any index outside 0 to Count - 1 rather than returning null.
        /// </summary>
        public CGraph Item(int index)
        {
            if (index < 0 || index >= _myGraphs.Count)
            {
                throw new Exception("CGraph Item index is out of bounds '" + index + "'");
            }

            return _myGraphs[index];
        }

        /// <summary>
        /// Titles are not checked for duplicates here; GraphNameAlreadyUsed is the separate check.
        /// </summary>
        public void Add(string title)
        {
            var graph = new CGraph(title);

            _myGraphs.Add(graph);
            CurrentGraph = graph;
        }

        /// <summary>
        /// If CurrentGraph is not in the list, nothing changes and false is returned; on success
        /// the first remaining graph becomes current, not a neighbour of the removed one.
        /// </summary>
        public bool RemoveCurrent()
        {
            var result = _myGraphs.Remove(CurrentGraph);

            if(result)
            {
                CurrentGraph = _myGraphs.Count > 0 ? _myGraphs[0] : null;
            }

            return result;
        }

        public bool Remove(string title)
        {
            // Only the first graph with a matching title is removed; returning straight after
            // Remove also stops the foreach from moving on over the changed list, which would
            // throw.
            foreach (var graph in _myGraphs)
            {
                if (graph.Title == title)
                {
                    _myGraphs.Remove(graph);
                    CurrentGraph = _myGraphs.Count > 0 ? _myGraphs[0] : null;
                    return true;
                }
            }

            return false;
        }

        public void Clear()
        {
            _myGraphs.Clear();
            CurrentGraph = null;
        }

        public bool GraphNameAlreadyUsed(string name, bool checkCurrentGraph)
        {
            // With checkCurrentGraph false, every graph whose title equals the current graph's
            // title is skipped, so keeping the current name does not count as a clash.
            return _myGraphs.Where(graph => checkCurrentGraph || graph.Title != CurrentGraph.Title).Any(graph => graph.Title == name);
        }

        public void RenameCurrentGraph(string newName)
        {
            CurrentGraph.Title = newName;
        }

        #endregion Functions

        #region Privates

        private string GetDefaultSubtitle()
        {
            // OLE dates count in days, so Timestep is in days: a Timestep of 1.0/24 with 48 points
            // puts the end two days after StartDate.
            double dEndDate = StartDate.ToOADate() + (Timestep * GetPointCount());
            return StartDate.ToLongDateString() + " - " +
                   DateTime.FromOADate(dEndDate).ToLongDateString() + ", " + RFString;
        }

        /// <summary>
        /// Example: graphs holding 3, 0 and 2 plots give 5, or 6 when an empty graph counts as one.
        /// </summary>
        public int GetPlotCount(bool IncludeEmptyPlots)
        {
            int plotCount = 0;
            foreach (var graph in _myGraphs)
            {
                if (graph.Plots.Count > 0)
                    plotCount += graph.Plots.Count;
                else if (IncludeEmptyPlots) plotCount++;
            }

            return plotCount;
        }

        /// <summary>
        /// Only the first plot of the first non-empty graph is measured; with no plots anywhere the
        /// count is 0.
        /// </summary>
        private int GetPointCount()
        {
            int pointcount = 0;

            foreach (var graph in _myGraphs)
            {
                if (graph.Plots.Count > 0)
                {
                    pointcount = graph.Plots.Item(0).Results.Count;
                    break;
                }
            }

            return pointcount;
        }

        /// <summary>
        /// Every plot with this id is removed from each graph; graphs left empty stay in the list.
        /// </summary>
        public void RemoveThesePlots(string resultsSetId)
        {
            foreach (var graph in MyGraphs)
            {
                graph.Plots.Remove(resultsSetId);
            }
        }

        #endregion Privates
    }
}
