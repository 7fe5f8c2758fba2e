using System;
using System.Linq;
using System.Diagnostics;

namespace Cyleno.Virt.Extensions.HyperV.Modules
{
    /// <summary>
    /// Performance monitor class, used to collect performance counter values within set period of time with a specified sampling rate
    /// </summary>
    public class PerfMon
    {
        /// <summary>
        /// Keeps a sliding window of the most recent duration / sampleInterval samples for one
        /// counter instance.
        /// </summary>
        private int m_sampleInterval;
        private int m_duration;
        private int m_sampleCount;
        private LimitedQueue<Single> m_samples;
        private string m_instanceName;
        private string m_objectName;
        private string m_counterName;
        private Single m_lastValue;
        private PerformanceCounter m_perfCounter;
        private bool m_broken;

        /// <summary>
        /// String that identifies performance counter belonging to
        /// </summary>
        public string ObjectName { get { return m_objectName; } }

        /// <summary>
        /// Gets performance counter name
        /// </summary>
        public string CounterName { get { return m_counterName; } }

        /// <summary>
        /// Gets performance counter instance name
        /// </summary>
        public string InstanceName { get { return m_instanceName; } }

        /// <summary>
        /// Gets last sampled performance counter value
        /// </summary>
        public Single LastValue { get { return m_lastValue; } }

        /// <summary>
        /// Gets average performance counter value
        /// </summary>
        public Double AverageValue { get { return getAverage(); } }

        /// <summary>
        /// Gets minimum performance counter value
        /// </summary>
        public Single? MinimumValue { get { return getMin(); } }

        /// <summary>
        /// Gets maximum performance counter value
        /// </summary>
        public Single? MaximumValue { get { return getMax(); } }

        /// <summary>
        /// Gets whether this PerfMon has collected enough data
        /// </summary>
        public bool IsReady { get { return m_samples.Count > 0; } }

        /// <summary>
        /// Gets whether this PerfMon is broken, i.e. unable to get data
        /// </summary>
        public bool IsBroken { get { return m_broken; } }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="objectName">performance counter parent object name</param>
        /// <param name="counterName">performance counter name</param>
        /// <param name="instanceName">performance counter instance name</param>
        /// <param name="sampleInterval">collection sampling interval in milliseconds</param>
        /// <param name="duration">total duration of this performance monitor operation in seconds</param>
        public PerfMon(string objectName, string counterName, string instanceName, int sampleInterval, int duration)
        {
            m_objectName = objectName;
            m_counterName = counterName;
            m_instanceName = instanceName;
            m_sampleInterval = sampleInterval;
            // Duration is given in seconds and stored in milliseconds.
            m_duration = duration * 1000;
            // Integer division: a duration of 300 s at 30000 ms gives 10 samples. A duration
            // shorter than one interval gives 0, and LimitedQueue then keeps one sample.
            m_sampleCount = m_duration / m_sampleInterval;

            m_samples = new LimitedQueue<Single>(m_sampleCount); 

            m_broken = false;
            // An invalid category or counter throws from this constructor. Only
            // InvalidOperationException from the first read marks the PerfMon broken.
            m_perfCounter = new PerformanceCounter(m_objectName, m_counterName, m_instanceName);

            try
            {
                // The first NextValue of a rate counter returns 0 and only sets the baseline. This
                // read is not enqueued.
                m_perfCounter.NextValue();
            }
            catch (InvalidOperationException)  // Thrown if an instance name is required but is not specified.
            {
                m_broken = true;
            }

            // Until a sample arrives, AverageValue returns this 0.
            m_lastValue = 0;
        }

        /// <summary>
        /// This method has to be called periodically to enqueue newly collected sample
        /// </summary>
        public void OnSampleInterval()
        {
            // A broken PerfMon stays broken. Owners recover only by creating new instances.
            if (!m_broken)
            {
                try
                {
                    m_lastValue = m_perfCounter.NextValue();
                }
                catch (InvalidOperationException)  // Thrown if an instance name is required but is not specified.
                {
                    m_broken = true;
                }

                if (!m_broken)
                {
                    m_samples.Enqueue(m_lastValue);
                }
            }
        }

        private Single getSum()
        {
            Single sum = 0;
            Single[] arSamples = m_samples.ToArray();

            for (int i = 0; i < arSamples.Length; i++)
            {
                // Summed in Single precision, so large counter values can lose precision before
                // the average is taken.
                sum += arSamples[i];
            }

            return sum;
        }

        private Double getAverage()
        {
            // With no samples, the last value is returned instead of dividing by zero.
            Double average = m_lastValue;
            int cnt = m_samples.Count;
            
            if (cnt > 0)
            {
                average = getSum() / cnt;
            }

            return average;
        }

        private Single? getMin()
        {
            Single[] arSamples = m_samples.ToArray();
            // Null signals that no samples have been taken yet.
            Single? min = null;

            foreach (Single sample in arSamples)
            {
                if (min == null)
                {
                    min = sample;
                }
                if ((sample < min))
                {
                    min = sample;
                }
            }

            return min;
        }

        private Single? getMax()
        {
            Single[] arSamples = m_samples.ToArray();
            Single? max = null;

            foreach (Single sample in arSamples)
            {
                if (max == null)
                {
                    max = sample;
                }

                if ((sample > max))
                {
                    max = sample;
                }
            }

            return max;
        }
    }
}
