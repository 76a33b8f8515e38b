/*
 * Each test deletes its catalog's .db file, runs a SqlScriptRunner phase, then reads that database
 * straight through Microsoft.Data.Sqlite; each test has its own catalog name and so its own file.
 */
namespace Personal.CreateSqlServerDatabase.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.Data.Sqlite;
    using Xunit;

    public class SqlScriptRunnerTests
    {
        private static readonly Dictionary<string, string> Properties = new Dictionary<string, string> { { "[Owner]", "alice" } };

        private static SqlScriptRunner NewRunner(string catalog, string password = "secret")
        {
            // Deleting first makes every run start from an empty database; File.Delete does
            // nothing when the file is absent.
            File.Delete(catalog + ".db");
            return new SqlScriptRunner(catalog, "sa", password, "Tests");
        }

        private static List<string> Query(string catalog, string sql)
        {
            var rows = new List<string>();
            using (var connection = new SqliteConnection("Data Source=" + catalog + ".db"))
            {
                connection.Open();
                using (var reader = new SqliteCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only the first two columns are read, as strings, and joined as "a=b".
                        rows.Add(reader.GetString(0) + "=" + reader.GetString(1));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// The second row puts a single quote in the password and still expects the same Setting
        /// row.
        /// </summary>
        [Theory]
        [InlineData("InstallAfter", "secret")]
        [InlineData("InstallAfterQuotedPassword", "secret'")]
        public void InstallAfterFillsSettingWithTheProperties(string catalog, string password)
        {
            NewRunner(catalog, password).RunPhase("Install", "After", Properties);

            // The "[Owner]" property yields a row named Owner, so the brackets are not stored.
            Assert.Equal(new[] { "Owner=alice" }, Query(catalog, "SELECT Name, Value FROM Setting"));
        }

        [Fact]
        public void UnlistedRaiseRunsNothing()
        {
            NewRunner("InstallBefore").RunPhase("Install", "Before", Properties);

            // An empty sqlite_master means the Before raise created no tables or other objects.
            Assert.Empty(Query("InstallBefore", "SELECT type, name FROM sqlite_master"));
        }

        [Fact]
        public void SecondInstallThrows()
        {
            var runner = NewRunner("InstallTwice");
            runner.RunPhase("Install", "After", Properties);

            Assert.Throws<SqliteException>(() => runner.RunPhase("Install", "After", Properties));
        }
    }
}
