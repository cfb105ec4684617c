using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DBResultsGraph
{
    /// <summary>
    /// COM-visible graph holding a title and its plots.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class CGraph : IGraph
    {
        #region Properties

        public string Title { get; set; }
        public CPlots Plots { get; set; }

        /// <summary>
        /// Axis count is the number of distinct units across the plots.
        /// </summary>
        public int AxisCount => GetPlotsPerAxis().Count;

        #endregion Properties

        #region Constructors

        public CGraph()
        {
            Title = "";
            // The parameterless constructor leaves Plots null, so AxisCount and GetPlotsPerAxis
            // throw until Plots is set.
            Plots = null;
        }

        public CGraph(string title)
        {
            Title = title;
            Plots = new CPlots();
        }

        #endregion Constructors
        
        /// <summary>
        /// Returns the plots grouped by axis (unit).
        /// </summary>
        /// <returns>A dictionary of axis unit and plot list.</returns>
        public Dictionary<string, List<CPlot>> GetPlotsPerAxis()
        {
            // If axis are supported, collect separate Plot lists for each.
            var plotsPerAxis = new Dictionary<string, List<CPlot>>();
            // Plots with the same unit share one axis. Keys appear in the order their first plot
            // appears, and a null Unit throws.
            foreach (CPlot plot in Plots)
            {
                // Add the unit, if new
                if (!plotsPerAxis.ContainsKey(plot.Unit))
                {
                    plotsPerAxis.Add(plot.Unit, new List<CPlot>());
                }
                plotsPerAxis[plot.Unit].Add(plot);
            }

            return plotsPerAxis;
        }
    }
}
