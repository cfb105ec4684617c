/*
 * Holds one result series with its identifying strings, unit, a free tag and float values, keeping
 * MaxResult and MinResult in step with the series. Every constructor and SetResults go through the
 * Results setter, which recomputes the extremes.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DBResultsGraph
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class CPlot : IPlot
    {
        #region Properties

        public string ResultsSetId { get; set; }
        public string ReportType { get; set; }
        public string Area { get; set; }
        public string Unit { get; set; }
        public float MaxResult { get; set; }
        public float MinResult { get; set; }

        private object _tag;
        public object Tag
        {
            get => _tag;
            set => _tag = value;
        }

        /// <summary>
        /// Kept as a List for .NET callers; COM callers supply values through SetResults instead.
        /// </summary>
        private List<float> _results;
        [ComVisible(false)] // Not marked visible, since we cannot marshal a List<float> for the VB code.
        public List<float> Results
        {
            get => _results;
            set
            {
                _results = value;
                // The extremes are only recomputed here, so adding to or editing the list in place
                // leaves MaxResult and MinResult stale until the list is set again.
                GetMaxMin();
            }
        }

        #endregion Properties

        #region Constructors

        public CPlot()
        {
            Initialize("", "", "", "", null, null);
        }

        public CPlot(string resultsSetId, string reportType, string area, string unit, List<float> results)
        {
            Initialize(resultsSetId, reportType, area, unit, null, results);
        }

        public CPlot(string resultsSetId, string reportType, string area, string unit, float[] results)
        {
            Initialize(resultsSetId, reportType, area, unit, _tag, new List<float>(results));
        }

        #endregion Constructors

        /// <summary>
        /// The array is copied into a new list, so later changes to the caller's array do not reach
        /// the plot.
        /// </summary>
        public void SetResults(ref float[] results)
        {
            Results = new List<float>(results);
        }

        private void Initialize(string resultsSetId, string reportType, string area, string unit, object tag, List<float> results)
        {
            ResultsSetId = resultsSetId;
            ReportType = reportType;
            Area = area;
            Unit = unit;
            Tag = tag;
            Results = results;
        }

        /// <summary>
        /// A null list leaves the previous extremes unchanged; an empty list sets MaxResult to
        /// float.MinValue and MinResult to float.MaxValue.
        /// </summary>
        private void GetMaxMin()
        {
            if (_results == null)
            {
                return;
            }

            float max = float.MinValue;
            float min = float.MaxValue;

            // Example: values 3, -1 and 5 give MaxResult 5 and MinResult -1.
            foreach (var result in _results)
            {
                if (result > max) max = result;
                if (result < min) min = result;
            }

            MaxResult = max;
            MinResult = min;
        }
    }
}
