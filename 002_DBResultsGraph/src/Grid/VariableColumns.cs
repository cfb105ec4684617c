/*
 * Describes one result variable shown as a grid row: its report type, area, schedule, units and an
 * optional selection bitmap. XmlIgnore keeps the bitmap and display units out of XML
 * serialisation, so only report type, area, schedule, units and Generated round-trip.
 */
using System.Drawing;
using System.Xml.Serialization;

namespace DBResultsGraph.Grid
{
    public class VariableColumns
    {
        [XmlIgnore]
        public Bitmap Selected { get; set; }

        public string ReportType { get; set; }

        public string Area { get; set; }
        public string Schedule { get; set; }

        [XmlIgnore]
        public string DisplayUnits { get; set; }

        public string Units { get; set; }

        [XmlIgnore]
        private Color? Colour { get; set; }

        public bool Generated { get; set; }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild rows.
        /// </summary>
        public VariableColumns()
        {
        }

        /// <summary>
        /// DisplayUnits starts out equal to Units, and Schedule defaults to an empty string.
        /// </summary>
        public VariableColumns(string reportType, string area, string units, string schedule = "")
        {
            Selected = null;
            ReportType = reportType;
            Area = area;
            Schedule = schedule;
            DisplayUnits = units;
            Units = units;
            Colour = null;
            Generated = false;
        }

        /// <summary>
        /// Orders rows by whether a bitmap is present. A row with Selected set, compared with null,
        /// gives -1. Null compared with a bitmap gives 1. Two bitmaps, or two nulls, give 0.
        /// </summary>
        public int CompareTo(Bitmap comp)
        {
            var response = 0;

            if (Selected != null)
            {
                response = comp == null ? -1 : 0;
            }

            if (Selected == null)
            {
                response = comp == null ? 0 : 1;
            }

            return response;
        }
    }
}
