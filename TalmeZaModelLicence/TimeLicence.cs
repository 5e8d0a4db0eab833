/*
 * A licence valid over a date window with an optional channel limit, loaded from and saved to XML
 * attributes. Its end is kept one minute before midnight of the last day, so the window covers
 * whole days. Moving From keeps the window's length and raises DateChange, which the manager uses
 * to make the licence current and save.
 */
using System;
using System.Xml;
using System.Globalization;

namespace TalmeZa.Model.Licence
{
    public class TimeLicence:Licence
    {
        public delegate void DateChangeHandler(TimeLicence licence);
        public event DateChangeHandler DateChange;
        private DateTime m_from ;
        private DateTime m_to ;
        private int m_maxChannels = int.MaxValue;

        internal TimeLicence()
        {
            m_type = LicenceType.time;
            m_createdAt = DateTime.Now;
            m_from = DateTime.Now;
            m_to = DateTime.Now;
        }

        public DateTime From
        {
            get
            {
                return m_from;
            }
            set
            {
                // Shifts the window by keeping the old length, so To moves by the same amount as
                // From.
                TimeSpan nbDays = m_to - m_from;
                m_from = value;
                m_to = m_from.Add(nbDays);
                if (DateChange != null)
                {
                    DateChange(this);
                }
            }
        }

        internal string GenuineMarker
        { get; set; }

        public DateTime To
        {
            get
            {
                return m_to;
            }
         
        }

        /// <summary>
        /// Only a licence that hasn't started yet can have its start moved.
        /// </summary>
        public bool CanChangeFrom
        {
            get 
            {
                return From> DateTime.Now;
            }
        }

        public override bool IsPermanent
        {
            get
            {
                // A window longer than 3650 days counts as permanent, which makes isActive return
                // true regardless of the clock.
                return (To - From).TotalDays>10*365;
            }
        }
        public override bool isActive
        {

            get
            {
                if (IsPermanent)
                {
                    return true;
                }
                DateTime now = DateTime.Now;

                // Both ends of the window are inclusive.
                return now >= m_from && now <= m_to;
            }
        }
        public override int MaxChannels
        {
            get
            {
                return m_maxChannels;
            }
        }

        /// <summary>
        /// Example: a from at midnight with nbDays 3 gives a To of the third day at 23:59, covering
        /// three full days.
        /// </summary>
        protected internal TimeLicence(DateTime from, int nbDays)
        {
            m_createdAt = DateTime.Now;
            m_from = from;
            m_to = from.Add (TimeSpan.FromDays (nbDays-1));
            m_to = m_to.Add(TimeSpan.FromMinutes( (24 * 60)-1));
            m_type = LicenceType.time;
          
        }
        public override void load(XmlNode node)
        {
            base.load (node);
            m_from = DateTime.Parse(XmlHelpers.getMandatoryAttributeAsString(node, "from"), CultureInfo.InvariantCulture);
            m_to = DateTime.Parse(XmlHelpers.getMandatoryAttributeAsString(node, "to"), CultureInfo.InvariantCulture);
            // Files store only dates, so 23:59 is added back to make the last day count in full.
            m_to = m_to.Add(TimeSpan.FromMinutes((24 * 60) - 1));
            m_maxChannels = XmlHelpers.getOptionalAttributeAsInt(node, "maxChannels", m_maxChannels);
        }
        public override void save(XmlNode node)
        {
            base.save(node);
            // Only the date parts are written, and load restores the end-of-day time of To.
            XmlHelpers.setAttribute(node, "from", m_from.Date.ToString(CultureInfo.InvariantCulture));
            XmlHelpers.setAttribute(node, "to", m_to.Date.ToString(CultureInfo.InvariantCulture));
            // An unlimited licence writes int.MaxValue, which load reads back as the same value.
            XmlHelpers.setAttribute(node, "maxChannels", MaxChannels);
        }

        public override string ToString()
        {
            return string.Format("{0}: Valid from {1} to {2}, {3} channels.",
                Description,
                m_from.ToLongDateString(),
                m_to.ToLongDateString(), MaxChannels == int.MaxValue ? "unlimited" : MaxChannels.ToString());
        }
    }
}
