/*
 * Checks Psa9Info.Dump against the panel database. Each test hands it a directory and a selection
 * XML, then reads the files the dump agent writes there: dump.txt, execute-result and, through the
 * failure message, psadump.log. Being in the "panel" collection, these tests do not run in
 * parallel with the other tests of that collection.
 */
using System;
using System.IO;
using ForeignMigratorCore;
using Xunit;

namespace CyteVo.Tests
{
    [Collection("panel")]
    public class DumpTests
    {
        /// <summary>
        /// Discards the returned description and hands back the directory, so a test can read the
        /// files written there.
        /// </summary>
        private static string dump(string directory, string selection)
        {
            DumpDescription dumpDesc = new DumpDescription();
            dumpDesc.m_RemoteNativeDumpDirectory = directory;
            new Psa9Info(new MigrationParameters()).Dump(dumpDesc, selection);
            return directory;
        }

        [Fact]
        public void DumpWritesTheChosenObjectsWithTheirFlagsAndLogsToTheMigrator()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            // The migrator's logger writes to standard error, so the test swaps in a StringWriter
            // to capture the agent log messages passed on to it, and the finally block restores
            // the real stream for later tests.
            TextWriter stderr = Console.Error;
            StringWriter migratorLog = new StringWriter();
            Console.SetError(migratorLog);
            try
            {
                dump(directory, "<migration-objects-list><reseller><name>res1</name></reseller>" +
                    "<domain><name>res1.test</name></domain><admin-info /><filter>plans</filter></migration-objects-list>");
            }
            finally
            {
                Console.SetError(stderr);
            }
            // admin-info in the selection becomes admin-info=True, and filter plans becomes
            // configuration-mode=plansOnly. Only the named reseller and domain are listed, with no
            // client line.
            Assert.Equal(new[] { "configuration-only=False", "admin-info=True", "server=False", "license=False",
                "configuration-mode=plansOnly", "reseller res1", "domain res1.test" }, File.ReadAllLines(Path.Combine(directory, "dump.txt")));
            Assert.Equal("success", File.ReadAllText(Path.Combine(directory, "execute-result")));
            Assert.Contains("Info: Dumping the reseller res1", migratorLog.ToString());
        }

        [Fact]
        public void EmptyDumpDirectoryThrows()
        {
            // An empty directory with an empty selection is expected to fail with
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => dump("", ""));
        }

        [Fact]
        public void FailingDumpLeavesTheFailedMarkerAndNamesTheLog()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            // missing.test is not in the panel, so the dump agent throws. The test expects that
            // failure to surface as a MigratorException whose message gives the psadump.log path
            // in the dump directory, and execute-result to read "failed".
            MigratorException ex = Assert.Throws<MigratorException>(() => dump(directory,
                "<migration-objects-list><domain><name>missing.test</name></domain></migration-objects-list>"));
            Assert.Contains(Path.Combine(directory, "psadump.log"), ex.Message);
            Assert.Equal("failed", File.ReadAllText(Path.Combine(directory, "execute-result")));
        }
    }
}
