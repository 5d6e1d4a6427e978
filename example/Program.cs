/*
 * Runs one agent request from the command line: the first argument picks the request, a single
 * Psa9Info built from empty migration parameters answers it, and its result is printed to standard
 * output. For ipmap and dump, an optional file supplies the selection XML. The exit code is 0 on
 * success and 2 for a missing or unknown command.
 */
using System;
using System.IO;
using CyteVo;
using ForeignMigratorCore;

namespace Example
{
    /// <summary>
    /// Does the host's part: creates the agent and runs one job per command, printing its result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: quickinfo | shallowinfo | ipmap [SELECTION-FILE] | dump DIR [SELECTION-FILE]");
                return 2;
            }
            // The dump temp folder is set before the agent is created, so the agent sees the
            // host's setting from its constructor on.
            MigratorConfig.DumpTempDir = Path.GetTempPath();
            Psa9Info info = new Psa9Info(new MigrationParameters());
            switch (args[0])
            {
                case "quickinfo":
                    Console.WriteLine(info.getQuickInfo());
                    break;
                case "shallowinfo":
                    Console.WriteLine(info.getShallowInfo());
                    break;
                case "ipmap":
                    Console.WriteLine(info.getIpAddressXml(selection(args, 1)));
                    break;
                case "dump":
                    DumpDescription dumpDesc = new DumpDescription();
                    dumpDesc.m_RemoteNativeDumpDirectory = args[1];
                    // Prints the dump directory of the description that Dump returns, not of the
                    // one passed in.
                    Console.WriteLine(info.Dump(dumpDesc, selection(args, 2)).m_RemoteNativeDumpDirectory);
                    break;
                default:
                    Console.Error.WriteLine("unknown command: " + args[0]);
                    return 2;
            }
            return 0;
        }

        /// <summary>
        /// The selection in the file named by args[index]; none means an empty selection.
        /// </summary>
        private static string selection(string[] args, int index)
        {
            // With "ipmap sel.xml", index 1 exists and the file's whole text is the selection;
            // with plain "ipmap", the selection is "".
            return args.Length > index ? File.ReadAllText(args[index]) : "";
        }
    }
}
