/*
 * Represents a sampled signal: paired x and y sample arrays with unit, key, label, sample rate,
 * time origin and display digits. The constructor requires equal array lengths. Unless the caller
 * passes an error flag, it marks the waveform as erroneous when any y sample is NaN or infinite.
 * Equals compares samples element by element and then the scalar fields, while GetHashCode uses
 * only the label. The static Interpolate resamples an array to a new length by linear
 * interpolation between neighbouring samples.
 */
using System;

namespace X2View.Domain.Session
{
    public sealed class Waveform
    {
        private readonly string unit;
        private readonly string key;
        private readonly string label;
        private float sampleRate;
        private readonly float timeOrigin;
        private float[] xSamples;
        private float[] ySamples;
        private readonly int sampleCount;
        private readonly int significantDigits;
        private readonly bool errorInWaveform;


        public string Unit
        {
            get { return unit; }
        }

        public string Key
        {
            get { return key; }
        }

        public string Label
        {
            get { return label; }
        }

        public float SampleRate
        {
            get { return sampleRate; }
            private set
            {
                sampleRate = value;
            }
        }

        public float TimeOrigin
        {
            get { return timeOrigin; }
        }

        public float[] XSamples
        {
            get { return xSamples; }
            private set
            {
                xSamples = value;
            }
        }

        public float[] YSamples
        {
            get { return ySamples; }
            private set
            {
                ySamples = value;
            }
        }

        public int SampleCount
        {
            get { return sampleCount; }
        }

        public int SignificantDigits
        {
            get
            {
                return significantDigits;
            }
        }

        public bool ErrorInWaveform
        {
            get { return errorInWaveform; }
        }

        public Waveform(string unit, string key, string label, float sampleRate, float[] xSamples, float[] ySamples, int significantDigits, float timeOrigin, bool? errorInWaveform = null)
        {
            this.unit = unit;
            this.key = key;
            this.label = label;
            this.sampleRate = sampleRate;
            this.timeOrigin = timeOrigin;
            this.xSamples = xSamples;
            this.ySamples = ySamples;
            this.significantDigits = significantDigits;

            // Lengths must match so that every x sample has a y partner; a null array for either
            // throws when its Length is read.
            if (xSamples.Length != ySamples.Length)
            {
                throw new ArgumentException("Sample counts missmatch.");
            }

            sampleCount = xSamples.Length;
            // Null means detect: the scan stops at the first NaN or infinite y value. An explicit
            // true or false replaces the scan, whatever the samples hold.
            if (errorInWaveform == null)
            {
                this.errorInWaveform = false;
                for (var i = 0; i < sampleCount; i++)
                {
                    if (float.IsInfinity(ySamples[i]) || float.IsNaN(ySamples[i]))
                    {
                        this.errorInWaveform = true;
                        break;
                    }
                }
            }
            else
            {
                this.errorInWaveform = (bool)errorInWaveform;
            }
        }

        #region Overrides of Object

        public override bool Equals(object obj)
        {
            if (obj is Waveform == false)
            {
                return false;
            }
            var waveform = obj as Waveform;
            // Equal counts let the loop index both arrays safely, since the constructor ties both
            // lengths to sampleCount. Because NaN != NaN is true, a waveform holding a NaN sample
            // is unequal even to itself.
            if (sampleCount != waveform.sampleCount)
            {
                return false;
            }
            for (var i = 0; i < xSamples.Length; i++)
            {
                if (xSamples[i] != waveform.xSamples[i] || ySamples[i] != waveform.ySamples[i])
                {
                    return false;
                }
            }

            return waveform.label.Equals(label) && waveform.sampleRate.Equals(sampleRate) &&
                   waveform.unit.Equals(unit) && waveform.significantDigits.Equals(significantDigits) &&
                   waveform.timeOrigin.Equals(timeOrigin);
        }
        #endregion

        /// <summary>
        /// Places source sample i at destination index i*(size-1)/(n-1) using integer division, and
        /// fills each gap linearly from the previous index. Example: size 5 from {0,4,8} maps to
        /// indexes 0, 2 and 4, giving {0,2,4,6,8}. The last source sample always lands at size-1.
        /// Requires size of at least 1 and a non-empty source; a one-sample source copies element 0
        /// and leaves the rest zero.
        /// </summary>
        public static float[] Interpolate(int size, float[] source)
        {
            var destination = new float[size];
            destination[0] = source[0];
            var lastIndex = 0;
            for(var sourceIndex = 1; sourceIndex < source.Length; sourceIndex++)
            {
                var newIndex = sourceIndex * (destination.Length - 1) / (source.Length - 1);
                
                Interpolate(destination, lastIndex, newIndex, source[sourceIndex - 1], source[sourceIndex]);

                lastIndex = newIndex;
            }

            return destination;
        }

        /// <summary>
        /// Both endpoints are written, so each segment's start rewrites the previous segment's end
        /// with the same value. Example: from 2 to 5 over indexes 0..3 gives 2, 3, 4, 5.
        /// </summary>
        private static void Interpolate(float[] destination, int destFrom, int destTo, float valueFrom, float valueTo)
        {
            var indexCount = destTo - destFrom;
            var deltaY = valueTo - valueFrom;
            for(var offset = 0; offset <= indexCount; offset++)
            {
                // When two source samples map to the same index, indexCount is 0 and the earlier
                // sample is kept.
                destination[destFrom + offset] = indexCount == 0 ? valueFrom : valueFrom + deltaY*offset/indexCount;
            }

        }
        /// <summary>
        /// The hash uses only the label, and equal waveforms always have equal labels, so it stays
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return label.GetHashCode();
        }
        
    }
}
