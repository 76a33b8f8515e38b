// A stand-in for System.Data.SqlClient and SQL Server, which can't be had here. Each Initial Catalog
// is a SQLite database file "<Initial Catalog>.db" in the working directory, run through
// Microsoft.Data.Sqlite. Sign-in is not rebuilt: User ID and Password are not checked.
namespace System.Data.SqlClient
{
    using System.Data.Common;
    using Microsoft.Data.Sqlite;

    public class SqlConnection
    {
        public SqlConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var sqliteBuilder = new SqliteConnectionStringBuilder { DataSource = builder["Initial Catalog"] + ".db" };
            Sqlite = new SqliteConnection(sqliteBuilder.ToString());
        }

        internal SqliteConnection Sqlite { get; }

        public void Open()
        {
            Sqlite.Open();
        }

        public void Close()
        {
            Sqlite.Close();
        }
    }

    public class SqlCommand
    {
        private readonly string _commandText;

        public SqlCommand(string commandText, SqlConnection connection)
        {
            _commandText = commandText;
            Connection = connection;
        }

        public SqlConnection Connection { get; }

        public int ExecuteNonQuery()
        {
            using (var command = new SqliteCommand(_commandText, Connection.Sqlite))
            {
                return command.ExecuteNonQuery();
            }
        }
    }
}
