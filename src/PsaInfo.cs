/*
 * Collects information about a hosting panel's accounts and resource usage and runs a full dump of
 * it for migration. The constructor builds a configuration-only dump environment of type TDumpEnv
 * by reflection. getQuickInfo, getShallowInfo and getIpAddressXml walk that environment's
 * PsaStructure through resellers, clients and domains, and write XML or an IP map. The two info
 * methods first call fillResourceUsage, which queries the panel database directly and rebuilds
 * m_serverResourceUsage and m_domainsResourceUsage; the domain collectors merge into one entry per
 * domain name through getDomainResourceUsage. Dump builds its own environment with content
 * enabled, selects or excludes accounts from the parsed selection, runs the dump, records the
 * outcome and disposes the environment.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Reflection;
using PsaFactory;
using Logger = psabackupcommon.Logger.Logger;
using AbstractLogWriter = psabackupcommon.Logger.AbstractLogWriter;
using Loglevel = psabackupcommon.Logger.Loglevel;
using psabackupcommon;
using System.Linq;
using psadumpagent;
using psa9dumpagent;
using ForeignMigratorCore;
using psadumpschema;

namespace CyteVo
{
    /// <summary>
    /// Abstract class for gathering information about old PSA host
    /// </summary>
    public abstract partial class PsaInfo<TDumpEnv> : PsaInfoBase where TDumpEnv : DumpEnv
    {
        /// <summary>
        /// DumpEnv object
        /// </summary>
        protected TDumpEnv m_dumpEnv;

        /// <summary>
        /// Dump parameters
        /// </summary>
        private DumpParams m_dumpParams;

        /// <summary>
        /// Capability info for domains
        /// </summary>
        protected Dictionary<string, ForeignMigratorCore.CapabilityInfo> m_domainsResourceUsage;

        /// <summary>
        /// Capability info for server
        /// </summary>
        private ForeignMigratorCore.CapabilityInfo m_serverResourceUsage;

        /// <summary>
        /// Class constructor
        /// </summary>
        static PsaInfo()
        {
            // A static constructor in a generic class runs once for each closed type, so every
            // distinct TDumpEnv used with PsaInfo calls AddLogWriter once. Messages from the dump
            // agent's Logger then reach the migrator log through MigratorLogWriter.
            Logger.AddLogWriter(new MigratorLogWriter("migrator"));
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="parameters">Migrator parameters</param>
        public PsaInfo(MigrationParameters parameters)
        {
            // applyParams has to run here because every info method reads m_dumpEnv, and nothing
            // else assigns it.
            applyParams(parameters);
        }

        /// <summary>
        /// Apply migration parameters to plugin.
        /// New implementation of applyParams.
        /// </summary>
        /// <param name="parameters"></param>
        private void applyParams(MigrationParameters parameters)
        {
            // A new DumpParams is made for each instance. Dump makes its own separate DumpParams,
            // so settings chosen here apply only to the environment used for reading structure.
            m_dumpParams = new DumpParams();

            // Magic flags for less zalnotor version dependencies
            m_dumpParams.MigrationMode = true;
            m_dumpParams.ConfigurationOnly = true;  // important for backup without data
            m_dumpParams.m_verboseLevel = -1; // don't print zalnotor messages
            // The environment built here only serves structure queries for the XML methods. Real
            // dumps never use it, because Dump builds a second environment with ConfigurationOnly
            // false.
            m_dumpEnv = newDumpEnv(m_dumpParams);
        }

        /// <summary>
        /// Creates a TDumpEnv by reflection because the generic constraint only guarantees a
        /// DumpEnv subclass and cannot express a constructor that takes parameters.
        /// </summary>
        private TDumpEnv newDumpEnv(DumpParams dumpParams)
        {
            // GetConstructor with a type array finds only a public instance constructor whose
            // single parameter exactly matches DumpParams' runtime type. TDumpEnv must declare
            // one, or ci comes back null.
            ConstructorInfo ci = typeof(TDumpEnv).GetConstructor(new Type[] { dumpParams.GetType() });
            // ConstructorInfo.Invoke wraps any exception the constructor throws in a
            // TargetInvocationException, so callers see that type rather than the original one.
            return (TDumpEnv)ci.Invoke(new object[] { dumpParams });
        }

        /// <summary>
        /// Creates 'ip-pool' node in XML
        /// </summary>
        /// <param name="xmlWriter">XmlWriter object</param>
        /// <param name="accountLogin">account login</param>
        private void writeIpPool(XmlWriter xmlWriter, string accountLogin)
        {
            // The IPs are looked up by login. A null or empty result writes nothing, which leaves
            // the caller's enclosing element empty.
            string[] ips = m_dumpEnv.PsaStructure.GetAccountIps(accountLogin);

            if (ips != null && ips.Length > 0)
            {
                foreach (string ip in ips)
                {
                    writeIp(xmlWriter, accountLogin, ip);
                }
            }
        }

        private void writeIp(XmlWriter xmlWriter, string accountLogin, string ip)
        {
            xmlWriter.WriteStartElement("ip");

            // Only an exact, case-sensitive "exclusive" produces the exclusive element. Every
            // other type string, including null or an unknown value, is written as shared.
            if (m_dumpEnv.PsaStructure.GetAccountIpType(accountLogin, ip) == "exclusive")
            {
                xmlWriter.WriteStartElement("exclusive");
            }
            else
            {
                xmlWriter.WriteStartElement("shared");
            }

            xmlWriter.WriteElementString("source", ip);
            // Closes the exclusive or shared element. The second WriteEndElement then closes <ip>,
            // so the two calls must stay in this order.
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes domains in xml
        /// </summary>
        /// <param name="xmlWriter">Xml writer</param>
        /// <param name="ownerLogin">Owner of domains</param>
        /// <param name="domains">Domains</param>
        /// <param name="vendorLogin">Vendor login</param>
        private void writeDomains(XmlWriter xmlWriter, string ownerLogin, string[] domains, string vendorLogin)
        {
            // Writes one <domain><name>…</name></domain> per entry without a wrapper. Callers that
            // want a <domains> element open and close it themselves, as writeClients and
            // getQuickInfo do.
            if (domains != null && domains.Length > 0)
            {
                foreach (string domain in domains)
                {
                    xmlWriter.WriteStartElement("domain");
                    xmlWriter.WriteElementString("name", domain);
                    xmlWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Writes clients in xml
        /// </summary>
        /// <param name="xmlWriter">Xml writer</param>
        /// <param name="clients">Clients</param>
        /// <param name="vendorLogin">Vendor login</param>
        private void writeClients(XmlWriter xmlWriter, string[] clients, string vendorLogin)
        {
            // Each client becomes <client><name>…</name>, followed by an optional <domains> block.
            // A null or empty array writes nothing.
            if (clients != null && clients.Length > 0)
            {
                foreach (string client in clients)
                {
                    xmlWriter.WriteStartElement("client");
                    xmlWriter.WriteElementString("name", client);
                    // The domains of each client are fetched by login, and the result's Length is
                    // read directly, so GetDomains is expected to return an array, possibly empty.
                    string[] domains = m_dumpEnv.PsaStructure.GetDomains(client);
                    // The <domains> wrapper appears only when the client has at least one domain.
                    // A client with none is written as just <client><name>c1</name></client>.
                    if (domains.Length > 0)
                    {
                        xmlWriter.WriteStartElement("domains");
                        writeDomains(xmlWriter, client, domains, vendorLogin);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Builds the compact object list: reseller, client and domain names only, with no
        /// templates or plans.
        /// </summary>
        public override string getQuickInfo()
        {
            ForeignMigratorCore.Logger.Logger.Debug("AgentQuickInfo::getQuickInfo start");

            // This refreshes both resource-usage fields before the list is built. The XML below
            // does not read them, so this call only has the effect of rebuilding that state.
            fillResourceUsage(DumpConfigurationMode.all);

            //
            // Create XML document
            //
            StringBuilder str = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");

            // The output goes to a StringBuilder. For a text target, XmlWriter ignores the
            // Encoding setting when it writes a declaration and would state UTF-16.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.Encoding = Encoding.UTF8;
            // The declaration is omitted from the writer because the StringBuilder was seeded with
            // a hand-written UTF-8 declaration. Without this, the result would carry two
            // declarations.
            settings.OmitXmlDeclaration = true;
            using (XmlWriter xmlWriter = XmlWriter.Create(str, settings))
            {
                // With OmitXmlDeclaration set, WriteStartDocument emits nothing, so the seeded
                // declaration stays the only one.
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("migration-objects-list");

                // Getting resellers
                string[] resellers = m_dumpEnv.PsaStructure.GetResellers();
                // Each reseller is written as
                // <reseller><name/><clients>…</clients><domains>…</domains></reseller>, and empty
                // wrappers are skipped. Example: reseller r1 with client c1 owning d1, plus its
                // own domain d2, gives
                // <reseller><name>r1</name><clients><client><name>c1</name><domains><domain><name>d1</name></domain></domains></client></clients><domains><domain><name>d2</name></domain></domains></reseller>.
                foreach (string reseller in resellers)
                {
                    xmlWriter.WriteStartElement("reseller");
                    xmlWriter.WriteElementString("name", reseller);
                    // The clients of each reseller are fetched by login, and the reseller login is
                    // passed as vendorLogin.
                    string[] clients = m_dumpEnv.PsaStructure.GetClients(reseller);
                    if (clients.Length > 0)
                    {
                        xmlWriter.WriteStartElement("clients");                        
                        writeClients(xmlWriter, clients, reseller);
                        xmlWriter.WriteEndElement();
                    }
                    // Domains that GetDomains returns for the reseller login are listed after its
                    // clients, still inside the <reseller> element.
                    string[] domains = m_dumpEnv.PsaStructure.GetDomains(reseller);
                    if (domains.Length > 0)
                    {
                        xmlWriter.WriteStartElement("domains");
                        writeDomains(xmlWriter, reseller, domains, reseller);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }

                // Clients
                writeClients(xmlWriter, m_dumpEnv.PsaStructure.GetAdminClients(), m_dumpEnv.PsaStructure.GetAccountNameFromId(m_dumpEnv.PsaStructure.GetAdminId()));

                //domains
                writeDomains(xmlWriter, m_dumpEnv.PsaStructure.GetAccountNameFromId(m_dumpEnv.PsaStructure.GetAdminId()), m_dumpEnv.PsaStructure.GetAdminDomains(), m_dumpEnv.PsaStructure.GetAccountNameFromId(m_dumpEnv.PsaStructure.GetAdminId()));

                // Storing empty elements so GUI script can show correct tick (on/off)
                xmlWriter.WriteElementString("admin-info", null);

                // A start element closed with no content is written by XmlWriter in short form as
                // <server />.
                xmlWriter.WriteStartElement("server");
                xmlWriter.WriteEndElement();

                // Closes the root element. Admin clients and admin domains were written straight
                // under it without <clients> or <domains> wrappers.
                xmlWriter.WriteEndElement();
                // WriteEndDocument would also close any element still open. Here everything is
                // already balanced.
                xmlWriter.WriteEndDocument();
                // Flush pushes buffered output into the StringBuilder so the string read after the
                // using block is complete.
                xmlWriter.Flush();
            }

            ForeignMigratorCore.Logger.Logger.Debug("AgentQuickInfo::getQuickInfo done");

            // The result is the seeded UTF-8 declaration followed by the unindented XML.
            return str.ToString();
        }

        /// <summary>
        /// Writes one element per template, named by templateConst, with a name attribute, an
        /// optional guid attribute and an is-addon flag that depends on templateType. Null or empty
        /// template lists write nothing.
        /// </summary>
        private void writeShallowTemplates(XmlWriter xmlWriter, string templateConst, string ownerId, TemplateType templateType)
        {
            string[] templates = m_dumpEnv.PsaStructure.GetTemplates(ownerId, templateType);
            if (templates != null && templates.Length > 0)
            {
                foreach (string template in templates)
                {
                    xmlWriter.WriteStartElement(templateConst);
                    xmlWriter.WriteAttributeString("name", template);
                    string guid = m_dumpEnv.PsaStructure.GetTemplateGuid(ownerId, templateType, template);
                    // The guid attribute appears only when the structure returns a non-null value
                    // for this owner, type and template.
                    if (guid != null)
                    {
                        xmlWriter.WriteAttributeString("guid", guid);
                    }

                    // false.ToString() yields "False", so ToLower produces "false". Domain
                    // templates carry is-addon="false", Addon templates carry "true", and Reseller
                    // templates carry no is-addon attribute.
                    if (templateType == TemplateType.Domain)
                    {
                        xmlWriter.WriteAttributeString("is-addon", false.ToString().ToLower());
                    }

                    if (templateType == TemplateType.Addon)
                    {
                        xmlWriter.WriteAttributeString("is-addon", true.ToString().ToLower());
                    }

                    xmlWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Unlike writeDomains, this method writes the &lt;domains&gt; wrapper itself, and only
        /// when the array is non-empty. Each domain becomes &lt;domain
        /// name&gt;&lt;preferences&gt;&lt;subscription&gt; holding its plans.
        /// </summary>
        private void writeShallowDomains(XmlWriter xmlWriter, string ownerLogin, string[] domains)
        {
            if (domains != null && domains.Length > 0)
            {
                xmlWriter.WriteStartElement("domains");

                foreach (string domain in domains)
                {
                    xmlWriter.WriteStartElement("domain");
                    xmlWriter.WriteAttributeString("name", domain);
                    xmlWriter.WriteStartElement("preferences");
                    xmlWriter.WriteStartElement("subscription");

                    // Plans are looked up by domain name with the whole environment passed along.
                    // A null or empty result leaves <subscription> empty.
                    Plan[] plans = m_dumpEnv.PsaStructure.GetDomainPlanGuid(m_dumpEnv, domain);
                    if (plans != null && plans.Length > 0)
                    {
                        foreach (Plan plan in plans)
                        {
                            xmlWriter.WriteStartElement("plan");
                            xmlWriter.WriteAttributeString("plan-guid", plan.planGuid);
                            // is_addon is a nullable bool, and only an explicit true adds
                            // is-addon="true". Null and false both leave the attribute out, so a
                            // regular plan carries only plan-guid.
                            if (plan.is_addon != null && plan.is_addon.Value == true)
                            {
                                xmlWriter.WriteAttributeString("is-addon", "true");
                            }
                            xmlWriter.WriteEndElement();
                        }
                    }

                    // Three closes in a row: subscription, then preferences, then domain.
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes a &lt;clients&gt; wrapper, or nothing when the array is null or empty. Each
        /// client gets &lt;preferences&gt; with its templates, then its domains as a sibling of
        /// &lt;preferences&gt;.
        /// </summary>
        private void writeShallowClients(XmlWriter xmlWriter, string[] clients)
        {
            if (clients != null && clients.Length > 0)
            {
                xmlWriter.WriteStartElement("clients");

                foreach (string client in clients)
                {
                    xmlWriter.WriteStartElement("client");
                    xmlWriter.WriteAttributeString("name", client);
                    xmlWriter.WriteStartElement("preferences");
                    // Templates are looked up by account id, not login. The Domain and Addon
                    // passes both use the element name domain-template and differ only in the
                    // is-addon attribute that writeShallowTemplates adds.
                    writeShallowTemplates(xmlWriter, "reseller-template", m_dumpEnv.PsaStructure.GetAccountId(client), TemplateType.Reseller);
                    writeShallowTemplates(xmlWriter, "domain-template", m_dumpEnv.PsaStructure.GetAccountId(client), TemplateType.Domain);
                    writeShallowTemplates(xmlWriter, "domain-template", m_dumpEnv.PsaStructure.GetAccountId(client), TemplateType.Addon);
                    xmlWriter.WriteEndElement();

                    // The domains are written after <preferences> is closed, so in the output they
                    // sit beside the preferences rather than inside them.
                    string[] domains = m_dumpEnv.PsaStructure.GetDomains(client);
                    if (domains.Length > 0)
                    {
                        writeShallowDomains(xmlWriter, client, domains);
                    }
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Builds the detailed object list. Under &lt;admin&gt; it writes resellers with their
        /// templates, plans, clients and domains, then the admin's own clients and domains. After
        /// that comes a &lt;server&gt; element with the admin-level templates.
        /// </summary>
        public override string getShallowInfo()
        {
            ForeignMigratorCore.Logger.Logger.Debug("AgentShallowInfo::getShallowInfo start");

            fillResourceUsage(DumpConfigurationMode.all);

            //
            // Create XML document
            //
            StringBuilder str = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.Encoding = Encoding.UTF8;
            settings.OmitXmlDeclaration = true;
            using (XmlWriter xmlWriter = XmlWriter.Create(str, settings))
            {
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("migration-objects-list");
                // Both root attributes are constants in this method, so they stay the same
                // whatever the source host holds.
                xmlWriter.WriteAttributeString("agent-name", "ZalnotorX");
                xmlWriter.WriteAttributeString("dump-version", "11.5.30");

                // Every account element nests inside <admin>. That element is closed only after
                // the admin's own domains, right before <server> opens.
                xmlWriter.WriteStartElement("admin");

                // Getting resellers
                string[] resellers = m_dumpEnv.PsaStructure.GetResellers();
                // The <resellers> wrapper is written only when there is at least one reseller.
                // Admin-level clients and domains follow it either way.
                if (resellers.Length > 0)
                {
                    xmlWriter.WriteStartElement("resellers");

                    foreach (string reseller in resellers)
                    {
                        xmlWriter.WriteStartElement("reseller");
                        xmlWriter.WriteAttributeString("name", reseller);
                        // A reseller's <preferences> holds its reseller, domain and addon
                        // templates, then a <subscription> with its plans.
                        xmlWriter.WriteStartElement("preferences");
                        writeShallowTemplates(xmlWriter, "reseller-template", m_dumpEnv.PsaStructure.GetAccountId(reseller), TemplateType.Reseller);
                        writeShallowTemplates(xmlWriter, "domain-template", m_dumpEnv.PsaStructure.GetAccountId(reseller), TemplateType.Domain);
                        writeShallowTemplates(xmlWriter, "domain-template", m_dumpEnv.PsaStructure.GetAccountId(reseller), TemplateType.Addon);
                        xmlWriter.WriteStartElement("subscription");


                        // Reseller plans are looked up by account id, whereas domain plans use the
                        // domain name. No is-addon attribute is written for reseller plans.
                        Plan[] plans = m_dumpEnv.PsaStructure.GetResellerPlanGuid(m_dumpEnv, m_dumpEnv.PsaStructure.GetAccountId(reseller));
                        if (plans != null && plans.Length > 0)
                        {
                            foreach (Plan plan in plans)
                            {
                                xmlWriter.WriteStartElement("plan");
                                xmlWriter.WriteAttributeString("plan-guid", plan.planGuid);
                                xmlWriter.WriteEndElement();
                            }

                        }

                        // Closes <subscription> and then <preferences>, so the reseller's clients
                        // and domains land directly under <reseller>.
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();

                        // writeShallowClients and writeShallowDomains write their own wrappers.
                        // The Length checks here only skip calls that would write nothing anyway.
                        string[] clients = m_dumpEnv.PsaStructure.GetClients(reseller);
                        if (clients.Length > 0)
                        {
                            writeShallowClients(xmlWriter, clients);                            
                        }
                        
                        string[] domains = m_dumpEnv.PsaStructure.GetDomains(reseller);
                        if (domains.Length > 0)
                        {
                            writeShallowDomains(xmlWriter, reseller, domains);
                        }
                        // Closes this <reseller>. After the loop, the next WriteEndElement closes
                        // <resellers>.
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement();

                }

                // Clients
                writeShallowClients(xmlWriter, m_dumpEnv.PsaStructure.GetAdminClients());
                // The admin's domains are written at the same level as <resellers> and the admin's
                // <clients>, inside <admin>.
                writeShallowDomains(xmlWriter, m_dumpEnv.PsaStructure.GetAccountNameFromId(m_dumpEnv.PsaStructure.GetAdminId()), m_dumpEnv.PsaStructure.GetAdminDomains());

                xmlWriter.WriteEndElement();

                // <server><account-templates> lists the admin's templates in the order domain,
                // addon, reseller, which differs from the reseller-first order used for accounts.
                xmlWriter.WriteStartElement("server");
                xmlWriter.WriteStartElement("account-templates");

                writeShallowTemplates(xmlWriter, "domain-template", m_dumpEnv.PsaStructure.GetAdminId(), TemplateType.Domain);
                writeShallowTemplates(xmlWriter, "domain-template", m_dumpEnv.PsaStructure.GetAdminId(), TemplateType.Addon);
                writeShallowTemplates(xmlWriter, "reseller-template", m_dumpEnv.PsaStructure.GetAdminId(), TemplateType.Reseller);

                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();

                // Closes the root element. WriteEndDocument and Flush then finish the output just
                // as getQuickInfo does.
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
                xmlWriter.Flush();
            }

            ForeignMigratorCore.Logger.Logger.Debug("AgentQuickInfo::getQuickInfo done");

            return str.ToString();
        }

        /// <summary>
        /// Gets ip-address xml for selected accounts
        /// </summary>
        /// <param name="selectedAccounts">List of selected accounts and additional information in the format of quickinfo</param>
        /// <returns>Ip mapping for domains in XML format</returns>
        public override string getIpAddressXml(string selectedAccounts)
        {
            // The raw selection string is logged before parsing, so the log shows exactly what the
            // caller asked for.
            ForeignMigratorCore.Logger.Logger.Debug(String.Format("Selected accounts: {0}", selectedAccounts));
            List<string> resellers;
            List<string> clients;
            List<string> domains;
            Dictionary<string, object> ignoreParams;
            // An empty selection makes the parser return every reseller, client and domain. The
            // backup options it returns are ignored here.
            parseSelectedAccounts(selectedAccounts, out ignoreParams, out resellers, out clients, out domains);

            List<string> sharedPool = new List<string>();
            List<string> exclusivePool = new List<string>();
            List<string> accounts = new List<string>();
            // parseSelectedAccounts always assigns new lists to these outputs, so these checks
            // always pass.
            if (resellers != null)
            {
                accounts.AddRange(resellers);
            }
            if (clients != null)
            {
                accounts.AddRange(clients);
            }
            // Reseller IPs are processed before client IPs. Each IP is classified by the type it
            // has for the account currently being checked.
            foreach (string account in accounts)
            {
                string[] ips = m_dumpEnv.PsaStructure.GetAccountIps(account);
                foreach (string ip in ips)
                {
                    // For accounts, only an exact "shared" goes to the shared pool and every other
                    // type goes to the exclusive pool. The domain loop below tests for "exclusive"
                    // instead, so an unrecognised type counts as exclusive here but as shared
                    // there.
                    if (m_dumpEnv.PsaStructure.GetAccountIpType(account, ip) == "shared")
                    {
                        // The Contains checks keep each pool free of duplicates while preserving
                        // first-seen order. An IP classified differently for two accounts ends up
                        // in both pools.
                        if (!sharedPool.Contains(ip))
                        {
                            sharedPool.Add(ip);
                        }
                    }
                    else
                    {
                        if (!exclusivePool.Contains(ip))
                        {
                            exclusivePool.Add(ip);
                        }
                    }
                }
            }

            if (domains != null && domains.Count > 0)
            {
                foreach (string domain in domains)
                {
                    // Domain IPs are taken from the domain itself. Null or empty entries are
                    // skipped before any lookup.
                    string[] ips = m_dumpEnv.PsaStructure.GetDomainIps(domain);
                    foreach (string ip in ips)
                    {
                        if (!String.IsNullOrEmpty(ip))
                        {
                            // The IP type is resolved against the domain's owner, found by turning
                            // the owner id into an account name, because IP types are stored per
                            // account.
                            string accountName = m_dumpEnv.PsaStructure.GetAccountNameFromId(m_dumpEnv.PsaStructure.GetDomainOwnerId(domain));
                            if (m_dumpEnv.PsaStructure.GetAccountIpType(accountName, ip) == "exclusive")
                            {
                                if (!exclusivePool.Contains(ip))
                                {
                                    exclusivePool.Add(ip);
                                }
                            }
                            else
                            {
                                if (!sharedPool.Contains(ip))
                                {
                                    sharedPool.Add(ip);
                                }
                            }
                        }
                    }
                }
            }
            // The two pools are handed to QuickInfo.writeIpMap in first-seen order to produce the
            // returned XML.
            return QuickInfo.writeIpMap(sharedPool.ToArray(), exclusivePool.ToArray());
        }

        /// <summary>
        /// Parses selected accounts string to list of resellers, list of clients, list of domains, dictionary with other backup options
        /// </summary>
        /// <param name="selectedAccounts">
        /// Selected accounts string. 
        /// If string is null or empty, makes collection of all server accounts.
        /// Otherwise the string is parsed in the format of quickinfo.
        /// </param>
        /// <param name="backupParams">String of keys and values of backup options 
        /// (content of the string selectedAccounts is in the format of a dictionary( key := value^key := value^...)</param>
        /// <param name="resellers">List of resellers to backup</param>
        /// <param name="clients">List of clients to backup</param>
        /// <param name="domains">List of domains to backup</param>
        private void parseSelectedAccounts(string selectedAccounts, out Dictionary<string, object> backupParams, 
            out List<string> resellers, out List<string> clients, out List<string> domains)
        {
            // The three lists and the dictionary are created first, so callers get non-null lists
            // even when parsing yields null arrays. backupParams is then replaced by whatever
            // parseQuickInfo returns.
            resellers = new List<string>();
            clients = new List<string>();
            domains = new List<string>();
            backupParams = new Dictionary<string, object>();
            if (!String.IsNullOrEmpty(selectedAccounts))
            {
                string[] resellersArray;
                string[] clientsArray;
                string[] domainsArray;
                // parseQuickInfo's out parameter overwrites the dictionary created above, so a
                // non-empty selection gets exactly the options that parser returns.
                QuickInfo.parseQuickInfo(selectedAccounts, out backupParams, out resellersArray, out clientsArray, out domainsArray);
                // Null arrays from the parser are skipped, which leaves the matching list empty
                // rather than null.
                if (resellersArray != null)
                {
                    resellers.AddRange(resellersArray);                    
                }
                if (clientsArray != null)
                {
                    clients.AddRange(clientsArray);                    
                }
                if (domainsArray != null)
                {
                    domains.AddRange(domainsArray);                    
                }
            }
            else
            {
                // With no selection, admin-info, server and license are all requested. Dump tests
                // only whether these keys are present, not their values.
                backupParams.Add("admin-info", true);
                backupParams.Add("server", true);
                backupParams.Add("license", true);
                // The full set is built from all resellers, the admin's clients and every domain.
                // Each reseller's clients are then appended after the admin's clients.
                resellers.AddRange(m_dumpEnv.PsaStructure.GetResellers());
                clients.AddRange(m_dumpEnv.PsaStructure.GetAdminClients());
                domains.AddRange(m_dumpEnv.PsaStructure.GetAllDomains());
                foreach (string reseller in resellers)
                {
                    clients.AddRange(m_dumpEnv.PsaStructure.GetClients(reseller));                    
                }
            }
        }

        /// <summary>
        /// Performs a real dump with content into the directory named by dumpDesc, limited to the
        /// parsed selection. It returns the same dumpDesc, which this method only reads.
        /// </summary>
        public override DumpDescription Dump(DumpDescription dumpDesc, string selectedAccounts)
        {
            // Decode params
            if ((dumpDesc.m_RemoteNativeDumpDirectory == null) || (dumpDesc.m_RemoteNativeDumpDirectory == ""))
            {
                // Both a null and an empty directory are rejected with ArgumentNullException
                // naming the field, before any directory is touched.
                throw new ArgumentNullException("dumpDesc.m_RemoteNativeDumpDirectory");
            }

            // Directory.CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(dumpDesc.m_RemoteNativeDumpDirectory))
            {
                Directory.CreateDirectory(dumpDesc.m_RemoteNativeDumpDirectory);
            }
            DumpParams dumpParams = new DumpParams();

            dumpParams.MigrationMode = true;
            // Content is included here, unlike the configuration-only environment made in
            // applyParams, so this dump carries data as well as settings.
            dumpParams.ConfigurationOnly = false;
            // The session path and the repository URL both point at the same target directory.
            dumpParams.m_sessionPath = dumpDesc.m_RemoteNativeDumpDirectory;
            dumpParams.m_repositoryUrl = dumpDesc.m_RemoteNativeDumpDirectory;

            // In deferred content mode, the URI, admin login and password, and transport name are
            // copied from the connection parameters. Otherwise those DumpParams fields keep their
            // defaults.
            if (dumpDesc.m_DeferredContentMode)
            {
                dumpParams.m_deferredContentMode = true;
                dumpParams.m_deferredContentAgentUrl = dumpDesc.m_ConnectionParameters.m_URI;
                dumpParams.m_deferredContentAgentLogin = dumpDesc.m_ConnectionParameters.m_AdminLogin;
                dumpParams.m_deferredContentAgentPassword = dumpDesc.m_ConnectionParameters.m_AdminPassword;
                dumpParams.m_deferredContentTransport = dumpDesc.m_ConnectionParameters.Transport.ToString();
            }
            if (dumpDesc.m_MssqlNativeBackupModeSupported)
            {
                // The native MSSQL dump format is chosen only when the descriptor says it is
                // supported. Otherwise the DumpParams default format stays.
                dumpParams.m_msSqlDumpFormat = DumpMsSqlFormat.Native;
            }
            if (!String.IsNullOrEmpty(dumpDesc.m_mysqlDumpBinaryPath))
            {
                // A custom mysqldump binary path is applied only when one is given.
                dumpParams.m_mysqlDumpBinaryPath = dumpDesc.m_mysqlDumpBinaryPath;
            }

            Dictionary<string, object> backupParams;
            List<string> selectedResellers;
            List<string> selectedClients;
            List<string> selectedDomains;

            parseSelectedAccounts(selectedAccounts, out backupParams, out selectedResellers, out selectedClients, out selectedDomains);

            // Each flag depends only on whether its key is present, so a key mapped to false still
            // turns the option on. Example: options holding only "server" give admin info false,
            // server true and license false. A null or empty dictionary leaves all three at their
            // defaults.
            if (backupParams != null && backupParams.Count > 0)
            {
                dumpParams.m_dumpAdminInfo = backupParams.ContainsKey("admin-info");
                dumpParams.m_dumpServerInfo = backupParams.ContainsKey("server");
                dumpParams.DumpLicense = backupParams.ContainsKey("license");
                if (backupParams.ContainsKey("filter"))
                {
                    // The filter value is unboxed to QuickInfoBackupFilter. plans maps to
                    // plansOnly and templates maps to templatesOnly, while any other value keeps
                    // the default configuration mode.
                    switch ((QuickInfoBackupFilter)backupParams["filter"])
                    {
                        case ForeignMigratorCore.QuickInfoBackupFilter.plans:
                            dumpParams.m_dumpConfigurationMode = DumpConfigurationMode.plansOnly;
                            break;
                        case ForeignMigratorCore.QuickInfoBackupFilter.templates:
                            dumpParams.m_dumpConfigurationMode = DumpConfigurationMode.templatesOnly;
                            break;
                        default:
                            break;
                    }
                    
                }
            }
            
            // Built through the same reflection helper as the info environment, but from these
            // dump parameters.
            DumpEnv dumpEnv = newDumpEnv(dumpParams);
            try
            {
                // At each level, a non-empty selection is passed to Select*, and an empty one
                // excludes every account at that level. Example: a selection of only domain d1
                // excludes all resellers and all clients, then selects d1.
                if (selectedResellers != null && selectedResellers.Count > 0)
                {
                    dumpEnv.SelectResellers(selectedResellers.ToArray());
                }
                else
                {
                    dumpEnv.ExcludeResellers(dumpEnv.PsaStructure.GetResellers());
                }
                if (selectedClients != null && selectedClients.Count > 0)
                {
                    dumpEnv.SelectClients(selectedClients.ToArray());
                }
                else
                {
                    // The clients to exclude are found by filtering every account through
                    // IsClient.
                    List<string> accounts = new List<string>();
                    string[] allAccounts = dumpEnv.PsaStructure.GetAllAccounts();
                    foreach (string login in allAccounts)
                    {
                        if (dumpEnv.PsaStructure.IsClient(login))
                        {
                            accounts.Add(login);
                        }
                    }
                    dumpEnv.ExcludeClients(accounts.ToArray());
                }
                if (selectedDomains != null && selectedDomains.Count > 0)
                {
                    dumpEnv.SelectDomains(selectedDomains.ToArray());
                }
                else
                {
                    dumpEnv.ExcludeDomains(dumpEnv.PsaStructure.GetAllDomains());
                }

                // These static ResetCache calls clear state held by the two types before this dump
                // runs.
                VHostContentBuilder.ResetCache();
                PSADumpObject.ResetCache();

                // The registered database servers from the descriptor are handed to the
                // environment before Dump starts.
                dumpEnv.remoteDbServers = dumpDesc.m_RegisteredDbServersInfo;
                try
                {
                    dumpEnv.Dump();
                }
                catch (Exception ex)
                {
                    // On failure, writeExecuteResult is called with true and a MigratorException
                    // is thrown. Its message embeds the full exception text and the path of the
                    // dump log on the source host.
                    DumpEnv.writeExecuteResult(dumpParams.m_sessionPath, true);
                    throw new MigratorException(
                        string.Format(
                            "Unable to make dump: {0}\nSee details in {1} at the source host.",
                            ex.ToString(), dumpEnv.getPsaDumpLogPath()));
                }
                // On success, writeExecuteResult gets false, so its boolean records whether the
                // dump failed.
                DumpEnv.writeExecuteResult(dumpParams.m_sessionPath, false);
            }
            finally
            {
                // The finally block disposes the environment after both a successful dump and a
                // thrown MigratorException.
                if (null != dumpEnv)
                {
                    dumpEnv.Dispose();
                }
            }

            return dumpDesc;
        }

        /// <summary>
        /// Gets resource usage for server and for domains
        /// </summary>
        /// <param name="dumpMode">Dump configuration mode</param>
        protected virtual void fillResourceUsage(psadumpagent.DumpConfigurationMode dumpMode)
        {
            // A fresh CapabilityInfo and a fresh dictionary are created on each call, so repeated
            // calls replace earlier results instead of adding to them. Server-level collectors run
            // before domain-level ones.
            m_serverResourceUsage = new ForeignMigratorCore.CapabilityInfo();
            getLicenseResourceUsage(m_serverResourceUsage);
            getMiscSettings(m_serverResourceUsage);
            getAxfrNetworksUsageInTemplate(m_serverResourceUsage);
            getFreeDiskSpace(m_serverResourceUsage);
            addUsedPhpScriptingOnServer(m_serverResourceUsage);
            getDatabaseServersInfo(m_serverResourceUsage);
            addSoftwarePackages(m_serverResourceUsage);
            // All domain collectors write into this one dictionary through getDomainResourceUsage
            // or an equivalent check, so a domain gets its entry from whichever collector sees it
            // first.
            m_domainsResourceUsage = new Dictionary<string, ForeignMigratorCore.CapabilityInfo>();
            getUsedSysUsers(m_domainsResourceUsage);
            getUsedDomainsChildrenCount(m_domainsResourceUsage);
            getUsedDiskSpace(m_domainsResourceUsage);
            getUsedDbServers(m_domainsResourceUsage);
            getUsedRemoteDatabases(m_domainsResourceUsage);
            getDbServerParams(m_domainsResourceUsage);
            getUsedScripting(m_domainsResourceUsage);
            getUsedSpamFilterResource(m_domainsResourceUsage);
            getUsedAntivirusResource(m_domainsResourceUsage);
            getUsedWebmail(m_domainsResourceUsage);
            getAxfrNetworksUsageInDnsZone(m_domainsResourceUsage);
            getUsedMail(m_domainsResourceUsage);
            getUsedDns(m_domainsResourceUsage);
            getUsedStatistic(m_domainsResourceUsage);
            getIisAppPool(m_domainsResourceUsage);
            getHardQuota(m_domainsResourceUsage);
        }


        /// <summary>
        /// Fills implicit mailhosting dedication
        /// </summary>
        /// <param name="domainsResourceUsage">Resource usage</param>
        private void getUsedMail(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // DISTINCT returns each domain once even when it has many mail rows, so mail is added
            // once per domain.
            const string query = "SELECT DISTINCT domains.name FROM domains INNER JOIN mail ON domains.id = mail.dom_id";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                    resourceUsage.AddComponent("mail", "true");
                }
            }
        }

        /// <summary>
        /// Fills implicit DNS dedication
        /// </summary>
        /// <param name="domainsResourceUsage">Resource usage</param>
        private void getUsedDns(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // A non-zero dns_zone_id is taken to mean the domain has a DNS zone.
            const string query = "SELECT name FROM domains WHERE dns_zone_id <> 0";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                    resourceUsage.AddComponent("dns", "true");
                }
            }
        }


        /// <summary>
        /// Fills out hard disk quota
        /// </summary>
        /// <param name="domainsResourceUsage">Resource usage</param>
        private void getHardQuota(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // Only domains whose hosting system user has a quota greater than zero are marked with
            // hard_quota.
            const string query = "SELECT d.name FROM (domains AS d INNER JOIN hosting AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id WHERE s.quota > 0";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                    resourceUsage.AddComponent("hard_quota", "true");
                }
            }
        }

        /// <summary>
        /// Gets IIS application pool
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        protected virtual void getIisAppPool(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // All domain parameters are read and filtered in code with an ordinal,
            // case-insensitive match. The stored key is the parameter name exactly as in the
            // database.
            const string query = "SELECT domains.name, dom_param.param, dom_param.val FROM domains INNER JOIN dom_param ON domains.id = dom_param.dom_id";
            using (IPSARecordset rs = Psafactory.psa.db.query(query)) {
                while (rs.next()) {
                    if (String.Compare(rs[1], "iis_app_pool", StringComparison.OrdinalIgnoreCase) == 0) {
                        ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                        resourceUsage.AddMisc(rs[1], rs[2]);                        
                    }
                }
            }
        }

        /// <summary>
        /// Gets used awstats-related query
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        protected virtual void getUsedStatistic(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // Same full scan of domain parameters as getIisAppPool, but this one keeps only
            // stat_ttl, with its original name and value.
            const string query = "SELECT domains.name, dom_param.param, dom_param.val FROM domains INNER JOIN dom_param ON domains.id = dom_param.dom_id";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    if (String.Compare(rs[1], "stat_ttl", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                        resourceUsage.AddMisc(rs[1], rs[2]);
                    }
                }
            }
        }

        /// <summary>
        /// Gets used sys users
        /// Collects system, FTP, web and FPSE users for current host
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        private void getUsedSysUsers(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // Each of the four selects tags its rows with a literal label in column 0: sysuser,
            // webuser, ftpuser or fpseuser. UNION drops rows that repeat the same label, domain
            // and login.
            const string query = "SELECT 'sysuser', d.name, s.login " +
                                    "FROM (domains AS d INNER JOIN hosting AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id " +
                                 "UNION " +
                                    "SELECT 'webuser', d.name, s.login " +
                                    "FROM (domains AS d INNER JOIN web_users AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id " +
                                 "UNION " +
                                    "SELECT 'ftpuser', d.name, s.login " +
                                    "FROM (domains AS d INNER JOIN ftp_users AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id " +
                                 "UNION " +
                                    "SELECT 'fpseuser', d.name, s.login " +
                                    "FROM (domains AS d INNER JOIN fpse_users AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id" +
                                 " ";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    // The entry is created inline, the same get-or-add that getDomainResourceUsage
                    // performs.
                    if (!domainsResourceUsage.ContainsKey(rs[1]))
                    {
                        domainsResourceUsage[rs[1]] = new ForeignMigratorCore.CapabilityInfo();
                    }
                    // One AddMisc call is made per row, keyed by the label with the login as
                    // value. A domain with several web users calls it several times with the key
                    // webuser, and how repeats are kept is up to CapabilityInfo.
                    domainsResourceUsage[rs[1]].AddMisc(rs[0], rs[2]);
                }
            }
        }

        /// <summary>
        /// Gets resource usage for server
        /// </summary>
        /// <param name="resourceUsage">
        /// This parameter is output. Resource usage for server.
        /// </param>
        private void getLicenseResourceUsage(ForeignMigratorCore.CapabilityInfo resourceUsage)
        {
            // Five server-wide counts, each labelled by a literal. The labels differ, so UNION
            // keeps all five rows.
            const string query = "SELECT 'resource.domains', count(*) FROM domains " +
                                 "UNION " +
                                 "SELECT 'resource.accounts', count(*) FROM clients " +
                                 "UNION " +
                                 "SELECT 'resource.aliases', count(*) FROM domain_aliases " +
                                 "UNION " +
                                 "SELECT 'resource.webusers', count(*) FROM web_users " +
                                 "UNION " +
                                 "SELECT 'resource.mailaccounts', count(*) FROM mail";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    // Label and count are passed on as the recordset returns them, with no
                    // conversion.
                    resourceUsage.AddResource(rs.getItem(0), rs.getItem(1));
                }
            }
        }

        /// <summary>
        /// Gets the panel's misc settings
        /// </summary>
        /// <param name="resourceUsage">
        /// This parameter is output. Resource usage for server.
        /// </param>
        private void getMiscSettings(ForeignMigratorCore.CapabilityInfo resourceUsage)
        {
            // Every row of the misc table is copied into the server capability as a misc setting.
            const string query = "SELECT param, val FROM misc";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    resourceUsage.AddMisc(rs[0], rs[1]);
                }
            }
        }

        /// <summary>
        /// Gets space available in file system on the host
        /// </summary>
        /// <param name="resourceUsage">
        /// This parameter is output. Resource usage for server.
        /// </param>
        private void getFreeDiskSpace(ForeignMigratorCore.CapabilityInfo resourceUsage)
        {
            // Without a configured temp directory, resource.freespace is left out entirely rather
            // than written as zero.
            if (MigratorConfig.DumpTempDir == null)
            {
                return;
            }
            long freeDiskSpace = Legacy.Kernel.WinAPI.GetFreeDiskSpace(MigratorConfig.DumpTempDir);
            resourceUsage.AddResource("resource.freespace", freeDiskSpace.ToString());
        }


        /// <summary>
        /// Gets database servers.
        /// </summary>
        /// <param name="resourceUsage">
        /// This parameter is output. Resource usage for server.
        /// </param>
        private void getDatabaseServersInfo(ForeignMigratorCore.CapabilityInfo resourceUsage)
        {
            // The query comes from a virtual method, and the columns are read by position: type,
            // host, port, version.
            using (IPSARecordset rs = Psafactory.psa.db.query(getDatabaseServersSqlQuery()))
            {
                while (rs.next())
                {
                    string type = rs[0];
                    string host = rs[1];
                    string port = rs[2];
                    string version = rs[3];
                    // MSSQL hosts are checked with the MSSQL-specific localhost test. Every other
                    // server type uses ConnectionParameters.IsLocalhost.
                    bool isLocalhost = (type == "mssql") ? SqlUtils.IsLocalhostMSSQL(host) : psabackupcommon.ConnectionParameters.IsLocalhost(host);
                    resourceUsage.AddDatabaseServer(type, host, port, isLocalhost, version);
                }
            }
        }

        /// <summary>
        /// Virtual so a derived class can supply different SQL. The replacement must still return
        /// type, host, port and version in that order.
        /// </summary>
        protected virtual string getDatabaseServersSqlQuery()
        {
            return "SELECT type, host, port, server_version from databaseservers";
        }

        /// <summary>
        /// Gets number of mailboxes, number of mail redirects, number of web user, number of mail lists
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        private void getUsedDomainsChildrenCount(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // Columns are read by position: domain name, then the mail, alias, web user and mail
            // list counts.
            using (IPSARecordset rs = Psafactory.psa.db.query(getUsedDomainChildrenCountSqlQuery()))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);

                    // Per-domain counts use some of the same resource keys as the server-wide
                    // totals, but they go into each domain's own CapabilityInfo.
                    resourceUsage.AddResource("resource.mailaccounts", rs[1]);
                    resourceUsage.AddResource("resource.aliases", rs[2]);
                    resourceUsage.AddResource("resource.webusers", rs[3]);
                    resourceUsage.AddResource("resource.maillists", rs[4]);
                }
            }
        }

        /// <summary>
        /// The four LEFT JOINs multiply rows, so each count takes the distinct ids of its table.
        /// </summary>
        protected virtual string getUsedDomainChildrenCountSqlQuery()
        {
            // LEFT JOINs keep domains with no children, and COUNT(DISTINCT) over the resulting
            // NULLs gives 0. Example: two mailboxes and three aliases produce six joined rows, yet
            // the counts come out as 2 and 3.
            return "SELECT domains.name, COUNT(DISTINCT mail.id), COUNT(DISTINCT domain_aliases.id), COUNT(DISTINCT web_users.id), COUNT(DISTINCT maillists.id) " +
                   "FROM ((((domains LEFT JOIN mail ON domains.id = mail.dom_id) LEFT JOIN domain_aliases ON domains.id = domain_aliases.dom_id) LEFT JOIN web_users ON domains.id = web_users.dom_id) LEFT JOIN maillists ON domains.id = maillists.dom_id) " +
                   "GROUP BY domains.name";
        }

        /// <summary>
        /// Gets used disk across domain
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        private void getUsedDiskSpace(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // disk_usage columns are read by name, so the query selects all of them next to the
            // domain name.
            using (IPSARecordset rs = Psafactory.psa.db.query("SELECT domains.name, disk_usage.* FROM (domains INNER JOIN disk_usage ON domains.id = disk_usage.dom_id)"))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);

                    string[] items;
                    UInt64 sum;

                    // Each group's columns are summed into one value. Example: mysql_dbases 1000
                    // and mssql_dbases 24 give diskusage.db "1024". Convert.ToUInt64 turns a null
                    // string into 0 and throws FormatException for non-numeric text.
                    items = new string[] { "mysql_dbases", "mssql_dbases" };
                    sum = 0;
                    foreach (string item in items)
                    {
                        sum += Convert.ToUInt64(rs.getItemByName(item));
                    }
                    resourceUsage.AddResource("diskusage.db", sum.ToString());

                    // Web content usage is the sum of the document roots, subdomains, web users,
                    // anonymous FTP and web applications columns.
                    items = new string[] { "httpdocs", "httpsdocs", "subdomains", "web_users", "anonftp", "webapps" };
                    sum = 0;
                    foreach (string item in items)
                    {
                        sum += Convert.ToUInt64(rs.getItemByName(item));
                    }
                    resourceUsage.AddResource("diskusage.vhost", sum.ToString());

                    // Mail usage is the sum of the mailboxes and mail lists columns.
                    items = new string[] { "mailboxes", "maillists" };
                    sum = 0;
                    foreach (string item in items)
                    {
                        sum += Convert.ToUInt64(rs.getItemByName(item));
                    }
                    resourceUsage.AddResource("diskusage.mail", sum.ToString());
                }
            }
        }

        /// <summary>
        /// Gets used spamfilter resource usage
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        private void getUsedSpamFilterResource(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            string concatQuery = PsaFactory.Psafactory.psa.db.isMySqlProvider ? "CONCAT(m.mail_name,'@',d.name)" : "m.mail_name + '@' + d.name";
            // Any mailbox with a non-empty flt_enabled marks its domain. DISTINCT keeps each
            // domain to a single row.
            string query = "SELECT DISTINCT d.name FROM domains d, mail m, sa_conf s WHERE d.id = m.dom_id AND s.mailname =  " + concatQuery + " AND s.flt_enabled <> ''";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                    resourceUsage.AddComponent("spamfilter", "true");
                }
            }
        }

        /// <summary>
        /// Gets object resource usage for domain
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        /// <param name="domainAscName">Domain ASC name (UTF-8)</param>
        /// <returns>Resource usage for the specified domain</returns>
        protected static ForeignMigratorCore.CapabilityInfo getDomainResourceUsage(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage, string domainAscName)
        {
            // Get-or-add by domain name, so collectors can run in any order and still share one
            // entry per domain. The dictionary uses the default ordinal, case-sensitive comparer,
            // so Example.com and example.com are kept apart. A null name makes ContainsKey throw
            // ArgumentNullException.
            ForeignMigratorCore.CapabilityInfo resourceUsage;

            if (domainsResourceUsage.ContainsKey(domainAscName))
            {
                resourceUsage = domainsResourceUsage[domainAscName];
            }
            else
            {
                resourceUsage = new ForeignMigratorCore.CapabilityInfo();
                domainsResourceUsage.Add(domainAscName, resourceUsage);
            }

            return resourceUsage;
        }

        /// <summary>
        /// Gets used webmail resource
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        private void getUsedWebmail(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // The webmail_type parameter value itself becomes the webmail component's value, not a
            // plain "true".
            string query = "SELECT d.name, p.value "+
                            "FROM ((domains AS d INNER JOIN domainservices AS ds ON d.id = ds.dom_id) INNER JOIN `parameters` AS p ON ds.parameters_id = p.id) "+
                            "WHERE p.parameter = 'webmail_type'";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                    resourceUsage.AddComponent("webmail", rs[1]);
                }
            }
        }

        /// <summary>
        /// Gets used antivirus resource
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        private void getUsedAntivirusResource(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // In LIKE, the underscore matches any single character. The pattern therefore matches
            // antivir followed by one character and any suffix, and only rows whose val is exactly
            // 'true' count.
            const string query = "SELECT DISTINCT domains.name " +
                                 "FROM ((domains INNER JOIN mail ON domains.id = mail.dom_id) INNER JOIN mn_param ON mail.id = mn_param.mn_id) " +
                                 "WHERE mn_param.param LIKE 'antivir_%' AND mn_param.val = 'true'";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                    resourceUsage.AddComponent("antivirus", "true");
                }
            }
        }

        /// <summary>
        /// Gets used database server
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        private void getUsedDbServers(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // DISTINCT runs over name, type and version. A domain with databases on two servers of
            // different versions but the same type gets two AddComponent calls with the same
            // component name.
            const string query = "SELECT DISTINCT domains.name, databaseservers.type, databaseservers.server_version " +
                                 "FROM ((domains INNER JOIN data_bases ON domains.id = data_bases.dom_id) INNER JOIN databaseservers ON data_bases.db_server_id = databaseservers.id)";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                    // The component is named by the server type, and its value is the server
                    // version.
                    resourceUsage.AddComponent(rs[1], rs[2]);
                }
            }
        }

        /// <summary>
        /// Gets whether domain has databases on remote database servers
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        private void getUsedRemoteDatabases(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // Every server whose host fails the MSSQL localhost test is treated as remote,
            // whatever its type.
            List<string> remoteServerIds = new List<string>();
            
            using (IPSARecordset dbServersRs = Psafactory.psa.db.query("SELECT id, host FROM DatabaseServers"))
            {
                while (dbServersRs.next())
                {
                    if (!SqlUtils.IsLocalhostMSSQL(dbServersRs[1]))
                    {
                        remoteServerIds.Add(dbServersRs[0]);
                    }
                }
            }
            
            // With no remote servers the second query is skipped, so has_remote_databases is left
            // out rather than set to false.
            if (remoteServerIds.Count > 0)
            {
                // Remote ids are joined into the IN list, for example "3, 7". The WHERE on
                // DatabaseServers.id drops rows where the joins found no database, so only domains
                // with at least one database on a listed server are returned.
                using (IPSARecordset rs = Psafactory.psa.db.query("SELECT domains.name, COUNT(data_bases.id) " + 
                                                                    "FROM   ((domains   LEFT JOIN data_bases ON domains.id = data_bases.dom_id)   LEFT JOIN DatabaseServers ON data_bases.db_server_id = DatabaseServers.id) " +
                                                                    "WHERE DatabaseServers.id IN (" + String.Join(", ", remoteServerIds.ToArray()) + ") " +
                                                                    "GROUP BY domains.name"))
                {
                    while (rs.next())
                    {
                        ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                        // The count arrives as text and is compared with the string "0".
                        resourceUsage.AddMisc("has_remote_databases", (rs[1] != "0") ? "true" : "false");
                    }
                }
            }
        }

        /// <summary>
        /// Gets used database server parameters
        /// </summary>
        /// <param name="domainsResourceUsage">
        /// This parameter is output. Dictionary stores resource usage for domains. 
        /// The key is domain name. The value is resource usage for the current domain.
        /// </param>
        private void getDbServerParams(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // Only MySQL servers that actually hold databases of some domain are listed, one row
            // per domain and server.
            const string query = "SELECT DISTINCT dom.name, s.id, s.host, s.port, s.admin_login, s.admin_password " +
                                 "FROM (data_bases INNER JOIN domains AS dom ON data_bases.dom_id = dom.id) INNER JOIN DatabaseServers AS s ON data_bases.db_server_id = s.id " +
                                 "WHERE s.type = 'mysql'";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                // serverParams caches max_allowed_packet per host and port, so each server that
                // answers is queried once. A server that fails or returns no row stores nothing
                // and is tried again on each later row.
                Dictionary<string, string> serverParams = new Dictionary<string,string>();
                while (rs.next())
                {
                    // The cache key is the host and port joined by a colon, so two server records
                    // with the same host and port share one lookup.
                    string address = rs.getItemByName("host") + ":" + rs.getItemByName("port");
                    if (!serverParams.ContainsKey(address))
                    {
                        try
                        {
                            int port = Convert.ToInt32(rs.getItemByName("port"));
                            // The stored admin password is decrypted before a direct MySQL
                            // connection is opened with the admin login and port.
                            string password = PsaFactory.Psafactory.psa.DecryptPassword(rs.getItemByName("admin_password"));
                            using (IPSADatabase mySqlDb = PsaFactory.Psafactory.psa.newMySqlDatabase(rs.getItemByName("host"), rs.getItemByName("admin_login"), password, port))
                            {
                                using (IPSARecordset dbRs = mySqlDb.query("SHOW VARIABLES LIKE 'max_allowed_packet'"))
                                {
                                    // SHOW VARIABLES returns name and value columns, so column 1
                                    // holds the max_allowed_packet value.
                                    if (dbRs.next())
                                    {
                                        serverParams[address] = dbRs[1];
                                    }
                                }
                            }


                        }
                        catch (Exception)
                        {
                            // just skip incorrect data
                            continue;
                        }

                    }
                    // Rows whose server was reached add a misc key built from the server id.
                    // Example: id 2 gives dbsrv.2.max_allowed_packet.
                    if (serverParams.ContainsKey(address))
                    {
                        ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs.getItemByName("name"));
                        resourceUsage.AddMisc("dbsrv." + rs.getItemByName("id") + ".max_allowed_packet", serverParams[address]);
                    }
                }
            }
        }

        /// <summary>
        /// Gets used scripting resource usage
        /// </summary>
        /// <param name="domainsResourceUsage"></param>
        private void getUsedScripting(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // Each row of the virtual scripting query is handled by the overridable per-row
            // method. Tomcat usage is collected afterwards by a separate query.
            using (IPSARecordset rs = Psafactory.psa.db.query(getScriptingCapabilityInfoQuery()))
            {
                while (rs.next())
                {
                    addUsedScriptingOnDomain(domainsResourceUsage, rs);
                }
            }
            getUsedTomcatScripting(domainsResourceUsage);
        }

        protected virtual void addUsedScriptingOnDomain(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage, PsaFactory.IPSARecordset rs)
        {
            // Each listed hosting column whose value equals "True", ignoring case, is added as a
            // component with that value. Example: perl "true" adds perl="true".
            string[] attributes =
                    new string[] { "miva", "fp", "coldfusion", "asp", "perl", "python", "webstat", "ssi" };

            // The base query selects the constant 0 for is_addon, so with it isAddon is false. A
            // derived query can return 1 to mark rows as addon.
            bool isAddon = (rs.getItemByName("is_addon") == "1");

            ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);

            foreach (string attr in attributes)
            {
                string val = rs.getItemByName(attr);
                if (String.Compare(val, bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    resourceUsage.AddComponent(attr, val, isAddon);
                }
            }

            if (String.Compare(rs.getItemByName("php"), bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
            { //php implementation differ on both platforms, so add appropriate scripting usage for UNIX or Windows
                // PHP details are delegated to a virtual method so each platform can record its
                // own PHP attributes.
                addUsedPhpScriptingOnDomain(resourceUsage, rs);
            }
            
            // When ASP.NET is on, the managed runtime version is recorded with it, flagged as
            // addon or not in the same way.
            if (String.Compare(rs.getItemByName("asp_dot_net"), bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
            {
                resourceUsage.AddComponent("asp_dot_net", rs.getItemByName("asp_dot_net"), isAddon);
                resourceUsage.AddComponent("managed_runtime_version", rs.getItemByName("managed_runtime_version"), isAddon);
            }
            
            // Any webstat value other than none, ignoring case, becomes a component named after
            // the value. Example: awstats adds awstats="true".
            if (String.Compare(rs.getItemByName("webstat"), "none", StringComparison.OrdinalIgnoreCase) != 0)
            {
                resourceUsage.AddComponent(rs.getItemByName("webstat"), "true", isAddon);
            }
        }

        /// <summary>
        /// Records the PHP flag, version and handler type as three components, all carrying the
        /// same addon flag.
        /// </summary>
        protected virtual void addUsedPhpScriptingOnDomain(ForeignMigratorCore.CapabilityInfo resourceUsage, PsaFactory.IPSARecordset rs)
        {
            bool isAddon = (rs.getItemByName("is_addon") == "1");
            resourceUsage.AddComponent("php", rs.getItemByName("php"), isAddon);
            resourceUsage.AddComponent("php_version", rs.getItemByName("php_version"), isAddon);
            resourceUsage.AddComponent("php_handler_type", rs.getItemByName("php_handler_type"), isAddon);
        }

        /// <summary>
        /// Does nothing here. As a virtual hook, it lets a derived class add server-level PHP data
        /// during fillResourceUsage.
        /// </summary>
        protected virtual void addUsedPhpScriptingOnServer(ForeignMigratorCore.CapabilityInfo resourceUsage)
        {
        }

        protected virtual void addSoftwarePackages(ForeignMigratorCore.CapabilityInfo resourceUsage)
        {
            // Installed components are recorded with a "package." prefix on the name and the
            // version as value. Example: name X with version 1.2 gives package.X="1.2".
            const string query = "SELECT name, version FROM Components WHERE version <> 'not_installed'";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    resourceUsage.AddComponent("package."+rs.getItemByName("name"), rs.getItemByName("version"));
                }

            }
        }

        /// <summary>
        /// Marks tomcat on every domain named by the virtual tomcat query, creating entries as
        /// needed.
        /// </summary>
        private void getUsedTomcatScripting(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            using (IPSARecordset rs = Psafactory.psa.db.query(getUsedTomcatScriptingQuery()))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                    resourceUsage.AddComponent("tomcat", "true");
                }
            }
        }

        protected virtual string getUsedTomcatScriptingQuery()
        {
            // The first branch reports domains with their own webspace (webspace_id 0). The second
            // reports the parent domain for domains that share a webspace, so tomcat use is
            // credited to the webspace owner. UNION removes duplicates.
            return "SELECT DISTINCT d.name " +
                    "FROM (webapps wa INNER JOIN DomainServices ds ON wa.domain_service_id=ds.`id`) INNER JOIN domains d ON ds.dom_id=d.`id` " +
                    "WHERE ds.`type`='tomcat' AND d.webspace_id = 0 " +
                    "UNION " +
                    "SELECT DISTINCT p.name " +
                    "FROM ((webapps wa INNER JOIN DomainServices ds ON wa.domain_service_id=ds.`id`) INNER JOIN domains d ON ds.dom_id=d.`id`) INNER JOIN domains as p ON d.webspace_id = p.`id` " +
                    "WHERE ds.`type`='tomcat'";
        }

        protected virtual string getScriptingCapabilityInfoQuery()
        {
            // The domain name must be the first column, since callers read rs[0]. Every other
            // hosting column is then read by name.
            return "SELECT domains.name, 0 AS is_addon, hosting.* " +
                            "FROM (domains INNER JOIN hosting ON domains.id = hosting.dom_id)";
        }


        /// <summary>
        /// Gets server-related AXFR Networks
        /// </summary>
        /// <param name="serverResourceUsage"></param>
        private void getAxfrNetworksUsageInTemplate(ForeignMigratorCore.CapabilityInfo serverResourceUsage)
        {
            // Only existence matters: one or more template AXFR records with options set AXFR=true
            // once on the server, and none adds nothing.
            const string query = "SELECT `id` FROM dns_recs_t WHERE `type` = 'AXFR' AND opt <> ''";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                if (rs.next())
                {
                    serverResourceUsage.AddMisc("AXFR", "true");
                }
            }
            
        }

        /// <summary>
        /// Gets domain-related AXFR Networks
        /// </summary>
        /// <param name="domainsResourceUsage"></param>
        private void getAxfrNetworksUsageInDnsZone(Dictionary<string, ForeignMigratorCore.CapabilityInfo> domainsResourceUsage)
        {
            // There is no DISTINCT, so a domain with several matching AXFR records calls AddMisc
            // repeatedly with the same key and value.
            const string query  = "SELECT d.name " +
                                    "FROM (domains AS d INNER JOIN dns_zone AS dz ON d.dns_zone_id = dz.id) INNER JOIN dns_recs as dr ON dz.id = dr.dns_zone_id " +
                                    "WHERE dr.`type` = 'AXFR' AND dr.opt <> ''";
            using (IPSARecordset rs = Psafactory.psa.db.query(query))
            {
                while (rs.next())
                {
                    ForeignMigratorCore.CapabilityInfo resourceUsage = getDomainResourceUsage(domainsResourceUsage, rs[0]);
                    resourceUsage.AddMisc("AXFR", "true");
                }
            }
        }
    }

    /// <summary>
    /// Hands each message of the dump agent's log on to the migrator's log
    /// </summary>
    internal class MigratorLogWriter : AbstractLogWriter
    {
        /// <summary>
        /// The name is passed on unchanged to AbstractLogWriter.
        /// </summary>
        public MigratorLogWriter(string name) : base(name)
        {
        }

        public override void Write(Loglevel level, string message)
        {
            // Every message is forwarded at Debug level whatever its original level. That level
            // survives only as the text prefix formed from its string form.
            ForeignMigratorCore.Logger.Logger.Debug(level + ": " + message);
        }
    }
}
