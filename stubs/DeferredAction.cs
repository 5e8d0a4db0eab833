// Stand-in for SnappyFiltering.DeferredAction, which no registry serves here. The action runs
// once, on the dispatcher of the thread that created it, when the delay of the last Defer has
// passed.
using System;
using System.Windows.Threading;

namespace SnappyFiltering
{
    public class DeferredAction
    {
        private DispatcherTimer m_timer;

        private DeferredAction(Action action)
        {
            m_timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher.CurrentDispatcher);
            m_timer.Tick += (sender, e) =>
            {
                m_timer.Stop();
                action();
            };
        }

        public static DeferredAction Create(Action action)
        {
            return new DeferredAction(action);
        }

        /// <summary>
        /// Starts the delay again from now.
        /// </summary>
        public void Defer(TimeSpan delay)
        {
            m_timer.Stop();
            m_timer.Interval = delay;
            m_timer.Start();
        }
    }
}
