/*
 * Holds the common and local XML documents, finds them by searching upward from a start folder and
 * answers section lookups against them, with the local document taking precedence. A one-shot
 * timer, re-armed after every tick, checks the watched file's last write time about once a second.
 * When that time is newer than the last load, the timer reloads both documents and raises
 * ConfigurationChanged. The documents start empty, so Load or Refresh must run before lookups find
 * anything. Section names are dotted paths that become XPath expressions under any GlobalConfig
 * element.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;

namespace Torvano.CommonConfiguration
{
    internal class Manager
    {
        /// <summary>
        /// An empty handler lets the event be raised even when no one has subscribed.
        /// </summary>
        public event ConfigurationChangedHandler ConfigurationChanged = () => { };

        private object _configSync = new object();
        private string _startPath = string.Empty;
        private readonly Func<string> m_PathResolver;
        private XmlDocument _commonConfigXml = new XmlDocument();
        private XmlDocument _localConfigXml = new XmlDocument();
        /// <summary>
        /// This is the file whose write time the timer compares: the local file when one was found,
        /// otherwise the common file. It stays null until a load finds either file, and keeps its
        /// previous value if a later load finds neither.
        /// </summary>
        private FileInfo m_ConfigFileInfo;
        private Timer m_WatcherTimer;
        private Dictionary<string, Dictionary<string, string>> _ConfigValues;
        public Dictionary<string, Dictionary<string, string>> ConfigValues
        {
            get { return _ConfigValues; }
            set { _ConfigValues = value; }
        }
        /// <summary>
        /// Each successful load replaces this with the watched file's write time, which the timer
        /// compares against.
        /// </summary>
        private DateTime m_LastFileDate = DateTime.Now;

        public Manager(Func<string> pathResolver)
        {
            m_PathResolver = pathResolver;
            m_WatcherTimer = new Timer(OnWatcherTimer);
            // The timer is due once after a second and has no period. Each callback re-arms it in
            // its finally block, so ticks never overlap and a failing tick does not stop the
            // polling.
            m_WatcherTimer.Change(1000, Timeout.Infinite);
        }

        private void OnWatcherTimer(object state)
        {
            try
            {
                if (m_ConfigFileInfo != null)
                {
                    m_ConfigFileInfo.Refresh();
                    if (m_LastFileDate < m_ConfigFileInfo.LastWriteTime)
                    {
                        // Refresh runs before the event so handlers read the freshly loaded
                        // documents. It records the file's time only once the reload succeeded,
                        // so a failed one is tried again.
                        Refresh();
                        ConfigurationChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only traced, and the documents from the last good load stay in use.
                Trace.TraceError("CommonConfiguration Error, watching {0}: {1}", m_ConfigFileInfo.FullName, ex.Message);
            }
            finally
            {
                m_WatcherTimer.Change(1000, Timeout.Infinite);
            }
        }

        public void Load()
        {
            Refresh();
        }

        public void Refresh()
        {
            // Serializes reloads; lookups below read the document fields without this lock. The
            // files load into new documents that replace the fields only when both have loaded, so
            // a lookup sees either the old or the new document, and a failed load keeps the old.
            lock (_configSync)
            {
                ConfigValues = new Dictionary<string, Dictionary<string, string>>();
                // The resolver runs on every reload, so the folder where the search starts can
                // change between reloads.
                _startPath = m_PathResolver();
                // Fresh documents with a null XmlResolver do not fetch external DTDs or entities
                // referenced by the files.
                var commonConfigXml = new XmlDocument { XmlResolver = null };
                var localConfigXml = new XmlDocument { XmlResolver = null };
                var configFileInfo = m_ConfigFileInfo;

                string sCommonConfigFullPath = FindConfig(CommonConfigPooler.CONFIG_NAME, false);
                string sLocalConfigFullPath = FindConfig(CommonConfigPooler.LOCAL_CONFIG_NAME, false);

                if (!string.IsNullOrEmpty(sCommonConfigFullPath))
                {
                    commonConfigXml.Load(sCommonConfigFullPath);
                    configFileInfo = new FileInfo(sCommonConfigFullPath);
                }

                if (!string.IsNullOrEmpty(sLocalConfigFullPath))
                {
                    localConfigXml.Load(sLocalConfigFullPath);
                    configFileInfo = new FileInfo(sLocalConfigFullPath);
                }
                else if (!string.IsNullOrEmpty(sCommonConfigFullPath))
                {
                    // Without a local file, the local field points to the common document, so
                    // lookups that try local first see the common settings in both steps. When
                    // neither file exists, both documents stay empty and every lookup misses.
                    localConfigXml = commonConfigXml;
                }
                _commonConfigXml = commonConfigXml;
                _localConfigXml = localConfigXml;
                m_ConfigFileInfo = configFileInfo;

                if (m_ConfigFileInfo != null)
                {
                    m_LastFileDate = m_ConfigFileInfo.LastWriteTime;
                }
            }
        }

        //DO FIND IN THE APP STARTED FOLDER
        //IF NOT FOUND: DO FIND IN THE APP PARENT FOLDER
        //WARNING !!! CAN RUN UNTIL ROOT FOLDER
        private string FindConfig(string fileNameToSearch, bool isMandatory = true)
        {
            // Checks the start folder, then each parent in turn until LevelUp reports the root,
            // and returns the first hit's folder joined with the file name. Refresh passes
            // isMandatory false, so a missing file yields an empty string instead of an exception.
            string sConfigFilePath = _startPath;
            var isRoot = false;
            var configFileExists = File.Exists(sConfigFilePath + Path.DirectorySeparatorChar + fileNameToSearch);

            while (!configFileExists && !isRoot)
            {
                sConfigFilePath = LevelUp(sConfigFilePath, ref isRoot);
                configFileExists = File.Exists(sConfigFilePath + Path.DirectorySeparatorChar + fileNameToSearch);
            }

            if (!configFileExists)
            {
                if (!isMandatory)
                {
                    return string.Empty;
                }else
                {
                    //CANNOT FIND CONFIG FILE: FAULT EXCEPTION
                    throw new Exception(string.Format("Config file '{0}' not found !", fileNameToSearch));
                }
            }
            return sConfigFilePath + Path.DirectorySeparatorChar + fileNameToSearch;
        }

        private string LevelUp(string path, ref bool isRoot)
        {
            // Cuts off the last separator and everything after it. On Windows, C:\app\bin becomes
            // C:\app, then C:, which has no separator left, so one is appended to give C:\ and it
            // is flagged as root. On Unix, /opt becomes an empty string, then / as root.
            var pathResult = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
            if (pathResult.LastIndexOf(Path.DirectorySeparatorChar) == -1)
            {
                pathResult += Path.DirectorySeparatorChar;
                isRoot = true;
            }
            else
            {
                isRoot = false;
            }
            return pathResult;
        }

        public bool Contains(string section)
        {
            // Section "Feeds.Primary" becomes //GlobalConfig/Feeds/Primary. A match in either
            // document counts, and duplicate matches are not rejected here.
            var node = _localConfigXml.SelectSingleNode("//GlobalConfig/" + string.Join("/", section.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries)));
            if (node != null)
            {
                return true;
            }
            var nodeFromCommon = _commonConfigXml.SelectSingleNode("//GlobalConfig/" + string.Join("/", section.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries)));

            return (nodeFromCommon != null);
        }

        public XmlNode this[string section]
        {
            get
            {
                var sNodeCommand = "//GlobalConfig/" + string.Join("/", section.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries));

                // Local matches win outright, and the common document is searched only when the
                // local one has none. More than one match in the searched document throws instead
                // of picking one, and a miss in both documents also throws, so this never returns
                // null.
                var xmlNodeList = _localConfigXml.SelectNodes(sNodeCommand);
                if (xmlNodeList != null && xmlNodeList.Count > 0)
                {
                    if (xmlNodeList.Count > 1)
                        throw new ArgumentException("Found more than one matching configuration value. Your request was not unique");

                    return xmlNodeList[0];
                }

                xmlNodeList = _commonConfigXml.SelectNodes(sNodeCommand);
                if (xmlNodeList != null && xmlNodeList.Count > 0)
                {
                    if (xmlNodeList.Count > 1)
                        throw new ArgumentException("Found more than one matching configuration value. Your request was not unique");

                    return xmlNodeList[0];
                }
                throw new ArgumentException("Section '" + section + "' not found");
            }
        }

        internal XmlNode GetNodeWithAttribute(string section, string attributeName)
        {
            // An empty attribute name falls back to the strict indexer, with its duplicate and
            // not-found exceptions.
            if (String.IsNullOrEmpty(attributeName))
                return this[section];

            var sNodeCommand = "//GlobalConfig/" + string.Join("/", section.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries));

            // SelectSingleNode takes the first match without checking for duplicates. The local
            // node counts only if it carries the attribute, so attributes fall back one at a time:
            // with local <Db Timeout="5"/> and common <Db Timeout="30" Host="h"/>, Timeout reads 5
            // and Host reads h.
            var xmlNode = _localConfigXml.SelectSingleNode(sNodeCommand);

            if (xmlNode != null
                && xmlNode.Attributes != null
                && xmlNode.Attributes.Count > 0
                && xmlNode.Attributes.GetNamedItem(attributeName) != null)
            {
                return xmlNode;
            }

            xmlNode = _commonConfigXml.SelectSingleNode(sNodeCommand);
            if (xmlNode != null
                && xmlNode.Attributes != null 
                && xmlNode.Attributes.Count > 0 
                && xmlNode.Attributes.GetNamedItem(attributeName) != null)
            {
                return xmlNode;
            }

            // Returns null when neither document has the section with that attribute, and the
            // caller decides whether to throw.
            return null;
        }
    }
}
