/*
 * Runs embedded SQL scripts against a database on the local server, grouped by phase. RunPhase
 * asks GetScriptPaths for the script paths that an embedded XML manifest lists under a phase and a
 * raise value. For each path, ReadResource loads the embedded script text and ReplaceParameters
 * substitutes caller values into it. ExecuteScript then splits the script into batches and runs
 * each one on the single connection built in the constructor.
 */
namespace Personal.CreateSqlServerDatabase
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using System.Reflection;
    using System.Xml;

    internal class SqlScriptRunner
    {
        /// <summary>
        /// Built once and shared by every batch; it is left closed between batches, since
        /// ExecuteScript opens and closes it around each command.
        /// </summary>
        private readonly SqlConnection _connection;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SqlScriptRunner(string database, string userId, string password, string applicationName)
        {
            // The connection is only created here, not opened, so bad credentials surface at the
            // first batch rather than at construction.
            _connection = CreateConnection(database, userId, password, applicationName);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static SqlConnection CreateConnection(string database, string userId, string password, string applicationName)
        {
            // Single quotes are doubled in these values before they go into the connection string.
            // There they stand between single quotes, so an apostrophe or a semicolon stays part of
            // the value.
            var escapedUserId = userId.Replace(@"'", @"''");
            var escapedPassword = password.Replace(@"'", @"''");
            var escapedApplicationName = applicationName.Replace(@"'", @"''");
            var connectionString =
                string.Format(@"server=(local);Initial Catalog={0};User ID='{1}';Password='{2}';pooling=true;Connection Reset=false;MultipleActiveResultSets=True;Application Name='{3}'",
                database, escapedUserId, escapedPassword, escapedApplicationName);
            return new SqlConnection(connectionString);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ExecuteScript(string script)
        {
            // Splits the script on a line break followed by GO, go or Go. RemoveEmptyEntries drops
            // empty pieces, so an empty script yields no batches and runs nothing.
            var batches =
                script.Split(
                    new string[] {@"
GO", @"
go", @"
Go"},
                    StringSplitOptions.RemoveEmptyEntries);

            foreach (var batch in batches)
            {
                var command = new SqlCommand(batch, _connection);
                // Each batch opens the connection and the finally block closes it even when a
                // batch fails. With pooling on, the close returns the connection to the pool
                // rather than tearing it down.
                command.Connection.Open();
                try
                {
                    command.ExecuteNonQuery();
                }
                finally
                {
                    command.Connection.Close();
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static IEnumerable<string> GetScriptPaths(string phase, string raise)
        {
            var paths = new List<string>();
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            Stream stream = null;
            // When several resources end in Script.xml, each earlier stream is disposed and the
            // last match is the one read.
            foreach (var resourceName in resourceNames)
            {
                if (resourceName.EndsWith("Script.xml"))
                {
                    stream?.Dispose();
                    stream = assembly.GetManifestResourceStream(resourceName);
                }
            }
            if (stream == null)
            {
                return paths;
            }
            using var reader = new StreamReader(stream);
            var document = new XmlDocument();
            document.Load(reader);
            var root = document.DocumentElement;
            // For phase "Install" and raise "Before", this selects ExecuteSql elements with
            // Raise="Before" under Phase elements with Name="Install" that are direct children of
            // the root. Results come back in document order.
            var xpath = string.Format(@"Phase[@Name=""{0}""]/ExecuteSql[@Raise = ""{1}""]", phase, raise);

            if (root == null)
            {
                return paths;
            }

            var nodes = root.SelectNodes(xpath);

            if (nodes == null)
            {
                return paths;
            }

            foreach (XmlNode node in nodes)
            {
                // Every matched ExecuteSql element is expected to carry a Path attribute.
                paths.Add(node.Attributes["Path"].Value);
            }
            return paths;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ReadResource(string path)
        {
            // Manifest resource names use dots where folders had slashes. For example,
            // "Scripts/Create.sql" becomes "Scripts.Create.sql" and matches a resource name ending
            // in that text.
            path = path.Replace(@"/", @".");

            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            Stream stream = null;
            foreach (var resourceName in resourceNames)
            {
                if (resourceName.EndsWith(path))
                {
                    stream?.Dispose();
                    stream = assembly.GetManifestResourceStream(resourceName);
                }
            }
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            // A missing resource gives an empty script, which ExecuteScript splits into no
            // batches.
            return string.Empty;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ReplaceParameters(string script, IDictionary<string, string> parameters)
        {
            if (parameters == null || parameters.Count == 0)
                return script;

            foreach (var parameter in parameters)
            {
                // This is a plain text replace in dictionary enumeration order, so a replaced
                // value that contains a later key is replaced again.
                script = script.Replace(parameter.Key, parameter.Value);
            }
            return script;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RunPhase(string phase, string raise, IDictionary<string, string> properties)
        {
            var paths = GetScriptPaths(phase, raise);

            // Scripts run one after another in manifest order, and a failing batch stops all later
            // scripts.
            foreach (var path in paths)
            {
                var script = ReadResource(path);
                script = ReplaceParameters(script, properties);
                ExecuteScript(script);
            }
        }
    }
}
