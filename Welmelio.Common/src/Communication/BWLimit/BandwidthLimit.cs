/*
 * Tracks transfer speed across the process and derives a target rate from it. Callers take a
 * transaction from Start with the data size and dispose it when the transfer ends, and Dispose
 * reports back to the shared instance, which times the transfer and updates the samples and
 * limits. Transfers of at least 100000 bytes start in burst mode while fewer than five samples
 * exist in the current five-minute window. Finished bursts become samples that set the maximum and
 * a target at three quarters of it. Later non-burst transfers move the target down by halving it
 * or up in steps of one percent of the maximum.
 */
using System;
using System.Collections.Generic;
using Welmelio.Common.Settings;
using Welmelio.Common.LogSystem;

namespace Welmelio.Common.Communication.BWLimit
{
    class BandwidthLimit
    {
        /// <summary>
        /// Carries one transfer's size, start time and the limit it was given; disposing it after
        /// the transfer is what feeds its timing back to Finished.
        /// </summary>
        internal class BandwidthLimitTransaction : IDisposable
        {
            private readonly double MINIMUMLIMIT = 10.0;

            private double bwlimit;
            private bool burst;
            private long datasize;
            public DateTime tic;

            public double BandWidthLimit { get { return bwlimit; } }
            public long DataSize { get { return datasize; } }
            public bool Burst { get { return burst; } }

            public BandwidthLimitTransaction(double bwlimit, long datasize, bool burst)
            {
                this.bwlimit = bwlimit;
                this.datasize = datasize;
                this.burst = burst;
                // A burst gets an unbounded limit; otherwise the limit is raised to at least
                // MINIMUMLIMIT, in the same bytes-per-millisecond units as the measured speed.
                if (burst)
                    this.bwlimit = Double.MaxValue;
                else if (this.bwlimit < MINIMUMLIMIT)
                    this.bwlimit = MINIMUMLIMIT;

                tic = DateTime.Now;
            }

            public void Dispose()
            {
                BandwidthLimit.Instance.Finished(this);
            }            
        }

        private TimeSpan sampleinterval = new TimeSpan(0, 5, 0);
        private DateTime lastsample = DateTime.MinValue;
        private List<double> samples = new List<double>();
        /// <summary>
        /// Created on first access; every caller shares its sample list and limits.
        /// </summary>
        private static BandwidthLimit instance;
        private double bwmaxlimit;
        private double bwlimit = Double.MaxValue;

        private const long handleMinSize = 100000;

        public static BandwidthLimit Instance
        {
            get
            {
                if (instance == null)
                    instance = new BandwidthLimit();
                return instance;
            }
        }


        public BandwidthLimitTransaction Start(long datasize)
        {
            if (SettingsManager.BandwidthLimitMethod == BandwidthLimitMethod.None)
                return new BandwidthLimitTransaction(Double.MaxValue, datasize, true);

            bool burst = false;
            if (datasize >= handleMinSize)
            { 
                // Samples are dropped once five minutes have passed since the last sampled
                // transfer started, which reopens burst mode for the next transfers.
                if (lastsample.Add(sampleinterval) < DateTime.Now)
                    samples.Clear();
                burst = (samples.Count < 5);                
            }
            if (burst)
                Log.Instance.WriteLine(LogLevel.Trace, "bursting!");
            return new BandwidthLimitTransaction(bwlimit, datasize, burst);
        }

        internal void Finished(BandwidthLimitTransaction transaction)
        {
            TimeSpan duration = DateTime.Now.Subtract(transaction.tic);
            if (SettingsManager.BandwidthLimitMethod == BandwidthLimitMethod.None)
                return;

            if (transaction.DataSize < handleMinSize)
                return;

            // A transfer that ends within the clock's resolution has no measurable speed.
            if (duration.Ticks <= 0)
                return;

            // Ticks are 100 ns, so dividing by 10000 gives milliseconds and speed is in bytes per
            // millisecond; for example, 200000 bytes in 400 ms gives 500.
            double speed = transaction.DataSize / (duration.Ticks / 10000.0);
            MeasurePoint(transaction, speed);
            AdjustSpeed(speed);
        }

        private void AdjustSpeed(double speed)
        {
            string adjust = "";
            // With a target of 750, a speed of 500 is below 562.5 and halves the target to 375; a
            // speed of 700 reaches 675 and, with a maximum of 1000, adds 10.
            if (speed < bwlimit * 0.75)
            {  
                bwlimit *= 0.5;
                adjust = "/";
            }
            else if (speed >= (bwlimit * 0.9) && bwlimit < bwmaxlimit)
            {
                bwlimit += (bwmaxlimit * 0.01);
                adjust = "++";
            }
            // Multiplying by 1000 turns bytes per millisecond into bytes per second for the log.
            adjust = "  speed:" + (int)(speed * 1000.0) + "bps  (Elimit: " + (int)(1000.0 * bwmaxlimit) + ", Tgt: " + (int)(1000.0 * bwlimit) + ")  " + adjust;
            Log.Instance.WriteLine(LogLevel.Trace, adjust);
        }

        private void MeasurePoint(BandwidthLimitTransaction transaction, double speed)
        {
            if (!transaction.Burst)
                return;

            // Only the first five burst results in a window are kept, and the maximum is
            // recomputed over all of them each time.
            if (samples.Count < 5)
            {
                samples.Add(speed);
                lastsample = transaction.tic;
                bwmaxlimit = speed;
                foreach (double d in samples)
                {
                    if (d > bwmaxlimit)
                        bwmaxlimit = d;
                }

                // A nonzero setting scales the measured peak, and the target restarts at three
                // quarters of the result.
                if (SettingsManager.BandwidthLimitValue != 0.0)
                    bwmaxlimit *= SettingsManager.BandwidthLimitValue;

                bwlimit = bwmaxlimit * 0.75;
                string samplesText = "Samples: [";
                foreach (double d in samples)
                    samplesText += (int)(d * 1000.0) + ", ";
                samplesText += "]";
                Log.Instance.WriteLine(LogLevel.Trace, samplesText);
            }
        }
    }
}
