/*
 * Holds one graph's plots and axes, with the selected plot tracked by index and events raised
 * before and after each change made through SelectedPlotByIndex. Adding or removing plots rebuilds
 * the axes in SetPlotsPerAxis, which groups plots by unit, alternates axes left and right, keeps
 * ranges from any earlier axis with the same unit and points each plot back at its axis. The
 * Remove methods shift the selected index to follow its plot without raising the events, except
 * RemovePlots when it clears a selection.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Drawing;
using System.Linq;
using DBResultsGraph;
using UtilityClasses;

namespace DBResultsGraph
{
    public class GraphData
    {
        private int _selectedPlotByIndex;

        [XmlIgnore]
        public PlotData SelectedPlot
        {
            // Null for -1 or any index outside the list, so callers need no separate range check.
            get => SelectedPlotByIndex > -1 && Plots.Count > 0 && SelectedPlotByIndex < Plots.Count ? Plots[SelectedPlotByIndex] : null;
        }
        
        /// <summary>
        /// Stores a reference to the x-axis data for the selected plot on a heatmap (can be different to the stored y data result).
        /// </summary>
        public int SelectedPlotXIndex { get; set; }
        
        [XmlIgnore]
        public bool HasHeatmap { get; set; }
        
        public int SelectedPlotByIndex
        {
            get => _selectedPlotByIndex;
            set
            {
                // SelectedPlot is read before the field changes, so the changing event reports the
                // old plot's PESubsetIndex and the changed event the new one; -1 stands for no
                // plot.
                SelectedPlotChanging?.Invoke(this,
                                             new PlotChangeEventArgs{PlotPeIndex = SelectedPlot?.PESubsetIndex ?? -1});
                _selectedPlotByIndex = value;
                SelectedPlotChanged?.Invoke(this,
                                            new PlotChangeEventArgs {PlotPeIndex = SelectedPlot?.PESubsetIndex ?? -1});
            }
        }

        public event SelectedPlotChangingEvent SelectedPlotChanging;
        public event SelectedPlotChangedEvent SelectedPlotChanged;
        public delegate void SelectedPlotChangingEvent(object sender, PlotChangeEventArgs args);
        public delegate void SelectedPlotChangedEvent(object sender, PlotChangeEventArgs args);

        public class PlotChangeEventArgs : EventArgs
        {
            public int PlotPeIndex { get; set; }
        }

        public string Title { get; set; }

        public List<PlotData> Plots
        {
            get => _plots;
            set => _plots = value;
        }

        public List<Axis> Axes
        {
            get => _axes;
            set => _axes = value;
        }

        private List<PlotData> _plots = new List<PlotData>();
        private List<Axis> _axes = new List<Axis>();

        /// <summary>
        /// Gets a string format depending on the units used.
        /// </summary>
        /// <param name="unit">The variable unit.</param>
        /// <returns>A string format to be applied to numbers.</returns>
        public static string GetUnitFormat(string unit)
        {
            // Units not in the table fall back to "Rest". Example: "C" gives "0.00", "kg/s" gives
            // "0.000000", and "J" gives "0." with no decimals.
            var decimalPlaces = UnitDecimalPlaces.ContainsKey(unit) ? UnitDecimalPlaces[unit] : UnitDecimalPlaces["Rest"];
            return "0." + "0000000000".Substring(0, decimalPlaces);
        }

        public PlotData FindPlot(string resultsSetId, string reportType, string area, string schedule, string units,
            string sourceUnits)
        {
            // Stored plots keep their area in source units, so the bracketed unit is swapped back
            // before matching. Example: "Room [kW]" with units "kW" and source units "W" is
            // searched as "Room [W]".
            string areaUnconverted =
                area.Replace("[" + units + "]", "[" + sourceUnits + "]"); //replace with non-converted area.
            return _plots.Find(p => p.ResultsSetId == resultsSetId && p.ReportType == reportType &&
                                    p.Area == areaUnconverted && p.Schedule == schedule);
        }

        public bool FindPlotAndSetAsSelected(string resultsSetId, string reportType, string area, string schedule)
        {
            try
            {
                // No match gives -1, which clears the selection and returns false; an exception
                // from a selection event handler also ends as false.
                var index = _plots.FindIndex(p => p.ResultsSetId == resultsSetId && p.ReportType == reportType &&
                                                  p.Area == area && p.Schedule == schedule);

                SelectedPlotByIndex = index;
                
                return SelectedPlotByIndex > -1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool FindPlotAndSetAsSelected(PlotData plot)
        {
            try
            {
                var index = _plots.FindIndex(p => p == plot);
                SelectedPlotByIndex = index;
                // A plot not in the list gives -1, which clears the selection and returns false.
                return SelectedPlotByIndex > -1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Matches on the PESubsetIndex rather than the list position; with no match the selection
        /// is left unchanged.
        /// </summary>
        public bool SetPlotByPEIndex(int index)
        {
            for (var selPlotIndex = 0; selPlotIndex < Plots.Count; selPlotIndex++)
            {
                if (Plots[selPlotIndex].PESubsetIndex == index)
                {
                    SelectedPlotByIndex = selPlotIndex;
                    return true;
                }
            }

            return false;
        }

        public PlotData AddPlot(string id, string reportType, string area, string schedule, string units, IntervalDate date, DateTime start, IntervalDate end, IntervalDate dstStart, IntervalDate dstEnd, List<double> results, Color plotColour)
        {
            var newPlot = new PlotData(id, reportType, area, schedule, units, date, start, end, dstStart, dstEnd, results, plotColour);

            _plots.Add(newPlot);

            // Axes are rebuilt after every add, so a plot with a new unit gets its own axis at
            // once.
            SetPlotsPerAxis();
            
            return newPlot;
        }

        public void RemovePlots(string resultsSetId)
        {
            var list = _plots.Where(plot => plot.ResultsSetId != resultsSetId).ToList();

            // Removing the selected plot clears the selection through the property, so both
            // selection events fire.
            if(!list.Contains(SelectedPlot))
            {
                SelectedPlotByIndex = -1;
            }

            // A kept selection follows its plot to its index in the new list.
            _selectedPlotByIndex = list.IndexOf(SelectedPlot);
            _plots = list;
            
            SetPlotsPerAxis();
        }

        public bool RemovePlot(PlotData plot)
        {
            if (!_plots.Exists(item => item.Equals(plot)))
            {
                return false;
            }
            
            // The selection follows its plot to its new index, or is cleared with the plot.
            var selected = SelectedPlot;
            _plots.Remove(plot);
            // IndexOf gives -1 when the removed plot was the selected one, and the field is set
            // directly so no selection events fire.
            _selectedPlotByIndex = _plots.IndexOf(selected);
            
            SetPlotsPerAxis();
            
            return true;
        }

        public void SetPlotsPerAxis()
        {
            var plotsPerAxis = new Dictionary<string, List<PlotData>>();

            // If axis are supported, collect separate Plot lists for each.
            foreach (var plot in _plots)
            {
                // Add the unit, if new
                if (!plotsPerAxis.ContainsKey(plot.Unit))
                {
                    plotsPerAxis.Add(plot.Unit, new List<PlotData>());
                }
                plotsPerAxis[plot.Unit].Add(plot);
            }

            // Replace the axes with ones taken from our new collection.
            var axes = new List<Axis>();

            // Axes alternate in the order units are enumerated: with units C, W and %, C and % go
            // left and W goes right.
            int axisIndex = -1;
            foreach (var pair in plotsPerAxis)
            {
                axisIndex++;
                Axis cachedAxis = null;
                
                try
                {
                    // Ranges are carried over from an earlier axis with the same unit; a new unit
                    // starts at 0 to 0 with the default range.
                    cachedAxis = _axes.Find(a => a.Units == pair.Key);
                }
                catch (Exception)
                {
                }

                axes.Add(new Axis
                {
                    Plots = pair.Value,
                    IsLeftAxis = (axisIndex % 2 == 0),
                    Units = pair.Key,
                    RangeMin = cachedAxis?.RangeMin ?? 0,
                    RangeMax = cachedAxis?.RangeMax ?? 0,
                    UseDefaultRange = cachedAxis == null || cachedAxis.UseDefaultRange
                });
            }

            _axes = axes;

            // Each plot's MyAxis is repointed at the new axis, since the old axis objects are
            // replaced.
            foreach (var axis in _axes)
            {
                foreach(var plot in axis.Plots)
                {
                    plot.MyAxis = axis;
                }
            }


        }

        /// <summary>
        /// The "Rest" entry must stay, since GetUnitFormat falls back to it, and no entry may
        /// exceed the ten digits the format string can supply.
        /// </summary>
        private static readonly Dictionary<string, int> UnitDecimalPlaces = new Dictionary<string, int>
        {
            {"C",2},
            {"W",1},
            {"J",0},
            {"%",2},
            {"ach",2},
            {"deg",2},
            {"Pa",1},
            {"kg/s",6},
            {"m3/s",6},
            {"W/m2",2},
            {"Rest",6}
        };
    }
}
