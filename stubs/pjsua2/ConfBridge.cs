// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// the conference bridge: every 20 ms of the clock it reads one frame from each port that transmits and gives each sink
// the mix of the frames transmitted to it.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace pjsip
{
    internal class ConfBridge
    {
        private const int FrameMilliseconds = 20;

        private readonly List<KeyValuePair<AudioMedia, AudioMedia>> m_links = new List<KeyValuePair<AudioMedia, AudioMedia>>();
        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        private readonly int m_frameSamples;
        private readonly Timer m_timer;
        private long m_frames;
        private int m_ticking;

        internal ConfBridge(uint clockRate)
        {
            ClockRate = clockRate;
            m_frameSamples = (int)clockRate * FrameMilliseconds / 1000;
            m_timer = new Timer(_ => Tick(), null, FrameMilliseconds, FrameMilliseconds);
        }

        internal uint ClockRate { get; }

        internal void Connect(AudioMedia source, AudioMedia sink)
        {
            lock (m_links)
            {
                var link = new KeyValuePair<AudioMedia, AudioMedia>(source, sink);
                if (!m_links.Contains(link))
                {
                    m_links.Add(link);
                }
            }
        }

        internal void Disconnect(AudioMedia source, AudioMedia sink)
        {
            lock (m_links)
            {
                m_links.Remove(new KeyValuePair<AudioMedia, AudioMedia>(source, sink));
            }
        }

        /// <summary>Takes a port out of the bridge; once this returns the port is no longer read or written.</summary>
        internal void Remove(AudioMedia port)
        {
            lock (m_links)
            {
                m_links.RemoveAll(l => l.Key == port || l.Value == port);
            }
        }

        internal void Stop()
        {
            m_timer.Dispose();
            lock (m_links)
            {
                m_links.Clear();
            }
        }

        private void Tick()
        {
            if (Interlocked.Exchange(ref m_ticking, 1) == 1)
            {
                return;
            }

            try
            {
                long due = m_clock.ElapsedMilliseconds / FrameMilliseconds;
                lock (m_links)
                {
                    for (; m_frames < due; m_frames++)
                    {
                        var frames = m_links.Select(l => l.Key).Distinct().ToDictionary(p => p, p => p.GetFrame(m_frameSamples));
                        foreach (var sink in m_links.GroupBy(l => l.Value))
                        {
                            var mixed = new short[m_frameSamples];
                            foreach (var frame in sink.Select(l => frames[l.Key]).Where(f => f != null))
                            {
                                for (int i = 0; i < mixed.Length && i < frame.Length; i++)
                                {
                                    mixed[i] = (short)System.Math.Max(short.MinValue, System.Math.Min(short.MaxValue, mixed[i] + frame[i]));
                                }
                            }

                            sink.Key.PutFrame(mixed);
                        }
                    }
                }
            }
            finally
            {
                Volatile.Write(ref m_ticking, 0);
            }
        }
    }
}
