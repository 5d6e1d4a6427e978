/*
 * Checks the IP map XML that Psa9Info builds from a selection. It compares the whole string, with
 * shared pool entries before exclusive ones.
 */
using ForeignMigratorCore;
using Xunit;

namespace CyteVo.Tests
{
    [Collection("panel")]
    public class IpMapTests
    {
        /// <summary>
        /// Builds one entry the way the map writer emits it, with no whitespace between elements,
        /// so the expected strings compare exactly.
        /// </summary>
        private static string ip(string pool, string address)
        {
            return "<ip><" + pool + "><source>" + address + "</source></" + pool + "></ip>";
        }

        [Fact]
        public void SelectedAccountsAndDomainsGiveEachIpOnceInItsOwnersPool()
        {
            string selection = "<migration-objects-list><reseller><name>res1</name></reseller>" +
                "<domain><name>res1.test</name></domain><domain><name>aclient.test</name></domain></migration-objects-list>";
            // Each address appears once, although res1's account and the selected domains could
            // both yield it.
            Assert.Equal("<ip-map>" + ip("shared", "192.0.2.1") + ip("exclusive", "192.0.2.2") + ip("exclusive", "192.0.2.3") + "</ip-map>",
                new Psa9Info(new MigrationParameters()).getIpAddressXml(selection));
        }

        [Fact]
        public void EmptySelectionTakesEveryAccount()
        {
            Assert.Equal("<ip-map>" + ip("shared", "192.0.2.1") + ip("shared", "192.0.2.4") +
                ip("exclusive", "192.0.2.2") + ip("exclusive", "192.0.2.3") + "</ip-map>",
                new Psa9Info(new MigrationParameters()).getIpAddressXml(""));
        }
    }
}
