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
        private WorkProgress m_parent;
        private List<WorkProgress> m_children = new List<WorkProgress>();
        private List<string> m_warnings = new List<string>();
        private double m_progress;
        private volatile bool m_isCancelled;
        private volatile bool m_isEnded;

        public string Title { get; set; } = "";
        public string SubTitle { get; set; } = "";
        public double ParentScale { get; set; } = 1.0;

        public WorkProgress Parent
        {
            get
            {
                return m_parent;
            }
            set
            {
                if (m_parent != null)
                {
                    lock (m_parent.m_children)
                    {
                        m_parent.m_children.Remove(this);
                    }
                }
                m_parent = value;
                if (m_parent != null)
                {
                    lock (m_parent.m_children)
                    {
                        m_parent.m_children.Add(this);
                    }
                }
            }
        }

        /// <summary>
        /// This task's own part plus its children's, at most 1.
        /// </summary>
        public double Progress
        {
            get
            {
                lock (m_children)
                {
                    return Math.Min(1.0, m_progress + m_children.Sum(c => c.Progress * c.ParentScale));
                }
            }
            set
            {
                m_progress = value;
            }
        }

        public bool IsCancelled
        {
            get
            {
                return m_isCancelled || (m_parent != null && m_parent.IsCancelled);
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
