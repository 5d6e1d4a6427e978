// Stand-in for the dump agent's reader of the panel's accounts: answers from the panel database
// (see stubs/psa.sql) through the PsaFactory stand-in.
using System.Collections.Generic;
using PsaFactory;
using psadumpagent;
using psadumpschema;

namespace psa9dumpagent
{
    /// <summary>
    /// Accounts, domains, IPs, templates and plans of the panel. Accounts are named by login and
    /// given by id as strings; domains are named by name.
    /// </summary>
    public class PsaStructure
    {
        public string[] GetResellers()
        {
            return column("SELECT login FROM clients WHERE type = 'reseller' ORDER BY id");
        }

        public string[] GetClients(string resellerLogin)
        {
            return column("SELECT c.login FROM clients c INNER JOIN clients r ON c.parent_id = r.id WHERE r.login = ? AND c.type = 'client' ORDER BY c.id", resellerLogin);
        }

        public string[] GetDomains(string login)
        {
            return column("SELECT d.name FROM domains d INNER JOIN clients c ON d.cl_id = c.id WHERE c.login = ? ORDER BY d.id", login);
        }

        public string[] GetAdminClients()
        {
            return column("SELECT login FROM clients WHERE type = 'client' AND parent_id = ? ORDER BY id", GetAdminId());
        }

        public string[] GetAdminDomains()
        {
            return column("SELECT name FROM domains WHERE cl_id = ? ORDER BY id", GetAdminId());
        }

        public string GetAdminId()
        {
            return first("SELECT id FROM clients WHERE type = 'admin' ORDER BY id");
        }

        public string GetAccountId(string login)
        {
            return first("SELECT id FROM clients WHERE login = ?", login);
        }

        public string GetAccountNameFromId(string id)
        {
            return first("SELECT login FROM clients WHERE id = ?", id);
        }

        public string[] GetAllDomains()
        {
            return column("SELECT name FROM domains ORDER BY id");
        }

        public string[] GetAllAccounts()
        {
            return column("SELECT login FROM clients ORDER BY id");
        }

        public bool IsClient(string login)
        {
            return first("SELECT type FROM clients WHERE login = ?", login) == "client";
        }

        public string[] GetAccountIps(string login)
        {
            return column("SELECT i.ip_address FROM client_ips i INNER JOIN clients c ON i.cl_id = c.id WHERE c.login = ?", login);
        }

        /// <summary>
        /// "shared" or "exclusive"; null when the account does not have the IP.
        /// </summary>
        public string GetAccountIpType(string login, string ip)
        {
            return first("SELECT i.type FROM client_ips i INNER JOIN clients c ON i.cl_id = c.id WHERE c.login = ? AND i.ip_address = ?", login, ip);
        }

        public string[] GetDomainIps(string domain)
        {
            return column("SELECT i.ip_address FROM domain_ips i INNER JOIN domains d ON i.dom_id = d.id WHERE d.name = ?", domain);
        }

        public string GetDomainOwnerId(string domain)
        {
            return first("SELECT cl_id FROM domains WHERE name = ?", domain);
        }

        public string[] GetTemplates(string ownerId, TemplateType templateType)
        {
            return column("SELECT name FROM Templates WHERE owner_id = ? AND type = ? ORDER BY id", ownerId, templateType.ToString().ToLower());
        }

        /// <summary>
        /// The template's guid; null when it has none.
        /// </summary>
        public string GetTemplateGuid(string ownerId, TemplateType templateType, string name)
        {
            return first("SELECT uuid FROM Templates WHERE owner_id = ? AND type = ? AND name = ?", ownerId, templateType.ToString().ToLower(), name);
        }

        public Plan[] GetDomainPlanGuid(DumpEnv dumpEnv, string domain)
        {
            return plans("SELECT t.uuid, t.type FROM (subscriptions s INNER JOIN domains d ON s.object_id = d.id) INNER JOIN Templates t ON s.plan_id = t.id " +
                         "WHERE s.object_type = 'domain' AND d.name = ? ORDER BY t.id", domain);
        }

        public Plan[] GetResellerPlanGuid(DumpEnv dumpEnv, string resellerId)
        {
            return plans("SELECT t.uuid, t.type FROM subscriptions s INNER JOIN Templates t ON s.plan_id = t.id " +
                         "WHERE s.object_type = 'client' AND s.object_id = ? ORDER BY t.id", resellerId);
        }

        private static Plan[] plans(string sql, params object[] values)
        {
            List<Plan> plans = new List<Plan>();
            using (IPSARecordset rs = Psafactory.psa.db.query(sql, values))
            {
                while (rs.next())
                {
                    plans.Add(new Plan { planGuid = rs[0], is_addon = rs[1] == "addon" });
                }
            }
            return plans.ToArray();
        }

        private static string[] column(string sql, params object[] values)
        {
            List<string> items = new List<string>();
            using (IPSARecordset rs = Psafactory.psa.db.query(sql, values))
            {
                while (rs.next())
                {
                    items.Add(rs[0]);
                }
            }
            return items.ToArray();
        }

        private static string first(string sql, params object[] values)
        {
            string[] items = column(sql, values);
            return items.Length > 0 ? items[0] : null;
        }
    }
}
