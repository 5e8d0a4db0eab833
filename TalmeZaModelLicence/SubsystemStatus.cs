using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeZa.Model
{
    /// <summary>
    /// The error and warning of one part of the program. A status with a Parent counts in its
    /// parent's HasErrors and ToString.
    /// </summary>
    public class SubsystemStatus
    {
        public enum EventClass
        {
            configFileLoading,
            Error
        }

        /// <summary>
        /// One reported problem: a title and either details or the exception behind it.
        /// </summary>
        public class Event
        {
            public Event(EventClass eventClass, string title, Exception exception)
            {
                Class = eventClass;
                Title = title;
                Exception = exception;
            }

            public Event(EventClass eventClass, string title, string details)
            {
                Class = eventClass;
                Title = title;
                Details = details;
            }

            public EventClass Class { get; private set; }
            public string Title { get; private set; }
            public string Details { get; private set; }
            public Exception Exception { get; private set; }

            public string ToString(string separator)
            {
                if (Exception != null)
                {
                    return Title + separator + formatException(Exception, separator);
                }
                if (string.IsNullOrEmpty(Details))
                {
                    return Title;
                }
                return Title + separator + Details;
            }
        }

        private Event m_error;
        private Event m_warning;
        private SubsystemStatus m_parent;
        private List<SubsystemStatus> m_children = new List<SubsystemStatus>();

        public Event Error
        {
            get
            {
                return m_error;
            }
            set
            {
                m_error = value;
            }
        }

        public Event Warning
        {
            get
            {
                return m_warning;
            }
            set
            {
                m_warning = value;
            }
        }

        /// <summary>
        /// Setting a parent moves this status from its former parent's children to the new one's.
        /// </summary>
        public SubsystemStatus Parent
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

        public bool HasErrors
        {
            get
            {
                return m_error != null || children().Any(c => c.HasErrors);
            }
        }

        public void clear()
        {
            m_error = null;
            m_warning = null;
        }

        public void clearError()
        {
            m_error = null;
        }

        public void clearWarning()
        {
            m_warning = null;
        }

        /// <summary>
        /// This status's error, then its children's, one a line.
        /// </summary>
        public string ToString(string separator)
        {
            var lines = new List<string>();
            Event error = m_error;
            if (error != null)
            {
                lines.Add(error.ToString(separator));
            }
            foreach (var child in children())
            {
                if (child.HasErrors)
                {
                    lines.Add(child.ToString(separator));
                }
            }
            return string.Join(Environment.NewLine, lines);
        }

        public static string formatException(Exception ex, string separator)
        {
            var messages = new List<string>();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                messages.Add(e.Message);
            }
            return string.Join(separator, messages);
        }

        private List<SubsystemStatus> children()
        {
            lock (m_children)
            {
                return m_children.ToList();
            }
        }
    }
}
