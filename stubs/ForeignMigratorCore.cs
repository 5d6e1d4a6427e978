// Stand-in for the migration manager that loads the agent (the host): only the types and members
// that the agent calls. The host itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace ForeignMigratorCore
{
    /// <summary>
    /// Parameters the host hands to the agent; the agent reads none of them.
    /// </summary>
    public class MigrationParameters
    {
    }

    /// <summary>
    /// What the host asks a dump for and gets back.
    /// </summary>
    public class DumpDescription
    {
        public string m_RemoteNativeDumpDirectory;
        public bool m_DeferredContentMode;
        public psabackupcommon.ConnectionParameters m_ConnectionParameters;
        public bool m_MssqlNativeBackupModeSupported;
        public string m_mysqlDumpBinaryPath;
        public string m_RegisteredDbServersInfo;
    }

    /// <summary>
    /// Capabilities and usage of the server or of one domain, kept as "name=value" lines.
    /// </summary>
    public class CapabilityInfo
    {
        public readonly List<string> Components = new List<string>();
        public readonly List<string> AddonComponents = new List<string>();
        public readonly List<string> Misc = new List<string>();
        public readonly List<string> Resources = new List<string>();
        /// <summary>
        /// One "type host:port local|remote version" line a server.
        /// </summary>
        public readonly List<string> DatabaseServers = new List<string>();

        public void AddComponent(string name, string value)
        {
            AddComponent(name, value, false);
        }

        public void AddComponent(string name, string value, bool isAddon)
        {
            (isAddon ? AddonComponents : Components).Add(name + "=" + value);
        }

        public void AddMisc(string name, string value)
        {
            Misc.Add(name + "=" + value);
        }

        public void AddResource(string name, string value)
        {
            Resources.Add(name + "=" + value);
        }

        public void AddDatabaseServer(string type, string host, string port, bool isLocalhost, string version)
        {
            DatabaseServers.Add(type + " " + host + ":" + port + " " + (isLocalhost ? "local" : "remote") + " " + version);
        }
    }

    /// <summary>
    /// What a dump is limited to.
    /// </summary>
    public enum QuickInfoBackupFilter
    {
        plans,
        templates
    }

    /// <summary>
    /// Reads and writes the host's quick info XML.
    /// </summary>
    public static class QuickInfo
    {
        /// <summary>
        /// Reads the names of the reseller, client and domain elements of a quick info document,
        /// and its root-level options: admin-info, server and license as true, filter as its value.
        /// </summary>
        public static void parseQuickInfo(string quickInfo, out Dictionary<string, object> backupParams,
            out string[] resellers, out string[] clients, out string[] domains)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(quickInfo);
            resellers = names(doc, "reseller");
            clients = names(doc, "client");
            domains = names(doc, "domain");
            backupParams = new Dictionary<string, object>();
            foreach (XmlElement option in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                if (option.Name == "admin-info" || option.Name == "server" || option.Name == "license")
                {
                    backupParams[option.Name] = true;
                }
                else if (option.Name == "filter")
                {
                    backupParams["filter"] = Enum.Parse<QuickInfoBackupFilter>(option.InnerText.Trim());
                }
            }
        }

        private static string[] names(XmlDocument doc, string element)
        {
            return doc.GetElementsByTagName(element).OfType<XmlElement>().Select(e => e["name"].InnerText).ToArray();
        }

        /// <summary>
        /// Writes the shared IPs, then the exclusive ones, each as ip/shared|exclusive/source.
        /// </summary>
        public static string writeIpMap(string[] shared, string[] exclusive)
        {
            StringBuilder str = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter xmlWriter = XmlWriter.Create(str, settings))
            {
                xmlWriter.WriteStartElement("ip-map");
                foreach (string[] pool in new string[][] { shared, exclusive })
                {
                    foreach (string ip in pool)
                    {
                        xmlWriter.WriteStartElement("ip");
                        xmlWriter.WriteStartElement(pool == shared ? "shared" : "exclusive");
                        xmlWriter.WriteElementString("source", ip);
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();
                    }
                }
                xmlWriter.WriteEndElement();
            }
            return str.ToString();
        }
    }

    public class MigratorException : Exception
    {
        public MigratorException(string message) : base(message)
        {
        }
    }

    public static class MigratorConfig
    {
        /// <summary>
        /// The host's folder for temporary dumps; the host sets it.
        /// </summary>
        public static string DumpTempDir;
    }
}

namespace ForeignMigratorCore.Logger
{
    /// <summary>
    /// The host's log: here, standard error.
    /// </summary>
    public static class Logger
    {
        public static void Debug(string message)
        {
            Console.Error.WriteLine("[debug] " + message);
        }
    }
}
