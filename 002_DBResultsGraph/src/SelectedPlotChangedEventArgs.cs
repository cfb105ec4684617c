namespace DBResultsGraph
{
    /// <summary>
	/// Event arguments to pass in selected plot index
	/// </summary>
	public class SelectedPlotChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Used to pass the plot index that was selected
        /// </summary>
        public int PlotIndex { get; set; }

    }

    // Data point clicked event args
    public class DataPointClickedEventArgs : System.EventArgs
    {
        /// <summary>
        /// The plot whose point was clicked. Index is the position of that point in the plot's
        /// data.
        /// </summary>
        public PlotData Plot { get; set; }
        public int Index { get; set; }
    }
}
