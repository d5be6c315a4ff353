/*
 * Judges whether a stream of weight readings has settled by keeping the most recent few in a
 * fixed-size ring buffer and checking that their spread is small relative to full scale. Put
 * stores a reading, advances the write index with wrap-around and returns isStable. Reset fills
 * the buffer with NaN so that unwritten slots are skipped by min, max and average. When checks are
 * disabled, isStable returns true.
 */
using System;

namespace Brain
{
    public class Stability
    {
        bool enabled;               // Checks are enabled

        double fullScale;           // Scale for the weighing
        double percentage;          // Percentage on which the weigh is considered stable

        /// <summary>
        /// Ring buffer of recent readings, where NaN marks a slot not yet written.
        /// </summary>
        double[] data;              // Array with all the data

        /// <summary>
        /// Slot that the next Put writes to, wrapping back to 0 after the last slot.
        /// </summary>
        int dataIndex;

        void Init()
        {
            enabled = true;
            fullScale = 20000;
            percentage = 5;
            data = null;
            dataIndex = 0;
        }

        public Stability(bool enabled, double fullScale, double percentage, int averageLength = 5)
        {
            // Init sets the defaults first, and the arguments then override them.
            Init();
            this.enabled = enabled;
            this.fullScale = fullScale;
            this.percentage = percentage;

            this.data = new double[averageLength];
            Reset();
        }

        public void Reset()
        {
            for (int k = 0; k < data.Length; k++)
                data[k] = double.NaN;

            dataIndex = 0;

        }

        double average
        {
            // Mean of the non-NaN slots only, or NaN when none are filled; for example, slots 10,
            // 12 and NaN give 11.
            get
            {
                if (data == null)
                    return double.NaN;

                int k;

                int numRead;
                double result;

                numRead = 0;
                result = 0.0;

                for (k = 0; k < data.Length; k++)
                {
                    if (!(double.IsNaN(data[k])))
                    {
                        result += data[k];
                        numRead++;
                    }
                }

                if (numRead == 0)
                    return double.NaN;

                return result / numRead;
            }
        }

        double min
        {
            get
            {
                if (data == null)
                    return double.NaN;

                int k;

                double minValue = double.MaxValue;
                for (k = 0; k < data.Length; k++)
                {
                    if ((!(double.IsNaN(data[k]))) && (data[k] < minValue))
                        minValue = data[k];
                }

                // If the value is still MaxValue, no slot held a number.
                if (minValue == double.MaxValue)
                    return double.NaN;

                return minValue;
            }
        }

        double max
        {
            get
            {
                if (data == null)
                    return double.NaN;

                int k;

                double maxValue = double.MinValue;
                for (k = 0; k < data.Length; k++)
                {
                    if ((!(double.IsNaN(data[k]))) && (data[k] > maxValue))
                        maxValue = data[k];
                }

                if (maxValue == double.MinValue)
                    return double.NaN;

                return maxValue;
            }
        }

        public bool isStable()
        {
            if (!enabled)
                return true;

            // A zero or NaN full scale cannot turn the range into a percentage, so the weight is
            // reported as unstable.
            if ((double.IsNaN(fullScale)) || (fullScale == 0))
                return false;

            double minValue = min;
            double maxValue = max;

            // NaN here means no reading has been stored yet.
            if ((double.IsNaN(minValue)) || (double.IsNaN(maxValue)))
                return false;


            double range = max - min;

            // The spread as a percentage of full scale must be below the threshold: with a full
            // scale of 20000 and 5%, readings from 1000 to 1900 give 4.5% and are stable, while
            // readings from 1000 to 2000 give exactly 5% and are not.
            return (range * 100.0d / fullScale < percentage);
        }

        public bool Put(double value)
        {
            data[dataIndex] = value;
            // Once the window is full, each new reading replaces the oldest.
            dataIndex = (dataIndex + 1) % data.Length;
            return this.isStable();
        }

    }
}
