// Stand-in for the dump agent's common library: connection parameters, the localhost checks and
// the log that the dump agent writes to. Only the members that the agent and the stand-ins call.
using System;
using System.Collections.Generic;
using System.Net;

namespace psabackupcommon
{
    /// <summary>
    /// How the host is reached.
    /// </summary>
    public class ConnectionParameters
    {
        public string m_URI;
        public string m_AdminLogin;
        public string m_AdminPassword;
        public string Transport;

        /// <summary>
        /// Whether the host names this machine: localhost, a loopback address or the machine's name.
        /// </summary>
        public static bool IsLocalhost(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                return IPAddress.IsLoopback(address);
            }
            return String.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || String.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class SqlUtils
    {
        /// <summary>
        /// Whether an MSSQL host ("host" or "host\instance", "." and "(local)" included) is this machine.
        /// </summary>
        public static bool IsLocalhostMSSQL(string host)
        {
            string server = host.Split('\\')[0];
            return server == "." || String.Equals(server, "(local)", StringComparison.OrdinalIgnoreCase)
                || ConnectionParameters.IsLocalhost(server);
        }
    }
}

namespace psabackupcommon.Logger
{
    public enum Loglevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// A destination of the dump agent's log.
    /// </summary>
    public abstract class AbstractLogWriter
    {
        protected readonly string m_name;

        protected AbstractLogWriter(string name)
        {
            m_name = name;
        }

        public abstract void Write(Loglevel level, string message);
    }

    /// <summary>
    /// The dump agent's log: hands each message to every registered writer.
    /// </summary>
    public static class Logger
    {
        private static readonly List<AbstractLogWriter> s_writers = new List<AbstractLogWriter>();

        public static void AddLogWriter(AbstractLogWriter writer)
        {
            s_writers.Add(writer);
        }

        public static void Log(Loglevel level, string message)
        {
            foreach (AbstractLogWriter writer in s_writers)
            {
                writer.Write(level, message);
            }
        }
    }
}
