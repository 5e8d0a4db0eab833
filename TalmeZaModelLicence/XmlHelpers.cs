using System;
using System.Globalization;
using System.Xml;

namespace TalmeZa.Model
{
    /// <summary>
    /// Reads and writes the children and attributes of XML nodes. Missing mandatory items throw
    /// with their name; numbers use the invariant culture.
    /// </summary>
    public static class XmlHelpers
    {
        public static XmlNode getMandatoryChild(XmlNode parent, string name)
        {
            XmlNode child = findChild(parent, name);
            if (child == null)
            {
                throw new Exception("Missing mandatory element: " + name);
            }
            return child;
        }

        public static string getMandatoryChildAsString(XmlNode parent, string name)
        {
            return getMandatoryChild(parent, name).InnerText;
        }

        public static double getMandatoryChildAsDouble(XmlNode parent, string name)
        {
            return double.Parse(getMandatoryChildAsString(parent, name), CultureInfo.InvariantCulture);
        }

        public static string getMandatoryAttributeAsString(XmlNode node, string name)
        {
            string value = getOptionalAttributeAsString(node, name, null);
            if (value == null)
            {
                throw new Exception("Missing mandatory attribute: " + name);
            }
            return value;
        }

        public static bool getMandatoryAttributeAsBool(XmlNode node, string name)
        {
            return XmlConvert.ToBoolean(getMandatoryAttributeAsString(node, name));
        }

        public static string getOptionalAttributeAsString(XmlNode node, string name, string defaultValue)
        {
            XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
            return attribute == null ? defaultValue : attribute.Value;
        }

        public static int getOptionalAttributeAsInt(XmlNode node, string name, int defaultValue)
        {
            string value = getOptionalAttributeAsString(node, name, null);
            return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public static double getOptionalAttributeAsDouble(XmlNode node, string name, double defaultValue)
        {
            string value = getOptionalAttributeAsString(node, name, null);
            return value == null ? defaultValue : double.Parse(value, CultureInfo.InvariantCulture);
        }

        public static void setAttribute(XmlNode node, string name, string value)
        {
            XmlAttribute attribute = node.Attributes[name];
            if (attribute == null)
            {
                attribute = node.OwnerDocument.CreateAttribute(name);
                node.Attributes.Append(attribute);
            }
            attribute.Value = value;
        }

        public static void setAttribute(XmlNode node, string name, int value)
        {
            setAttribute(node, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void setAttribute(XmlNode node, string name, bool value)
        {
            setAttribute(node, name, XmlConvert.ToString(value));
        }

        /// <summary>
        /// Sets the text of the named child, creating the child when it is missing.
        /// </summary>
        public static void setChildValue(XmlNode parent, string name, string value)
        {
            XmlNode child = findChild(parent, name) ?? createChild(parent, name);
            child.InnerText = value;
        }

        public static void setChildValue(XmlNode parent, string name, int value)
        {
            setChildValue(parent, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static XmlNode createChild(XmlNode parent, string name)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            return parent.AppendChild(doc.CreateElement(name));
        }

        private static XmlNode findChild(XmlNode parent, string name)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.Name == name)
                {
                    return child;
                }
            }
            return null;
        }
    }
}
