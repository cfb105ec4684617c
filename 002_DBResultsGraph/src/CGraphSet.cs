/*
 * Keeps an ordered list of graphs for one result frequency, tracks which graph is current,
 * supplies titles and builds the aligned data the plots are drawn from. GetPlotCounts scans every
 * plot for its date span and timestep counts and stores them in public properties;
 * GetAllPlotResults, GetDateRow and GetResultsRow read those properties, so the counts must be
 * computed first, which reading SubTitle also does. All rows share one date grid, with
 * double.MinValue in slots where a plot has no value. CurrentGraph is not serialised;
 * PrepareForSave and PrepareForLoad carry it through CurrentGraphIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using DBUtil;
using UtilityClasses;

namespace DBResultsGraph
{
    public class CGraphSet
    {
        public CGraphSet() : this(FrequencyType.Null)
        {
        }

        public CGraphSet(FrequencyType frequency) : this(string.Empty, string.Empty, frequency)
        {
        }

        /// <summary>
        /// Both Changed flags start false, so the getters return generated titles even when
        /// non-empty titles are passed in here.
        /// </summary>
        public CGraphSet(string mainTitle, string subTitle, FrequencyType frequency)
        {
            Frequency = frequency;
            _subtitle = subTitle;
            MainTitle = mainTitle;
            MainTitleChanged = false;
            SubTitleChanged = false;
        }

        /// <summary>
        /// Position of CurrentGraph in MyGraphs, written by PrepareForSave and read by
        /// PrepareForLoad; -1 when there is no current graph in the list.
        /// </summary>
        public int CurrentGraphIndex { get; set; }
        [XmlIgnore]
        public FinalResults AllConvertedPlots;

        public FrequencyType Frequency { get; set; }

        private readonly List<GraphData> _myGraphs = new List<GraphData>();

        private string _maintitle;
        public string MainTitle
        {
            // The stored title is used only once MainTitleChanged is set and the text is
            // non-empty; otherwise the localised frequency name is shown.
            get { return string.IsNullOrEmpty(_maintitle) || !MainTitleChanged ? Utils.FrequencyTypeAsLocalisedString(Frequency) : _maintitle; }
            set { _maintitle = value; }
        }

        public bool MainTitleChanged { get; set; }

        private string _subtitle;
        public string SubTitle
        {
            // Reading this falls through to GetDefaultSubtitle, which reruns GetPlotCounts and so
            // resets every count and date property below.
            get { return string.IsNullOrEmpty(_subtitle) || !SubTitleChanged ? GetDefaultSubtitle() : _subtitle; }
            set { _subtitle = value; }
        }

        public bool SubTitleChanged { get; set; }

        /// <summary>
        /// Filled by GetPlotCounts; MinEndDate is the earliest plot start shifted by that plot's
        /// EndMinute, and it is where every date and result row begins.
        /// </summary>
        public DateTime MinStartDate { get; set; }
        public DateTime MinEndDate { get; set; }
        public DateTime MaxEndDate { get; set; }
        public int TotalTimesteps { get; set; }
        public int MinTimestep { get; set; }
        public int TotalPlots { get; set; }
        public int EmptyGraphs { get; set; }
        public List<int> TimestepsUsed { get; set; }
        public int TotalHours { get; set; }

        public bool ShowCrosshairCursor { get; set; }

        /// <summary>
        /// Returns the live list, so callers that add or remove graphs change this set directly.
        /// </summary>
        public List<GraphData> MyGraphs { get { return _myGraphs; } }

        [XmlIgnore]
        internal int StartYear { get { return (Start?.StartDate ?? MinEndDate).Year; } }
        [XmlIgnore]
        internal int EndYear { get { return (End?.EndDate ?? MaxEndDate).AddDays(-1).Year; } }
        [XmlIgnore]
        internal int NumYears => EndYear - StartYear + 1;
        [XmlIgnore]
        public GraphData CurrentGraph { get; set; }

        public int Count => _myGraphs.Count;
        public bool IncludesTime => Frequency == FrequencyType.Hours || Frequency == FrequencyType.Step;

        public string NextGraphTitle
        {
            // Tries "Graph 1", "Graph 2" and so on until one is unused; with "Graph 1" and "Graph
            // 3" present it returns "Graph 2".
            get
            {
                string title;
                var number = 1;
                while (true)
                {
                    title = "Graph " + number;
                    if (_myGraphs.Find(x => x.Title == title) == null)
                        break;
                    number++;
                }
                return title;
            }
        }

        [XmlIgnore]
        public IntervalDate Start { get; set; }
        [XmlIgnore]
        public IntervalDate End { get; set; }
        [XmlIgnore]
        public IntervalDate DstStart { get; set; }
        [XmlIgnore]
        public IntervalDate DstEnd { get; set; }

        public override string ToString()
        {
            return Frequency.ToString();
        }

        public FinalResults GetAllPlotResults(bool interpolate)
        {
            // One date row shared by all plots, plus one value row per plot in graph order; a plot
            // equal to one already added makes Dictionary.Add throw.
            var finals = new FinalResults
            {
                TimeSequence = GetDateRow(),
                Results = new Dictionary<PlotData, List<double>>()
            };

            foreach (var plot in _myGraphs.SelectMany(graph => graph.Plots))
                finals.Results.Add(plot, GetResultsRow(plot, interpolate));

            return finals;
        }

        public PlotData GetPlotByIndex(int index)
        {
            // First plot across all graphs whose subset index matches, or null when none does.
            return (from graph in _myGraphs
                    from plot in graph.Plots
                    where plot.PESubsetIndex == index
                    select plot).FirstOrDefault();
        }

        /// <summary>
        /// Resets the aggregates to sentinels, then widens them plot by plot; with no plots the
        /// sentinels stay and false is returned.
        /// </summary>
        public bool GetPlotCounts()
        {
            MinTimestep = int.MaxValue;
            TotalTimesteps = int.MinValue;
            MinStartDate = DateTime.MaxValue;
            MaxEndDate = DateTime.MinValue;
            TotalPlots = 0;
            EmptyGraphs = 0;
            TimestepsUsed = null;

            foreach (var graph in _myGraphs)
            {
                if (graph.Plots.Count > 0)
                {
                    TotalPlots += graph.Plots.Count;
                }
                else
                {
                    EmptyGraphs++;
                }

                foreach (var plot in graph.Plots)
                {
                    // The smallest timestep is tracked only for Step data; for other frequencies
                    // MinTimestep stays int.MaxValue.
                    if (Frequency == FrequencyType.Step)
                    {
                        if (plot.Interval.Timestep < MinTimestep)
                            MinTimestep = plot.Interval.Timestep;
                    }
                    if (plot.Interval.IntervalCount > TotalTimesteps)
                        TotalTimesteps = plot.Interval.IntervalCount;

                    if (plot.Interval.EndDate > MaxEndDate)
                        MaxEndDate = plot.Interval.EndDate;

                    // MinEndDate follows only the plot with the earliest start; an EndMinute of
                    // int.MinValue means no minute offset is added.
                    if (plot.Interval.StartDate < MinStartDate)
                    {
                        MinStartDate = plot.Interval.StartDate;

                        MinEndDate = plot.Interval.StartDate;

                        if (plot.Interval.EndMinute != int.MinValue)
                        {
                            MinEndDate = MinEndDate.AddMinutes(plot.Interval.EndMinute);
                        }
                    }
                }
            }

            // For Step data the interval count is replaced by whole hours times the distinct
            // minute slots per hour; 24 hours with 6 slots give 144.
            if (TotalPlots > 0 && Frequency == FrequencyType.Step)
            {
                TimestepsUsed = GetTimestepsUsed(_myGraphs);
                // The cast drops any part hour.
                TotalHours = (int) MaxEndDate.Subtract(MinStartDate).TotalHours;
                TotalTimesteps = TotalHours * TimestepsUsed.Count;
            }

            return TotalPlots != 0;
        }

        public bool Add(string title)
        {
            // The new graph is appended and made current before the given title replaces its
            // generated one.
            var success = Add(false);
            if (success)
                CurrentGraph.Title = title;

            return success;
        }

        public bool Add(bool promptForTitle)
        {
            // The next free "Graph n" name is offered as the dialog's default.
            var name = NextGraphTitle;
            string title;
            if (promptForTitle)
            {
                // Asks again until an unused title is entered; cancelling returns false and adds
                // nothing.
                while (true)
                {
                    if (DBResultsGraphControl.GetItemFromDialog(string.Empty,
                        LocalisedText.Current["14900", Constants.LocalisationPrefix], name, out title) != DialogResult.OK)
                        return false;

                    if (GraphNameAvailable(title))
                        break;

                    MessageBox.Show(LocalisedText.Current["14901", Constants.LocalisationPrefix]);
                }
            }
            else
            {
                title = name;
            }

            var newGraph = new GraphData
            {
                Title = title
            };

            _myGraphs.Add(newGraph);
            CurrentGraph = newGraph;

            return true;
        }

        public bool ChangeMainTitle()
        {
            if (DBResultsGraphControl.GetItemFromDialog(string.Empty,
                LocalisedText.Current["14897", Constants.LocalisationPrefix], MainTitle, out string title) != DialogResult.OK)
                return false;

            MainTitle = title;
            // Setting the flag makes the getter return the entered text; an empty entry still
            // falls back to the generated title.
            MainTitleChanged = true;
            return true;
        }

        public bool ChangeSubTitle()
        {
            if (DBResultsGraphControl.GetItemFromDialog(string.Empty,
                LocalisedText.Current["14898", Constants.LocalisationPrefix], SubTitle, out string title) != DialogResult.OK)
                return false;

            SubTitle = title;
            // Same rule as the main title: the flag makes the entered text stick unless it is
            // empty.
            SubTitleChanged = true;
            return true;
        }

        public bool RenameCurrent()
        {
            string title;
            // Needs CurrentGraph to be non-null; loops until the entered title is free or the
            // dialog is cancelled.
            while (true)
            {
                if (DBResultsGraphControl.GetItemFromDialog(string.Empty,
                    LocalisedText.Current["14899", Constants.LocalisationPrefix], CurrentGraph.Title, out title) != DialogResult.OK)
                    return false;

                if (GraphNameAvailable(title))
                    break;

                MessageBox.Show(LocalisedText.Current["14901", Constants.LocalisationPrefix]);
            }
            CurrentGraph.Title = title;
            return true;
        }

        public bool RemoveCurrent()
        {
            // Returns false when the current graph is not in the list; otherwise the first
            // remaining graph, not a neighbour, becomes current, or null when none remain.
            var success = _myGraphs.Remove(CurrentGraph);

            if (success)
                CurrentGraph = _myGraphs.Count > 0 ? _myGraphs[0] : null;

            return success;
        }

        public void RemoveLast()
        {
            // Needs at least one graph; the first graph becomes current even when the removed
            // graph was not the current one.
            _myGraphs.RemoveAt(_myGraphs.Count - 1);

            CurrentGraph = _myGraphs.Count > 0 ? _myGraphs[0] : null;
        }

        public void Clear()
        {
            _myGraphs.Clear();
            CurrentGraph = null;
        }

        public void RemoveThesePlots(string resultsSetId)
        {
            // Only plots are removed; graphs left empty stay in the list.
            foreach (var graph in _myGraphs)
            {
                graph.RemovePlots(resultsSetId);
            }
        }

        public List<PlotData> GetPlotsPerId(string id)
        {
            var plots = new List<PlotData>();
            foreach (var graph in _myGraphs)
            {
                plots.AddRange(graph.Plots.Where(plot => plot.ResultsSetId == id));
            }

            return plots;
        }

        public List<PlotData> GetAllPlots()
        {
            return _myGraphs.SelectMany(graph => graph.Plots).ToList();
        }

        public void PrepareForSave()
        {
            // FindIndex gives -1 when CurrentGraph is null or not in the list.
            CurrentGraphIndex = MyGraphs.FindIndex(item => item == CurrentGraph);
        }

        public void PrepareForLoad()
        {
            // Meant to run after deserialisation; an index of -1 leaves CurrentGraph untouched,
            // and an index past the end throws.
            if (MyGraphs.Count == 0)
                return;

            if (CurrentGraphIndex >= 0)
                CurrentGraph = MyGraphs[CurrentGraphIndex];

            SetPlotsPerAxisAllGraphs();
        }

        public void SetPlotsPerAxisAllGraphs()
        {
            foreach (GraphData graph in MyGraphs)
            {
                graph.SetPlotsPerAxis();
            }
        }

        public void ClearSelectedPlots(bool clearCurrentGraph)
        {
            foreach (var graph in MyGraphs)
            {
                // With the flag false, the current graph keeps its selection and every other graph
                // is cleared.
                if (clearCurrentGraph || graph != CurrentGraph)
                    graph.SelectedPlotByIndex = -1;
            }
        }

        #region internal methods

        private bool GraphNameAvailable(string name)
        {
            return _myGraphs.All(graph => graph.Title != name);
        }

        /// <summary>
        /// Marks each multiple i times Timestep for i up to TimestepsPerHour; Timestep 15 with 4
        /// per hour marks 15, 30, 45, 60, and adding Timestep 20 with 3 per hour adds 20 and 40.
        /// Each product must be at most 60 to fit the array.
        /// </summary>
        private static List<int> GetTimestepsUsed(List<GraphData> graphs)
        {
            var timestepsUsed = new List<int>();
            var uniqueTimesteps = new bool[61];

            foreach (var plot in graphs.SelectMany(graph => graph.Plots))
            {
                for (var i = 1; i <= plot.Interval.TimestepsPerHour; i++)
                {
                    uniqueTimesteps[i * plot.Interval.Timestep] = true;
                }
            }

            // Collected in ascending order; slot 0 is never marked or returned.
            for (var i = 1; i <= 60; i++)
            {
                if (uniqueTimesteps[i])
                {
                    timestepsUsed.Add(i);
                }
            }
            return timestepsUsed;
        }

        /// <summary>
        /// Appends result1 followed by count filler values standing for the slots before the next
        /// real result.
        /// </summary>
        private static void AlignResults(ICollection<double> results, double result1, double result2, int count, bool interpolate)
        {
            results.Add(result1);

            if (count == 0) { return; }

            // array is bigger than it needs to be as some are interpolated
            if (interpolate)
            {
                // Linear steps from result1 towards result2; with count 3 the fillers are result1
                // +1/4, +2/4 and +3/4 of the gap.
                var diff = (result2 - result1) / (count + 1);
                for (var i = 1; i <= count; i++)
                {
                    results.Add(result1 + diff * i);
                }
                return;
            }

            // don't want to display interpolated values
            for (var i = 0; i < count; i++)
            {
                results.Add(double.MinValue);//values counted by the dates
            }
        }

        /// <summary>
        /// Spreads a plot's results over the shared slot list. Each slot equal to the expected
        /// position emits the previous result followed by one filler per unmatched slot before it;
        /// the slot list then repeats until the last result is written alone. Timestep 30 over
        /// slots 15, 20, 30, 40, 45, 60 with results a, b, c yields a, f, f, b, f, f, c.
        /// </summary>
        private static List<double> GetAlignedResults(PlotData plot, List<int> allTimesteps, bool interpolate)
        {
            var alignedResults = new List<double>();

            // don't need interpolation if not Step data or only 1 timestep per hour
            if (plot.Interval.Frequency != FrequencyType.Step || plot.Interval.Timestep == 1)
            {
                alignedResults.AddRange(plot.Results);
                return alignedResults;
            }

            // With no slot list nothing can be aligned, so an empty row is returned.
            if (allTimesteps == null)
                return alignedResults;

            int resultsUsed = 0, gapCount = 0;

            while (true)
            {
                var start = plot.Interval.Timestep;

                foreach (var next in allTimesteps)
                {
                    if (next != start)
                    {
                        gapCount++;
                        continue;
                    }

                    resultsUsed++;

                    // The last result has no successor to interpolate towards, so it is appended
                    // alone and the row ends.
                    if (resultsUsed == plot.Results.Count)
                    {
                        alignedResults.Add(plot.Results[resultsUsed - 1]);
                        return alignedResults;
                    }

                    AlignResults(alignedResults, plot.Results[resultsUsed - 1], plot.Results[resultsUsed], gapCount, interpolate);

                    gapCount = 0;
                    start += plot.Interval.Timestep;
                }
            }
        }

        /// <summary>
        /// Walks the shared date grid from MinEndDate to MaxEndDate inclusive: grid points before
        /// the plot's range get double.MinValue, the first point inside its range gets the whole
        /// aligned result set, the cursor then jumps to the plot's end date, and later points get
        /// double.MinValue again.
        /// </summary>
        private List<double> GetResultsRow(PlotData plot, bool interpolate)
        {
            var results = new List<double>(TotalTimesteps);
            var interval = plot.Interval;

            var start = interval.DateAtIntervalEnd(0);
            var end = interval.EndDate;

            for (var item = MinEndDate; item.CompareTo(MaxEndDate) <= 0; item = item.AddDays(IntervalDate.OLETimestep(item, Frequency, MinTimestep)))
            {
                if (item.CompareTo(start) >= 0 && item.CompareTo(end) <= 0)
                {
                    results.AddRange(GetAlignedResults(plot, TimestepsUsed, interpolate));
                    item = end;
                }
                else { results.Add(double.MinValue); }
            }

            return results;
        }

        private List<double> GetDateRow()
        {
            // Dates are returned as OLE Automation numbers.
            var dates = new List<double>();
            switch (Frequency)
            {
                case FrequencyType.Step:

                    if (TimestepsUsed == null)
                        return dates;

                    // Turns the ascending minute slots into gaps, the first measured from 0: slots
                    // 15, 20, 30, 40, 45, 60 give 15, 5, 10, 10, 5, 15.
                    int count = 0;
                    var intervals = new List<int>();

                    foreach (var timestep in TimestepsUsed)
                    {
                        intervals.Add(timestep - count);
                        count = timestep;
                    }

                    var date = MinEndDate;

                    // Each hour emits one date per slot, starting at MinEndDate itself and
                    // stepping forward by the gaps.
                    for (var i = 0; i < TotalHours; i++)
                    {
                        foreach (var interval in intervals)
                        {
                            dates.Add(date.ToOADate());

                            date = date.AddMinutes(interval);
                        }
                    }
                    break;

                // Yearly data has a single point at MinEndDate.
                case FrequencyType.Years:
                    dates.Add(MinEndDate.ToOADate());
                    break;

                default:
                    // The grid runs up to MaxEndDate inclusive for Hours and stops before it for
                    // the other frequencies.
                    for (var item = MinEndDate; item.CompareTo(MaxEndDate) < (Frequency == FrequencyType.Hours ? 1 : 0); item = item.AddDays(IntervalDate.OLETimestep(item, Frequency, MinTimestep)))
                    {
                        dates.Add(item.ToOADate());
                    }
                    break;
            }
            return dates;
        }

        private string MyGetDate(DateTime dt, bool includeTime)
        {
            // Day number, month name and a numbered year, with the short time in brackets when
            // asked; a date in BaseYear gets year number 1.
            var result = dt.Day.ToString() + dt.ToString(" MMMM, ") + YearToYearOffset(dt.Year);

            return includeTime ? result + " [" + dt.ToShortTimeString() + "]" : result;
        }

        private string GetDefaultSubtitle()
        {
            // Returns an empty subtitle when no plot exists; the count scan also refreshes all
            // aggregate properties.
            if (!GetPlotCounts())
                return string.Empty;

            var start = string.Empty;
            string end;

            switch (Frequency)
            {
                case FrequencyType.Step:
                    // Explicit Start and End override the scanned bounds; for Step data the start
                    // is shifted by Start's EndMinute.
                    var mindatestart = MyGetDate(Start?.StartDate.AddMinutes(Start.EndMinute) ?? MinEndDate, true);
                    end = MyGetDate(End?.EndDate ?? MaxEndDate, true);
                    start = mindatestart + " - " + end;
                    break;
                case FrequencyType.Hours:
                    // For hourly data the shown start is one hour after Start's StartDate.
                    var begintime = MyGetDate(Start?.StartDate.AddHours(1) ?? MinEndDate, true);
                    end = MyGetDate(End?.EndDate ?? MaxEndDate, true);
                    start = begintime + " - " + end;
                    break;
                case FrequencyType.Days:
                case FrequencyType.DaysOfMonth:
                    var startDay = MyGetDate(Start?.StartDate ?? MinEndDate, Frequency < FrequencyType.Days);
                    // The end date is moved back one day before formatting.
                    end = MyGetDate((End?.EndDate ?? MaxEndDate).AddDays(-1), Frequency < FrequencyType.Days);
                    start = startDay + " - " + end;
                    break;
                case FrequencyType.Months:
                    var startDate = Start?.StartDate ?? MinEndDate;
                    string startDateString = startDate.ToString("MMMM, ") + YearToYearOffset(startDate.Year);

                    var date = (End?.EndDate ?? MaxEndDate).AddDays(-1);
                    string endDateString = date.ToString("MMMM, ") + YearToYearOffset(date.Year);
                    start = startDateString + " - " + endDateString;
                    break;
                case FrequencyType.YearsOfMonths:
                    start = YearToYearOffset(StartYear) + " - " + YearToYearOffset(EndYear);
                    break;
                case FrequencyType.Years:
                    // Shows the year count, choosing one localised word for a single year and
                    // another for more.
                    start = NumYears.ToString() + " " + LocalisedText.Current[NumYears > 1 ? "14681" : "14680", Constants.LocalisationPrefix];
                    break;
            }
            return start;
        }

        public string YearToYearOffset(int year)
        {
            // Years are numbered from 1 at BaseYear, so BaseYear plus 4 becomes year 5.
            return LocalisedText.Current["14680", Constants.LocalisationPrefix] + " " + (year - IntervalDate.BaseYear + 1);
        }
        #endregion
    }
}
