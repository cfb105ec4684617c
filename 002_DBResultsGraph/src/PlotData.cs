using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using UtilityClasses;

namespace DBResultsGraph
{
    /// <summary>
    /// One result series on a graph: which variable it is, its dates, its values and how it is drawn.
    /// </summary>
    public class PlotData
    {
        #region Properties

        public string ResultsSetId { get; set; }
        public string ReportType { get; set; }
        public string Area { get; set; }
        public string Schedule { get; set; }
        public string Unit { get; set; }
        public IntervalDate Interval { get; set; }
        public DateTime Start { get; set; }
        public IntervalDate End { get; set; }
        public IntervalDate DstStart { get; set; }
        public IntervalDate DstEnd { get; set; }
        /// <summary>
        /// Bounds of the current Results, so they follow any later change to the values.
        /// </summary>
        public double MaxResult => Results == null || Results.Count == 0 ? double.MinValue : Results.Max();
        public double MinResult => Results == null || Results.Count == 0 ? double.MaxValue : Results.Min();
        public bool IsHeatmap { get; set; }
        public PlotStatistics Statistics { get; set; }

        [XmlIgnore]
        public Axis MyAxis { get; set; }

        /// <summary>
        /// Saved too: the first Display after a load matches converted and original plots by it.
        /// </summary>
        public int PESubsetIndex { get; set; }

        [XmlIgnore]
        public Color Colour { get; set; }

        /// <summary>
        /// Colour does not serialise, so the saved file holds it as an ARGB number.
        /// </summary>
        [XmlElement("Colour")]
        public int ColourArgb
        {
            get => Colour.ToArgb();
            set => Colour = Color.FromArgb(value);
        }

        public List<double> Results { get; set; }

        #endregion Properties

        #region Constructors

        public PlotData()
        {
            ResultsSetId = "";
            ReportType = "";
            Area = "";
            Schedule = "";
            Unit = "";
            Statistics = new PlotStatistics();
        }

        /// <summary>
        /// Placeholder for an empty graph: count null values (double.MinValue) under the given label.
        /// </summary>
        public PlotData(string label, int count) : this()
        {
            ReportType = label;
            Results = Enumerable.Repeat(double.MinValue, count).ToList();
        }

        public PlotData(string id, string reportType, string area, string schedule, string units, IntervalDate date, DateTime start, IntervalDate end, IntervalDate dstStart, IntervalDate dstEnd, List<double> results, Color colour) : this()
        {
            ResultsSetId = id;
            ReportType = reportType;
            Area = area;
            Schedule = schedule;
            Unit = units;
            Interval = date;
            Start = start;
            End = end;
            DstStart = dstStart;
            DstEnd = dstEnd;
            Results = results;
            Colour = colour;
        }

        #endregion Constructors
    }
}
