/*
 * Abstract contract where subclasses return two text summaries, an XML string for the given
 * selected accounts, and a dump built from a passed DumpDescription.
 */
using System.Security.Cryptography;
using ForeignMigratorCore;

namespace CyteVo
{
    public abstract class PsaInfoBase
    {
        public abstract string getQuickInfo();
        public abstract string getShallowInfo();
        public abstract string getIpAddressXml(string selectedAccounts);
        /// <summary>
        /// Takes and returns a DumpDescription; each subclass decides whether it returns the same
        /// instance or a new one.
        /// </summary>
        public abstract ForeignMigratorCore.DumpDescription Dump(ForeignMigratorCore.DumpDescription dumpDesc, string selectedAccounts);
    }
}
