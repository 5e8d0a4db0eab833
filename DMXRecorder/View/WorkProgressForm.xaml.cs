using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using TalmeZa.Model;

namespace DMXRecorder.View
{
    /// <summary>
    /// Shows a WorkProgress, which another thread ends, and closes once it has ended, even if it
    /// ended before the window opened. Cancel, or closing the window, cancels the work.
    /// </summary>
    public partial class WorkProgressForm : Window
    {
        private WorkProgress m_progress;
        private DispatcherTimer m_timer = new DispatcherTimer();

        public WorkProgressForm(WorkProgress progress)
        {
            InitializeComponent();

            m_progress = progress;
            cancelBtn.Click += CancelBtn_Click;
            Closing += WorkProgressForm_Closing;

            m_timer.Interval = TimeSpan.FromMilliseconds(100);
            m_timer.Tick += M_timer_Tick;
            Loaded += (sender, e) => m_timer.Start();
            refresh();
        }

        private void refresh()
        {
            titleBox.Text = m_progress.Title;
            subTitleBox.Text = m_progress.SubTitle;
            progressBar.Value = m_progress.Progress;
        }

        private void M_timer_Tick(object sender, EventArgs e)
        {
            refresh();
            if (m_progress.IsEnded)
            {
                m_timer.Stop();
                Close();
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            m_progress.cancel();
            cancelBtn.IsEnabled = false;
        }

        private void WorkProgressForm_Closing(object sender, CancelEventArgs e)
        {
            if (!m_progress.IsEnded)
            {
                CancelBtn_Click(this, null);
                e.Cancel = true;
            }
        }
    }
}
