using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using Microsoft.Data.Sqlite;
using NetTopologySuite.IO;
using Xunit;
using Nts = NetTopologySuite.Geometries;

// Open fills static tables shared by every bridge in the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANNOLOR.Mike1D.AmeliaBridge.Tests
{
    /// <summary>
    /// A model database in a folder of its own, built row by row: a table is created by its first
    /// row and gains the columns later rows bring. Geometry goes into a BLOB column Geometry as WKB.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        private readonly Dictionary<string, HashSet<string>> _columns = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly SqliteConnection _connection;

        public TestDatabase()
        {
            Folder = Path.Combine(Path.GetTempPath(), "ameliabridge-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            FilePath = Path.Combine(Folder, "model.sqlite");
            _connection = new SqliteConnection("Data Source=" + FilePath + ";Pooling=False");
            _connection.Open();
            // No waiting for the disk after each row: the file only has to outlive the test.
            Execute("PRAGMA journal_mode = MEMORY; PRAGMA synchronous = OFF");
        }

        public string Folder { get; }

        public string FilePath { get; }

        public Diagnostics Diagnostics { get; private set; }

        /// <summary>
        /// Adds one row; each property of the given objects is a column, and a later object's value
        /// replaces an earlier one's.
        /// </summary>
        public TestDatabase Insert(string table, params object[] row)
        {
            var values = new Dictionary<string, object>();
            foreach (object part in row.Where(p => p != null))
            {
                foreach (var property in part.GetType().GetProperties())
                {
                    values[property.Name] = property.GetValue(part);
                }
            }
            if (!_columns.TryGetValue(table, out HashSet<string> columns))
            {
                columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _columns.Add(table, columns);
                Execute(string.Format("CREATE TABLE \"{0}\" (\"{1}\")", table, values.Keys.First()));
                columns.Add(values.Keys.First());
            }
            foreach (string column in values.Keys.Where(c => !columns.Contains(c)).ToList())
            {
                Execute(string.Format("ALTER TABLE \"{0}\" ADD COLUMN \"{1}\"", table, column));
                columns.Add(column);
            }

            using (SqliteCommand command = _connection.CreateCommand())
            {
                command.CommandText = string.Format("INSERT INTO \"{0}\" ({1}) VALUES ({2})", table,
                    string.Join(", ", values.Keys.Select(c => "\"" + c + "\"")),
                    string.Join(", ", values.Keys.Select((c, i) => "$p" + i)));
                int index = 0;
                foreach (object value in values.Values)
                {
                    object stored = value is DateTime time ? time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : value;
                    command.Parameters.AddWithValue("$p" + index++, stored ?? DBNull.Value);
                }
                command.ExecuteNonQuery();
            }
            return this;
        }

        /// <summary>
        /// Writes a file beside the database and returns its full path.
        /// </summary>
        public string WriteFile(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Opens the database the way the engine does, through AmeliaBridge.Open.
        /// </summary>
        public Mike1DData Open(string simulationId = null, IDictionary<string, object> options = null)
        {
            var connection = new Connection { BridgeName = "sqlite", FilePath = new FilePath(FilePath) };
            if (simulationId != null)
            {
                connection.Options["SimulationID"] = simulationId;
            }
            foreach (KeyValuePair<string, object> option in options ?? new Dictionary<string, object>())
            {
                connection.Options[option.Key] = option.Value;
            }
            Diagnostics = new Diagnostics("test");
            return new AmeliaBridge().Open(connection, Diagnostics);
        }

        /// <summary>
        /// Ids of the errors (or warnings) reported anywhere in the diagnostics tree.
        /// </summary>
        public List<string> Errors => Collect(Diagnostics, d => d.Errors);

        public List<string> Warnings => Collect(Diagnostics, d => d.Warnings);

        public static byte[] Point(double x, double y)
        {
            return new WKBWriter().Write(new Nts.Point(x, y));
        }

        /// <summary>
        /// A line through the given x, y pairs.
        /// </summary>
        public static byte[] Line(params double[] xy)
        {
            return new WKBWriter().Write(new Nts.LineString(Coordinates(xy)));
        }

        /// <summary>
        /// A polygon whose shell runs through the given x, y pairs and back to the first.
        /// </summary>
        public static byte[] Polygon(params double[] xy)
        {
            return new WKBWriter().Write(new Nts.Polygon(new Nts.LinearRing(Coordinates(xy.Concat(xy.Take(2)).ToArray()))));
        }

        public void Dispose()
        {
            _connection.Dispose();
            Directory.Delete(Folder, true);
        }

        private static Nts.Coordinate[] Coordinates(double[] xy)
        {
            return Enumerable.Range(0, xy.Length / 2).Select(i => new Nts.Coordinate(xy[2 * i], xy[2 * i + 1])).ToArray();
        }

        private static List<string> Collect(IDiagnostics diagnostics, Func<Diagnostics, IEnumerable<DiagnosticItem>> items)
        {
            var ids = new List<string>();
            if (diagnostics is Diagnostics node)
            {
                ids.AddRange(items(node).Select(i => i is DiagnosticItemID id ? id.Id : i.Message));
                foreach (IDiagnostics child in node.Children)
                {
                    ids.AddRange(Collect(child, items));
                }
            }
            return ids;
        }

        private void Execute(string sql)
        {
            using (SqliteCommand command = _connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
