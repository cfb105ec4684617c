/*
 * Describes one graph axis: its units and a stored range with a UseDefaultRange flag that starts
 * true, and a colour switched between gray by default and black when highlighted. Only Units, the
 * range and the flag go to XML; plots, colour, index and side are runtime state.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;

namespace DBResultsGraph
{
    public class Axis
    {
        public Axis()
        {
            UseDefaultRange = true;
            SetDefaultColour();
        }

        [XmlIgnore]
        public List<PlotData> Plots { get; set; }
        public string Units { get; set; }
        [XmlIgnore]
        public Color Colour { get; set; }
        [XmlIgnore]
        public int PEAxisIndex { get; set; }
        public double RangeMin { get; set; }
        public double RangeMax { get; set; }
        public bool UseDefaultRange { get; set; }
        [XmlIgnore]
        public bool IsLeftAxis { get; set; }

        public void SetDefaultColour()
        {
            Colour = Color.Gray;
        }

        public void SetHighlightColour()
        {
            Colour = Color.Black;
        }
    }
}
