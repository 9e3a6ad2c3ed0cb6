/*
 * Gives the whole process one static entry point to settings kept in two XML files: a common one
 * and an optional local one, named by the constants below. The static constructor builds a
 * Manager, loads both files at once and passes the Manager's change event on as
 * ConfigurationChanged. Section names are dotted paths under the GlobalConfig element. Every
 * lookup goes through the Manager, which prefers the local file, and the resulting nodes are
 * wrapped in CommonConfigSection to read attributes. Unlike the section class, the attribute
 * readers here throw when the attribute is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Torvano.CommonConfiguration
{
    public delegate void ConfigurationChangedHandler();

    public static class CommonConfigPooler
    {
        public const string CONFIG_NAME = "Trade1CommonConfiguration.xml";
        public const string LOCAL_CONFIG_NAME = "Trade1CommonConfigurationLocal.xml";

        private static Manager _manager { get; set; }
        /// <summary>
        /// Starting with an empty handler lets the event be raised without a null check, whether or
        /// not anyone has subscribed.
        /// </summary>
        public static event ConfigurationChangedHandler ConfigurationChanged = () => { };

        public static Func<string> PathResolver { get; set; }

        static CommonConfigPooler()
        {
            // The default is the entry assembly's folder, falling back to this assembly when there
            // is no entry assembly. The Manager reads this property through a lambda on every
            // Refresh, so a resolver assigned later takes effect on the next reload, not on the
            // load done here.
            PathResolver = () => Path.GetDirectoryName((Assembly.GetEntryAssembly()??Assembly.GetExecutingAssembly()).Location);
            _manager = new Manager(() => PathResolver());
            _manager.Load();
            _manager.ConfigurationChanged += _manager_ConfigurationChanged;
        }

        static void _manager_ConfigurationChanged()
        {
            ConfigurationChanged();
        }

        public static List<string> CommandLineArgs { get; set; }

        public static void Refresh()
        {
            _manager.Refresh();
        }

        public static bool Contains(string sectionName, string attributeName)
        {
            // The section check uses single-node lookups, but the fallback through the Manager
            // indexer throws when a document holds more than one match.
            if (_manager.Contains(sectionName))
            {
                // Like GetConfigValue, a local section without the attribute does not hide the
                // common one.
                var node = _manager.GetNodeWithAttribute(sectionName, attributeName) ?? _manager[sectionName];
                var section = new CommonConfigSection(node);

                return section.Contains(attributeName);
            }
            return false;
        }

        public static bool Contains(string sectionName)
        {
            return _manager.Contains(sectionName);
        }


        public static string GetConfigValue(string sectionName, string attributeName)
        {
            // The local node is picked only if it carries the attribute, otherwise the common one,
            // so each attribute falls back on its own. A missing attribute throws here, so the
            // typed readers below return their default only when a value exists but does not
            // parse.
            var node = _manager.GetNodeWithAttribute(sectionName, attributeName);
            if (node == null)
                throw new Exception(string.Format("CommonConfiguration Error, Could not find attribute {0} in section {1}", attributeName ,sectionName));
            
            var configSection = new CommonConfigSection(node);
            return configSection.GetConfigValue(attributeName);
        }
        
        public static int GetInt32(string section, string key)
        {
            return GetInt32(section, key, 0);
        }

        public static int GetInt32(string section, string key, int def)
        {
            int number;
            // Parsing uses the current culture's number format; "abc" gives def, while a missing
            // key throws in GetConfigValue.
            if (int.TryParse(GetConfigValue(section, key), out number))
            {
                return number;
            }
            return def;
        }


        public static double GetDouble(string section, string key)
        {
            return GetDouble(section, key, 0);
        }

        public static double GetDouble(string section, string key, double def)
        {
            double number;
            if (double.TryParse(GetConfigValue(section, key), out number))
            {
                return number;
            }
            return def;
        }
        
        public static Boolean GetBoolean(string section, string key)
        {
            return GetBoolean(section, key, false);
        }

        public static Boolean GetBoolean(string section, string key, Boolean def)
        {
            Boolean boolean;
            // Boolean.TryParse accepts only true or false, in any letter case and with surrounding
            // whitespace, so values such as 1 or yes give def.
            if (Boolean.TryParse(GetConfigValue(section, key), out boolean))
            {
                return boolean;
            }
            return def;
        }

        public static IPEndPoint GetIPEndPoint(string section, string key)
        {
            var value = GetConfigValue(section, key).Split(':');
            IPAddress address;
            if (IPAddress.TryParse(value[0], out address))
                return new IPEndPoint(address, value.Length > 1 ? (int.Parse(value[1])) : 0);

            // Only the first resolved address is used.
            var addresses = Dns.GetHostAddresses(value[0]);
            if (!addresses.Any())
                throw new ApplicationException(string.Format("Could not resolve host or ip: {0}", value[0]));

            return new IPEndPoint(addresses[0], value.Length > 1 ? (int.Parse(value[1])) : 0);
        }

        public static CommonConfigSection[] GetSections(string section)
        {
            return GetSections(section, null);
        }

        public static CommonConfigSection[] GetSections(string section, string nodeName)
        {
            // The Manager indexer throws when the section is missing or matches more than once; a
            // null nodeName returns every non-comment child.
            var node = _manager[section];
            var configSection = new CommonConfigSection(node);

            return configSection.GetSections(nodeName);
        }

        public static CommonConfigSection GetSection(string section)
        {
            var node = _manager[section];
            if (node == null)
                throw new ArgumentException("configuration section doesn't exist");

            return new CommonConfigSection(node);
        }

        /// <summary>
        /// Gets the trimmed inner XML of the given section
        /// </summary>
        public static string Text(string section)
        {
            // Follows the same lookup rules as GetSections; the inner XML includes any child
            // markup, not only text.
            var node = _manager[section];
            return node.InnerXml.Trim();
        }
    }
}
