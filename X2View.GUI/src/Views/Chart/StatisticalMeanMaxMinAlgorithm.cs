/*
 * Reduces each group of chart points to one band point: the x of the last point added, the mean y,
 * and the largest and smallest y as the upper and lower band values. For y values 2, 5 and 8 it
 * yields mean 5, upper 8 and lower 2.
 */
using System;
using System.Collections.Generic;
using Visiblox.Charts;

namespace X2View.GUI.Views.Chart
{
    public class StatisticalMeanMaxMinAlgorithm : IStatisticalAlgorithm
    {
        private double max;
        private double min;
        private double total;
        private IComparable x;

        public StatisticalMeanMaxMinAlgorithm()
        {
            ClearSample();
        }

        #region IStatisticalAlgorithm Members

        public void AddToSample(IDataPoint sample)
        {
            CurrentSampleSize++;
            double y = (double) sample.Y;
            max = Math.Max(max, y);
            min = Math.Min(min, y);
            total += y;
            x = sample.X;
        }

        public void ClearSample()
        {
            // The extreme starting values let the first sample replace both bounds; x is not reset
            // and keeps its last value.
            max = double.MinValue;
            min = double.MaxValue;
            total = 0;
            CurrentSampleSize = 0;
        }

        public int CurrentSampleSize { get; private set; }

        /// <summary>
        /// With no samples the mean in SampledPoints would be 0 / 0, which is NaN.
        /// </summary>
        public bool IsValid
        {
            get { return CurrentSampleSize > 0; }
        }

        public int NumberOfSampledPointsPerSample
        {
            get { return 1; }
        }

        public IEnumerable<IDataPoint> SampledPoints
        {
            get
            {
                return new IDataPoint[]
                {
                    new MultiValuedDataPoint<IComparable, double>(x, total / CurrentSampleSize, new Dictionary<object, double>
                    {
                        {BandSeries.Upper, max},
                        {BandSeries.Lower, min}
                    })
                };
            }
        }

        #endregion
    }
}
