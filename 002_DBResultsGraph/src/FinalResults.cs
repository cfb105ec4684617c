/*
 * Pairs one time sequence with a result series for each plot.
 */
using System.Collections.Generic;

namespace DBResultsGraph
{
    public class FinalResults
    {
        public List<double> TimeSequence { get; set; }
        public Dictionary<PlotData, List<double>> Results { get; set; }
    }
}
