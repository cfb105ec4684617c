using System;
using System.Collections.Generic;
using System.Linq;

namespace DBResultsGraph
{
    /// <summary>
    /// Summary statistics for one result series. Min and max start at the opposite extremes so that
    /// the first value replaces them.
    /// </summary>
    public class PlotStatistics
    {
        #region Constructors

        public PlotStatistics()
        {
            MaxValue = double.MinValue;
            MinValue = double.MaxValue;
            MaxValueIndex = -1;
            MinValueIndex = -1;
        }

        #endregion

        #region Plot Properties

        public double MaxValue { get; set; }
        public double MinValue { get; set; }
        public int MaxValueIndex { get; set; }
        public int MinValueIndex { get; set; }
        public double Median { get; set; }
        public double Q1 { get; set; }
        public double Q3 { get; set; }
        public double InterQuartileRange { get; set; }
        public double Mean { get; set; }
        public double StandardDeviation { get; set; }
        public double LowFence { get; set; }
        public double HighFence { get; set; }

        #endregion

        #region Statistical Calculations

        /// <summary>
        /// An empty list gives NaN for the mean and throws in CalcMedian. A null list leaves the
        /// defaults unchanged.
        /// </summary>
        internal void CalcStats(List<double> results)
        {
            // Calculate statistics based on the data for this plot
            if (results != null)
            {
                // Calculate Mean value
                CalcMean(results);

                // Calculate Standard Deviation
                CalcStandardDeviation(results);

                // Calculate Max and Min values and indexes
                CalcMaxMin(results);

                // Now sort the results array so we can work on the quartiles
                var sortedResults = new List<double>(results);
                // The quartiles need sorted values, but the max and min indexes must come from the
                // original order, so a copy is sorted.
                sortedResults.Sort();

                // Get median value...
                Median = CalcMedian(sortedResults);

                // Now calculate Q1 by looking at the lower 'half' of the sorted numbers
                var loHalf = Math.Max(sortedResults.Count / 2, 1);
                // Q1 is the median of the lower half, leaving out the middle value when the count
                // is odd. With 7 values, it is the median of the first 3; a single value is both
                // halves.
                Q1 = CalcMedian(sortedResults.GetRange(0, loHalf));

                // And finally Q3 by looking at the upper 'half'
                var extra = sortedResults.Count - 2 * loHalf;

                // This skips the middle value for odd counts. With 7 values, Q3 is the median of
                // items 4 to 6.
                Q3 = CalcMedian(sortedResults.GetRange(loHalf + extra, loHalf));

                // Calculate the interquartile range
                InterQuartileRange = Q3 - Q1;
                // Calculate low and high fences
                LowFence = Q1 - (1.5 * InterQuartileRange);
                // These are the usual 1.5×IQR fences. Values outside them count as outliers.
                HighFence = Q3 + (1.5 * InterQuartileRange);

            }

        }

        private void CalcMean(IList<double> results)
        {
            // Use system.Linq to calculate the average value for this data
            Mean = (results.Sum() / results.Count);
        }

        /// <summary>
        /// This is the population standard deviation, dividing by n and not n-1. CalcMean must run
        /// first.
        /// </summary>
        private void CalcStandardDeviation(List<double> results)
        {
            double sum = 0;
            foreach (var current in results)
            {
                var deviation = current - Mean;
                var currVar = deviation * deviation;
                sum = sum + currVar;

            }
            var variance = sum / results.Count;
            StandardDeviation = Math.Sqrt(variance);
        }

        private double CalcMedian(IList<double> sorted)
        {
            // Calculate the median value for the given (in-order) dataset
            double median;
            var medianIndex = sorted.Count / 2;
            if (sorted.Count % 2 == 0)
            {
                // Take the mean of the two middle numbers
                median = (sorted[medianIndex - 1] + sorted[medianIndex]) / 2;
            }
            else
            {
                // There is an odd count of numbers, take the count/2
                median = sorted[medianIndex];
            }
            return median;
        }

        private void CalcMaxMin(IList<double> results)
        {
            for (var i = 0; i < results.Count; i++)
            {
                var current = results[i];
                // Calculate Max value
                MaxValue = Math.Max(MaxValue, current);

                // Equals is true on ties, so the index becomes the last place the max occurs. The
                // same holds for the min.
                if (MaxValue.Equals(current))
                    MaxValueIndex = i;

                // Calculate Min value
                MinValue = Math.Min(MinValue, current);

                // Values of double.MinValue marking gaps would be counted here as the minimum.
                if (MinValue.Equals(current))
                    MinValueIndex = i;
            }
        }

        #endregion
    }
}
