// Stand-in for the panel's database layer: runs SQL on MariaDB through MySqlConnector. The
// connection string is the setting PSA_DB_CONNECTION; by default it is the database that
// stubs/panel-db.sh sets up on this machine. The panel stand-in keeps passwords unencrypted, so
// DecryptPassword gives back what it is given.
using System;
using System.Collections.Generic;
using System.Globalization;
using MySqlConnector;

namespace PsaFactory
{
    /// <summary>
    /// Rows of a query, read column by column as strings; SQL NULL is null.
    /// </summary>
    public interface IPSARecordset : IDisposable
    {
        bool next();
        string this[int index] { get; }
        string getItem(int index);
        string getItemByName(string name);
    }

    public interface IPSADatabase : IDisposable
    {
        bool isMySqlProvider { get; }

        /// <summary>
        /// Runs the SQL, whose ? marks take the given values in order, and returns its first result.
        /// </summary>
        IPSARecordset query(string sql, params object[] values);
    }

    /// <summary>
    /// The panel: its database and the database servers it registers.
    /// </summary>
    public class Psafactory
    {
        public static readonly Psafactory psa = new Psafactory();

        public readonly IPSADatabase db = new MySqlPsaDatabase(
            Environment.GetEnvironmentVariable("PSA_DB_CONNECTION") ?? "Server=127.0.0.1;Port=3306;Database=psa;User ID=psa;Password=psa");

        public string DecryptPassword(string password)
        {
            return password;
        }

        public IPSADatabase newMySqlDatabase(string host, string login, string password, int port)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            builder.Server = host;
            builder.Port = (uint)port;
            builder.UserID = login;
            builder.Password = password;
            return new MySqlPsaDatabase(builder.ConnectionString);
        }
    }

    /// <summary>
    /// A MySQL or MariaDB database; each query takes a connection of its own and reads all its rows.
    /// </summary>
    public class MySqlPsaDatabase : IPSADatabase
    {
        private readonly string m_connectionString;

        public MySqlPsaDatabase(string connectionString)
        {
            m_connectionString = connectionString;
        }

        public bool isMySqlProvider
        {
            get { return true; }
        }

        public IPSARecordset query(string sql, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(m_connectionString))
            {
                connection.Open();
                using (MySqlCommand command = new MySqlCommand(sql, connection))
                {
                    foreach (object value in values)
                    {
                        command.Parameters.Add(new MySqlParameter { Value = value });
                    }
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        string[] columns = new string[reader.FieldCount];
                        for (int i = 0; i < columns.Length; i++)
                        {
                            columns[i] = reader.GetName(i);
                        }
                        List<string[]> rows = new List<string[]>();
                        while (reader.Read())
                        {
                            string[] row = new string[columns.Length];
                            for (int i = 0; i < row.Length; i++)
                            {
                                row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                            }
                            rows.Add(row);
                        }
                        return new Recordset(columns, rows);
                    }
                }
            }
        }

        public void Dispose()
        {
        }

        private class Recordset : IPSARecordset
        {
            private readonly string[] m_columns;
            private readonly List<string[]> m_rows;
            private int m_current = -1;

            public Recordset(string[] columns, List<string[]> rows)
            {
                m_columns = columns;
                m_rows = rows;
            }

            public bool next()
            {
                return ++m_current < m_rows.Count;
            }

            public string this[int index]
            {
                get { return m_rows[m_current][index]; }
            }

            public string getItem(int index)
            {
                return this[index];
            }

            public string getItemByName(string name)
            {
                return this[Array.FindIndex(m_columns, c => String.Equals(c, name, StringComparison.OrdinalIgnoreCase))];
            }

            public void Dispose()
            {
            }
        }
    }
}
