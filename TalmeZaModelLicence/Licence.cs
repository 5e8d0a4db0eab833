/*
 * Defines the common licence record: an id, type, creation time, description and status text, with
 * XML load and save of those attributes. It also holds an in-use flag that raises an event when it
 * changes. Subclasses set the type and override activity, permanence and the channel limit. The
 * manager toggles IsInUse when it switches the current licence.
 */
using System;
using System.Xml;
using System.Globalization;

namespace TalmeZa.Model.Licence
{
    public abstract class Licence
    {
        private string m_description="";

        public delegate void InUseChangeHandler(Licence licence);
        private string m_id;

        private string m_status = "";
        /// <summary>
        /// The numeric values are what save writes and what load casts back from the type
        /// attribute, so reordering the members changes how stored files are read.
        /// </summary>
        public enum LicenceType
        {
            demo,
            time,
            networkTime
        }


        protected LicenceType m_type;

        private bool m_isInUse;

        protected DateTime m_createdAt;

        /// <summary>
        /// The default activity flag returned by isActive. Subclasses that override isActive don't
        /// use it.
        /// </summary>
        protected bool b = true;

        public Licence()
        {
            // A fresh random id. load replaces it with the stored one.
            m_id = Guid.NewGuid().ToString();
        }

        public virtual void load(XmlNode node)
        {
            m_id = XmlHelpers.getMandatoryAttributeAsString(node, "id");
            m_description = XmlHelpers.getOptionalAttributeAsString(node, "description", "");
            // Parsed with the invariant culture to match the format save writes. save stores only
            // the date part, so a reloaded value has a midnight time.
            m_createdAt = DateTime.Parse(XmlHelpers.getMandatoryAttributeAsString(node, "createdAt"), CultureInfo.InvariantCulture);
            m_type = (Licence.LicenceType)Convert.ToInt32(XmlHelpers.getMandatoryAttributeAsString(node,"type"));
        }

        public virtual void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "id", m_id);
            XmlHelpers.setAttribute(node, "type", (int)m_type);
            if (m_description != "")
            {
                XmlHelpers.setAttribute(node, "description", m_description);
            }
            XmlHelpers.setAttribute(node, "createdAt", m_createdAt.Date.ToString(CultureInfo.InvariantCulture));
        }

        public string Id
        {
            get
            {
                return m_id;
            }
        }
        public abstract bool IsPermanent
        {
            get;
        }

        public virtual bool isActive
        {
            get
            {
                return b;
            }
        }

        public DateTime CreatedAt
        {
            get
            {
                return m_createdAt;
            }
        }

        /// <summary>
        /// The setter discards the value, and the base reports no channel limit.
        /// </summary>
        public virtual int MaxChannels
        {
            get
            {
                return int.MaxValue;
            }
            set
            {
            }
        }
        public string Description
        {
            get
            {
                return m_description;
            }
            set
            {
                m_description = value;
            }
        }

        public string Status
        {
            get
            {
                return m_status;
            }
            set
            {
                m_status = value;
            }
        }

        public LicenceType Type
        {
            get
            {
                return m_type;
            }
        }
        public event InUseChangeHandler InUseChange;

        public bool IsInUse
        {
            get
            {
                return m_isInUse;
            }
            set
            {
                // Returns early on an unchanged value, so InUseChange fires only on a real
                // transition.
                if (m_isInUse == value)
                {
                    return;
                }
                m_isInUse = value;
                if (InUseChange != null)
                {
                    InUseChange(this);
                }
            }
        }
    }
}
