using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeZa.Model
{
    /// <summary>
    /// How far a long task is, as a fraction from 0 to 1, with its warnings. A child's progress
    /// counts in its parent's, scaled by ParentScale, and a cancelled parent cancels its children.
    /// </summary>
    public class WorkProgress
    {
        private List<string> m_warnings = new List<string>();
        private double m_progress;
        private volatile bool m_isCancelled;
        private volatile bool m_isEnded;

        public string Title { get; set; } = "";
        public string SubTitle { get; set; } = "";
        public double ParentScale { get; set; } = 1.0;

        public WorkProgress Parent { get; set; }

        /// <summary>
        /// At most 1. A change of a child's progress adds to its parent's, scaled by ParentScale.
        /// </summary>
        public double Progress
        {
            get
            {
                return Math.Min(1.0, m_progress);
            }
            set
            {
                double change = value - m_progress;
                m_progress = value;
                if (Parent != null)
                {
                    Parent.Progress = Parent.m_progress + change * ParentScale;
                }
            }
        }

        public bool IsCancelled
        {
            get
            {
                return m_isCancelled || (Parent != null && Parent.IsCancelled);
            }
        }

        public bool IsEnded
        {
            get
            {
                return m_isEnded;
            }
        }

        public List<string> Warnings
        {
            get
            {
                lock (m_warnings)
                {
                    return m_warnings.ToList();
                }
            }
        }

        public void logWarning(string warning)
        {
            lock (m_warnings)
            {
                m_warnings.Add(warning);
            }
        }

        public void cancel()
        {
            m_isCancelled = true;
        }

        public void end()
        {
            m_isEnded = true;
        }
    }
}
