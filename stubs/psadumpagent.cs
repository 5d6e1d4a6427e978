// Stand-in for the dump agent: its parameters and environment. It dumps no content: Dump() writes
// into the session path the file dump.txt, which names the flags it was given and each object it
// would dump, logs each object, and fails when a selected object is not in the panel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using psa9dumpagent;
using psabackupcommon.Logger;

namespace psadumpagent
{
    public enum DumpConfigurationMode
    {
        all,
        plansOnly,
        templatesOnly
    }

    public enum DumpMsSqlFormat
    {
        Native
    }

    /// <summary>
    /// What the dump agent is asked to do.
    /// </summary>
    public class DumpParams
    {
        public bool MigrationMode;
        public bool ConfigurationOnly;
        public int m_verboseLevel;
        public string m_sessionPath;
        public string m_repositoryUrl;
        public bool m_deferredContentMode;
        public string m_deferredContentAgentUrl;
        public string m_deferredContentAgentLogin;
        public string m_deferredContentAgentPassword;
        public string m_deferredContentTransport;
        public DumpMsSqlFormat m_msSqlDumpFormat;
        public string m_mysqlDumpBinaryPath;
        public bool m_dumpAdminInfo;
        public bool m_dumpServerInfo;
        public bool DumpLicense;
        public DumpConfigurationMode m_dumpConfigurationMode;
    }

    /// <summary>
    /// A dump session: the panel's structure and the objects chosen to dump, by kind. A kind starts
    /// as all of that kind in the panel; Select replaces it and Exclude removes from it.
    /// </summary>
    public class DumpEnv : IDisposable
    {
        private static readonly string[] s_kinds = { "reseller", "client", "domain" };

        private readonly DumpParams m_params;
        /// <summary>
        /// The chosen objects of each kind that has been selected or excluded from.
        /// </summary>
        private readonly Dictionary<string, List<string>> m_selected = new Dictionary<string, List<string>>();

        public readonly PsaStructure PsaStructure = new PsaStructure();
        public string remoteDbServers;

        public DumpEnv(DumpParams dumpParams)
        {
            m_params = dumpParams;
        }

        /// <summary>
        /// The objects of a kind that are in the panel, read when a dump or an exclusion needs them.
        /// </summary>
        private string[] inPanel(string kind)
        {
            switch (kind)
            {
                case "reseller":
                    return PsaStructure.GetResellers();
                case "client":
                    return PsaStructure.GetAllAccounts().Where(PsaStructure.IsClient).ToArray();
                default:
                    return PsaStructure.GetAllDomains();
            }
        }

        private List<string> selected(string kind)
        {
            if (!m_selected.ContainsKey(kind))
            {
                m_selected[kind] = new List<string>(inPanel(kind));
            }
            return m_selected[kind];
        }

        public void SelectResellers(string[] logins)
        {
            m_selected["reseller"] = new List<string>(logins);
        }

        public void SelectClients(string[] logins)
        {
            m_selected["client"] = new List<string>(logins);
        }

        public void SelectDomains(string[] names)
        {
            m_selected["domain"] = new List<string>(names);
        }

        public void ExcludeResellers(string[] logins)
        {
            selected("reseller").RemoveAll(logins.Contains);
        }

        public void ExcludeClients(string[] logins)
        {
            selected("client").RemoveAll(logins.Contains);
        }

        public void ExcludeDomains(string[] names)
        {
            selected("domain").RemoveAll(names.Contains);
        }

        public string getPsaDumpLogPath()
        {
            return Path.Combine(m_params.m_sessionPath, "psadump.log");
        }

        /// <summary>
        /// Writes dump.txt: one "flag=value" line a flag, then one "kind name" line an object.
        /// </summary>
        public void Dump()
        {
            List<string> lines = new List<string>();
            lines.Add("configuration-only=" + m_params.ConfigurationOnly);
            lines.Add("admin-info=" + m_params.m_dumpAdminInfo);
            lines.Add("server=" + m_params.m_dumpServerInfo);
            lines.Add("license=" + m_params.DumpLicense);
            lines.Add("configuration-mode=" + m_params.m_dumpConfigurationMode);
            using (StreamWriter log = new StreamWriter(getPsaDumpLogPath(), true))
            {
                foreach (string kind in s_kinds)
                {
                    string[] objects = inPanel(kind);
                    foreach (string name in selected(kind))
                    {
                        bool found = Array.IndexOf(objects, name) >= 0;
                        string message = found ? "Dumping the " + kind + " " + name : "The " + kind + " " + name + " is not in the panel";
                        Logger.Log(found ? Loglevel.Info : Loglevel.Error, message);
                        log.WriteLine(message);
                        if (!found)
                        {
                            throw new InvalidOperationException(message);
                        }
                        lines.Add(kind + " " + name);
                    }
                }
            }
            File.WriteAllLines(Path.Combine(m_params.m_sessionPath, "dump.txt"), lines);
        }

        /// <summary>
        /// Writes the marker file execute-result, which says "failed" or "success".
        /// </summary>
        public static void writeExecuteResult(string path, bool failed)
        {
            File.WriteAllText(Path.Combine(path, "execute-result"), failed ? "failed" : "success");
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The dump agent's cache of virtual host content; the stand-in keeps none.
    /// </summary>
    public static class VHostContentBuilder
    {
        public static void ResetCache()
        {
        }
    }

    /// <summary>
    /// The dump agent's cache of dumped objects; the stand-in keeps none.
    /// </summary>
    public static class PSADumpObject
    {
        public static void ResetCache()
        {
        }
    }
}
