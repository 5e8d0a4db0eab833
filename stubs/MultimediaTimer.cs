// Stand-in for the Windows multimedia timer class (Multimedia.Timer), which no registry serves
// here. It ticks every Period ms on a thread of its own, never two ticks at once.
using System;
using System.Diagnostics;
using System.Threading;

namespace Multimedia
{
    public enum TimerMode
    {
        Periodic
    }

    public class Timer
    {
        private Thread m_thread;
        private volatile bool m_running;

        public int Period { get; set; } = 1;

        /// <summary>
        /// Kept for callers; this timer is as fine as the thread scheduler allows.
        /// </summary>
        public int Resolution { get; set; }

        public TimerMode Mode { get; set; } = TimerMode.Periodic;

        public event EventHandler Tick;

        public void Start()
        {
            if (m_running)
            {
                return;
            }
            m_running = true;
            m_thread = new Thread(run) { IsBackground = true, Name = "Multimedia.Timer" };
            m_thread.Start();
        }

        /// <summary>
        /// Returns once no tick runs any more, unless called from a tick.
        /// </summary>
        public void Stop()
        {
            m_running = false;
            if (m_thread != null && m_thread != Thread.CurrentThread)
            {
                m_thread.Join();
            }
        }

        private void run()
        {
            var clock = Stopwatch.StartNew();
            long next = Period;
            while (m_running)
            {
                long wait = next - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
                if (!m_running)
                {
                    break;
                }
                Tick?.Invoke(this, EventArgs.Empty);
                // A late tick does not bring a burst of ticks to catch up.
                next = Math.Max(next + Period, clock.ElapsedMilliseconds);
            }
        }
    }
}
