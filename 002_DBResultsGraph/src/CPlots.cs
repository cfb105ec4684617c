/*
 * Keeps an ordered list of plots for a graph, with lookup by index or by the results-set id,
 * report type and area triple. Removal works by index, by reference, by that triple or by
 * results-set id alone.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;

namespace DBResultsGraph
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class CPlots : IPlots, IEnumerable
    {
        public int Count => _myPlots.Count;

        private List<CPlot> _myPlots = new List<CPlot>();

        public IEnumerator GetEnumerator()
        {
            return _myPlots.GetEnumerator();
        }

        public CPlot Item(int index)
        {
            if (index < 0 || index >= _myPlots.Count)
            {
                throw new Exception("CPlot Item index is out of bounds '" + index + "'");
            }

            return _myPlots[index];
        }

        public void Add(string resultsSetId, string reportType, string area, string unit, ref float[] results)
        {
            // The caller's array is copied into a new list before the plot is built.
            _myPlots.Add(new CPlot(resultsSetId, reportType, area, unit, new List<float>(results)));
        }

        public void Add(CPlot plot)
        {
            _myPlots.Add(plot);
        }

        public bool RemoveByIndex(int index)
        {
            if (index < 0 || index >= _myPlots.Count)
            {
                return false;
            }

            _myPlots.RemoveAt(index);
            return true;
        }

        public void Remove(string resultsSetId)
        {
            // Drops every plot with this id at once by swapping in a filtered copy of the list.
            var list = _myPlots.Where(plot => plot.ResultsSetId != resultsSetId).ToList();
            _myPlots = list;
        }

        private int GetIndex(string resultsSetId, string reportType, string area)
        {
            // Counts the plots before the first match, which is the match's index; with no match
            // it equals Count. Example: a match at position 2 gives 2, and no match among 4 plots
            // gives 4.
            int count = _myPlots.TakeWhile(plot => plot.ResultsSetId != resultsSetId || plot.Area != area || plot.ReportType != reportType).Count();
            return count;
        }

        public bool Remove(CPlot plot)
        {
            return _myPlots.Remove(plot);
        }

        public bool Remove(string resultsSetId, string reportType, string area)
        {
            int index = GetIndex(resultsSetId, reportType, area);
            // Count is the not-found marker from GetIndex, so only the first matching plot can be
            // removed.
            if (index == _myPlots.Count)
            {
                return false;
            }

            return RemoveByIndex(index);
        }

        public bool Exists(CPlot plot)
        {
            // CPlot does not overload ==, so this tests for the same instance, not equal contents.
            return _myPlots.Exists(element => element == plot);
        }

        public CPlot Find(string resultsSetId, string reportType, string area)
        {
            // Returns null when no plot matches; note the test order differs from the parameter
            // order but all three must match.
            return _myPlots.FirstOrDefault(plot => plot.ResultsSetId == resultsSetId && plot.Area == area && plot.ReportType == reportType);
        }

        public void Clear()
        {
            _myPlots.Clear();
        }
    }
}
