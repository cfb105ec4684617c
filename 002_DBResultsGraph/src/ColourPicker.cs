/*
 * Gives each report type a lasting plot colour from a fixed ordered palette, so plots of the same
 * type share a colour. A new type takes the first palette colour no other type holds, and
 * UpdateColoursUsed drops types whose colour is no longer in use, which frees that colour for the
 * next new type.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DBResultsGraph
{
    public class ColourPicker
    {
        private readonly Dictionary<string, Color> _reportColours = new Dictionary<string, Color>();

        private readonly List<Color> _myColours = new List<Color>{
            Color.Blue, Color.Red, Color.Green, Color.Purple, Color.Orange, Color.Violet, Color.Cyan, Color.GreenYellow, Color.Magenta, Color.Brown,
            Color.DarkSlateGray, Color.MediumAquamarine, Color.MediumSeaGreen, Color.MediumSlateBlue, Color.MediumSpringGreen, Color.MediumTurquoise , Color.MediumVioletRed,
            Color.DarkCyan, Color.DarkGoldenrod, Color.DarkGreen, Color.DarkKhaki, Color.DarkMagenta, Color.DarkOliveGreen, Color.DarkOrange, Color.DarkOrchid,
            Color.DarkRed, Color.DarkSalmon, Color.DarkSeaGreen, Color.DarkSlateBlue, Color.DarkTurquoise, Color.DarkViolet,
            Color.LightBlue, Color.LightCoral, Color.LightGreen, Color.LightPink, Color.LightSalmon, Color.LightSeaGreen, Color.LightSkyBlue, Color.LightSlateGray, Color.LightSteelBlue,
            Color.Indigo, Color.Aqua, Color.Aquamarine, Color.BlueViolet, Color.CadetBlue, Color.CornflowerBlue, Color.DarkBlue, Color.DeepSkyBlue, Color.DodgerBlue,
            Color.MidnightBlue, Color.Navy, Color.RoyalBlue, Color.SkyBlue, Color.SlateBlue, Color.SteelBlue,
            Color.ForestGreen, Color.OliveDrab, Color.Olive, Color.PaleTurquoise, Color.Turquoise, Color.LawnGreen, Color.Lime, Color.LimeGreen, Color.PaleGreen, 
            Color.SeaGreen, Color.SpringGreen, Color.Teal, Color.YellowGreen,
            Color.Crimson, Color.IndianRed, Color.Maroon, Color.OrangeRed, Color.PaleVioletRed, Color.Sienna, Color.Tomato, Color.Plum, Color.Salmon,
            Color.Chocolate, Color.RosyBrown, Color.SaddleBrown, Color.SandyBrown, Color.Tan, 
            Color.Black, Color.BurlyWood, Color.Chartreuse, Color.Coral, Color.Firebrick, Color.DeepPink, Color.HotPink,
            Color.DimGray, Color.SlateGray,
            Color.Fuchsia, Color.Goldenrod, Color.Gold, Color.Orchid, Color.Pink, Color.MediumBlue, Color.MediumOrchid, Color.MediumPurple, Color.Peru, Color.Yellow,
            Color.DarkGray, Color.Snow, Color.Ivory, Color.Thistle, Color.Gray, Color.Silver
        };

        private Color GetNextColour(IList<Color> colours)
        {
            // Palette order sets priority: with Blue and Red already held, Green is chosen.
            var colour = _myColours.FirstOrDefault(c => !colours.Contains(c));

            // Once every palette colour is held, FirstOrDefault yields the default Color, which is
            // empty, so Black is returned and types can end up sharing it.
            return colour.IsEmpty ? Color.Black : colour;
        }

        public Color GetPlotColour(string reportType)
        {
            if (!_reportColours.Keys.Contains(reportType))
            {
                // The candidate is checked against colours held by all other report types, so each
                // key gets a distinct colour until the palette runs out.
                _reportColours.Add(reportType, GetNextColour(_reportColours.Values.ToList()));
            }
            return _reportColours[reportType];
        }

        public Color SetPlotColour(string reportType, Color colour)
        {
            Color newColour;
            // Returns the colour already stored for the type, or assigns one exactly as
            // GetPlotColour does; an existing mapping is left as it is.
            if (_reportColours.Keys.Contains(reportType))
            {
                newColour = _reportColours[reportType];
            }
            else
            {
                newColour = GetPlotColour(reportType);
            }

            return newColour;
        }

        public void UpdateColoursUsed(IList<Color> colours)
        {
            // Iterating a copy lets entries be removed from _reportColours inside the loop.
            var currentColours = new Dictionary<string, Color>(_reportColours);
            foreach (var report in currentColours.Keys)
            {
                // A type is kept only if its colour appears in the given list; a dropped type gets
                // a fresh colour on its next lookup.
                if (!colours.Contains(currentColours[report]))
                    _reportColours.Remove(report);
            }
        }
    }
}
