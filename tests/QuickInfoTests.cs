/*
 * Checks the quick-info XML and the resource usage that Psa9Info gathers against the panel data
 * the shared panel fixture loads into the database. The tests in the panel collection run one at a
 * time against that same data. Most of them read usage through a nested subclass, which runs
 * getQuickInfo and exposes the collected results.
 */
using System.Collections.Generic;
using System.Reflection;
using ForeignMigratorCore;
using psadumpagent;
using Xunit;

namespace CyteVo.Tests
{
    [Collection("panel")]
    public class QuickInfoTests
    {
        /// <summary>
        /// Psa9Info with the usage that the info calls collect in view.
        /// </summary>
        private class UsageInfo : Psa9Info
        {
            /// <summary>
            /// Calling getQuickInfo in the constructor fills the usage fields, so the getters below
            /// return collected data as soon as an instance exists.
            /// </summary>
            public UsageInfo() : base(new MigrationParameters())
            {
                getQuickInfo();
            }

            public Dictionary<string, CapabilityInfo> Domains
            {
                get { return m_domainsResourceUsage; }
            }

            public CapabilityInfo Server
            {
                // The server usage field is private to PsaInfo<DumpEnv>, so it is read by
                // reflection on that type. If the field is renamed there, GetField returns null
                // and this getter throws a NullReferenceException.
                get { return (CapabilityInfo)typeof(PsaInfo<DumpEnv>).GetField("m_serverResourceUsage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); }
            }
        }

        [Fact]
        public void QuickInfoListsResellersThenTheAdminsObjects()
        {
            // The expected order is resellers with their own clients and domains first, then the
            // admin's clients and domains, then admin-info and server. The whole string is
            // compared, so any change in order or spacing fails the test.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?><migration-objects-list>" +
                "<reseller><name>res1</name><clients><client><name>rclient</name><domains><domain><name>rclient.test</name></domain></domains></client></clients>" +
                "<domains><domain><name>res1.test</name></domain></domains></reseller>" +
                "<client><name>aclient</name><domains><domain><name>aclient.test</name></domain></domains></client>" +
                "<domain><name>admin.test</name></domain><admin-info /><server /></migration-objects-list>",
                new Psa9Info(new MigrationParameters()).getQuickInfo());
        }

        [Fact]
        public void ServerUsageHoldsSettingsDatabaseServersAndInstalledPackages()
        {
            CapabilityInfo server = new UsageInfo().Server;
            Assert.Equal(new[] { "FullHostName=panel.test", "AXFR=true" }, server.Misc);
            Assert.Contains("resource.accounts=4", server.Resources);
            // Free space depends on the machine, so only the key is checked, not its value.
            Assert.Contains(server.Resources, r => r.StartsWith("resource.freespace="));
            // Each database server is one string of type, host and port, local or remote, and
            // version, and the servers must come in this order.
            Assert.Equal(new[] { "mysql localhost:3306 local 10.11", "mssql db.example.net\\SQL:1433 remote 2019" }, server.DatabaseServers);
            Assert.Equal(new[] { "package.sitebuilder=5.0" }, server.Components);
        }

        [Fact]
        public void DiskUsageIsSummedByKind()
        {
            List<string> resources = new UsageInfo().Domains["res1.test"].Resources;
            // Each total adds up the fixture's usage of one kind for res1.test.
            Assert.Contains("diskusage.db=150", resources);
            Assert.Contains("diskusage.vhost=35", resources);
            Assert.Contains("diskusage.mail=10", resources);
        }

        [Fact]
        public void ChildrenAreCountedOncePerKind()
        {
            List<string> resources = new UsageInfo().Domains["res1.test"].Resources;
            // Each count is the number of children of that kind under res1.test in the fixture
            // data.
            Assert.Contains("resource.mailaccounts=2", resources);
            Assert.Contains("resource.aliases=3", resources);
            Assert.Contains("resource.webusers=1", resources);
            Assert.Contains("resource.maillists=1", resources);
        }

        [Fact]
        public void ScriptingTakesTrueFlagsPhpAndTheWebstatTool()
        {
            UsageInfo info = new UsageInfo();
            CapabilityInfo res1 = info.Domains["res1.test"];
            Assert.Contains("perl=true", res1.Components);
            Assert.Contains("awstats=true", res1.Components);
            // A flag that is false is left out rather than listed with a false value.
            Assert.DoesNotContain("asp=false", res1.Components);
            // The PHP entries must come in this order: the flag, then the version, then the
            // handler type.
            Assert.Equal(new[] { "php=true", "php_version=8.2", "php_handler_type=fastcgi" }, res1.Components.FindAll(c => c.StartsWith("php")));
            Assert.Empty(res1.AddonComponents);
            // The client domain under the reseller has exactly these two components.
            Assert.Equal(new[] { "mysql=10.11", "hard_quota=true" }, info.Domains["rclient.test"].Components);
        }

        [Fact]
        public void DatabaseUsageFlagsRemoteServersAndReadsMaxAllowedPacket()
        {
            UsageInfo info = new UsageInfo();
            List<string> res1 = info.Domains["res1.test"].Misc;
            Assert.Contains("has_remote_databases=true", res1);
            string packet = res1.Find(m => m.StartsWith("dbsrv.1.max_allowed_packet="));
            // The packet size comes from the server, so only the number after the equals sign is
            // parsed and checked to be positive.
            Assert.True(long.Parse(packet.Substring(packet.IndexOf('=') + 1)) > 0);
            // A domain with no remote databases gets no has_remote_databases entry at all, rather
            // than one set to false.
            Assert.DoesNotContain(info.Domains["rclient.test"].Misc, m => m.StartsWith("has_remote_databases"));
        }
    }
}
