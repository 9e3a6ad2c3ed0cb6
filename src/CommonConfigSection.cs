/*
 * Wraps one XML node as a read-only view for reading attribute values and walking to child nodes.
 * A missing attribute reads as an empty string, so the typed readers fall back to their defaults
 * both when a key is absent and when its value does not parse. Child lookups take a dotted path,
 * turn it into an XPath relative to this node and wrap each match in a new section. This lets
 * callers descend through nested configuration one level or several at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;

namespace Torvano.CommonConfiguration
{
    public class CommonConfigSection
    {
        /// <summary>
        /// The wrapped node may be null, which Name and ToString allow for.
        /// </summary>
        private readonly XmlNode _configSectionNode;
        public string Name
        {
            get
            {
                if (_configSectionNode != null)
                {
                    return _configSectionNode.Name;
                }
                return null;
            }
        }

        public CommonConfigSection(XmlNode sectionNode)
        {
            _configSectionNode = sectionNode;
        }

        public bool Contains(string key)
        {
            // XmlNode.Attributes is null for nodes that are not elements, such as text children
            // returned by GetSections, so those report no keys.
            if (_configSectionNode.Attributes == null)
            {
                return false;
            }

            // The attribute lookup is case-sensitive, so Port and port are different keys.
            var item = _configSectionNode.Attributes[key];
            return (item != null);
        }

        public string GetConfigValue(string key)
        {
            if (_configSectionNode.Attributes == null)
            {
                return string.Empty;
            }
            
            if (_configSectionNode.Attributes[key] != null)
            {
                return _configSectionNode.Attributes[key].Value;
            }
            return string.Empty;
        }

        public int GetInt32(string key)
        {
            return GetInt32(key, 0);
        }

        public int GetInt32(string key, int def)
        {
            int number;
            // A missing key reads as an empty string, which fails to parse, so GetInt32("Port",
            // 80) returns 80 both when Port is absent and when it holds "abc".
            if (int.TryParse(GetConfigValue(key), out number))
            {
                return number;
            }
            return def;
        }


        public double GetDouble(string key)
        {
            return GetDouble(key, 0);
        }

        public double GetDouble(string key, double def)
        {
            double number;
            if (double.TryParse(GetConfigValue(key), out number))
            {
                return number;
            }
            return def;
        }


        public Boolean GetBoolean(string key)
        {
            return GetBoolean(key, false);
        }

        public Boolean GetBoolean(string key, Boolean def)
        {
            Boolean boolean;
            // Only true or false, in any letter case, parse; anything else, including a missing
            // key, gives def.
            if (Boolean.TryParse(GetConfigValue(key), out boolean))
            {
                return boolean;
            }
            return def;
        }

        public IPEndPoint GetIPEndPoint(string key)
        {
            // Splits on ':' into host and optional port, trying an IP literal first and DNS
            // second, where the first resolved address is used; a non-numeric port makes int.Parse
            // throw.
            var value = GetConfigValue(key).Split(':');
            IPAddress address;
            if (IPAddress.TryParse(value[0], out address))
                return new IPEndPoint(address, value.Length > 1 ? (int.Parse(value[1])) : 0);

            var addresses = Dns.GetHostAddresses(value[0]);
            if (!addresses.Any())
                throw new ApplicationException(string.Format("Could not resolve host or ip: {0}", value[0]));

            return new IPEndPoint(addresses[0], value.Length > 1 ? (int.Parse(value[1])) : 0);
        }

        public CommonConfigSection[] GetSections()
        {
            return GetSections(null);
        }

        public CommonConfigSection[] GetSections(string nodeName)
        {
            List<CommonConfigSection> resultConfigSections;
            if (nodeName != null)
            {
                resultConfigSections = CreateChildSections(nodeName);
            }
            else
            {
                resultConfigSections = CreateChildSections(null);
            }
            return resultConfigSections.ToArray();
        }

        private List<CommonConfigSection> CreateChildSections(string nodeName)
        {
            var result = new List<CommonConfigSection>();

            IEnumerable<XmlNode> childNodes = null;
            if (!string.IsNullOrEmpty(nodeName))
            {
                // A dotted path becomes an XPath relative to this node, so "Feeds.Feed" selects
                // the Feed elements under Feeds children. Empty segments are dropped, so "a..b"
                // becomes "a/b".
                if (nodeName.Contains("."))
                {
                    nodeName = string.Join("/", nodeName.Split(new string[]{"."}, StringSplitOptions.RemoveEmptyEntries));
                }
                // Matches are filtered only for comments, so a path that selects text nodes
                // returns them as sections too.
                var nodeList = _configSectionNode.SelectNodes(nodeName) != null ? _configSectionNode.SelectNodes(nodeName).Cast<XmlNode>() : null;

                if (nodeList != null)
                    childNodes =
                        from node in nodeList
                        where node.NodeType != XmlNodeType.Comment
                        select node;
            }
            else
            {
                // With no path, every direct child except comments is returned, including text or
                // CDATA nodes, which have no attributes.
                childNodes =
                    from node in _configSectionNode.ChildNodes.Cast<XmlNode>()
                    where node.NodeType != XmlNodeType.Comment
                    select node;
            }

            foreach (var childNode in childNodes)
            {
                result.Add(new CommonConfigSection(childNode));
            }
            return result;
        }

        public CommonConfigSection GetSection(string nodeName)
        {
            var result = GetSections(nodeName);
            if (result != null && result.Length > 0)
            {
                // One match is returned, no match returns null and several throw, so a caller can
                // tell absence from ambiguity.
                if (result.Length > 1)
                    throw new ArgumentException("Found more than one matching configuration value. Your request was not unique");

                return result[0];
            }

            return null;
        }

        public override string ToString()
        {
            if (_configSectionNode != null)
            {
                return string.Format("{0}", _configSectionNode.Name);
            }
            return base.ToString();
        }

        /// <summary>
        /// Indexer form of GetSection, so section["Feeds.Feed"] follows the same one, null or throw
        /// rules.
        /// </summary>
        public CommonConfigSection this[string section] { get { return GetSection(section); } }

        /// <summary>
        /// Gets the trimmed inner XML of the ConfigSection
        /// </summary>
        public string Text
        {
            get
            {
                // Trim removes only the surrounding whitespace; any child markup stays in the
                // string.
                return _configSectionNode.InnerXml.Trim();
            }
        }

        /// <summary>
        /// Reports the name of the key attribute found (Name, name, Id or id, in that order); empty
        /// when none exists.
        /// </summary>
        public static string FindKeyAttribute(XmlNode node)
        {
            var keyAttributeName = string.Empty;
            // Nodes without attributes, including non-element nodes, give an empty string. The
            // checks run in order, so Name wins when both Name and id exist.
            if (node.Attributes != null && node.Attributes.Count > 0)
            {
                if (node.Attributes["Name"] != null)
                {
                    keyAttributeName = "Name";
                }
                else if (node.Attributes["name"] != null)
                {
                    keyAttributeName = "name";
                }
                else if (node.Attributes["Id"] != null)
                {
                    keyAttributeName = "Id";
                }
                else if (node.Attributes["id"] != null)
                {
                    keyAttributeName = "id";
                }
            }
            return keyAttributeName;
        }
    }
}
