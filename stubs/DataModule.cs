// Stand-in for the model database layer (LANNOLOR.Amelia.DataModule.Services.DataSource): reads a sqlite
// model database with Microsoft.Data.Sqlite. Table = row class name, column = property of the same name
// (case-insensitive); geometry is WKB in a BLOB column "Geometry" of the row's own table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using LANNOLOR.Amelia.ProjectNodeData;
using Microsoft.Data.Sqlite;
using NetTopologySuite.IO;

namespace LANNOLOR.Amelia.DataModule.Services.DataSource
{
    public class BaseDataSource
    {
        private static readonly string[] _dateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss" };

        private readonly string _filePath;
        private SqliteConnection _connection;

        private BaseDataSource(string filePath)
        {
            _filePath = filePath;
        }

        public static BaseDataSource Create(string filePath)
        {
            return new BaseDataSource(filePath);
        }

        public static BaseDataSource Create(ModuleData moduleData)
        {
            return new BaseDataSource(moduleData.DatabaseFilePath);
        }

        public void OpenDatabase()
        {
            // Read-only: a missing file fails here instead of being created empty. No pooling, so closing frees the file.
            var builder = new SqliteConnectionStringBuilder { DataSource = _filePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            _connection = new SqliteConnection(builder.ToString());
            _connection.Open();
        }

        public void CloseDatabase()
        {
            _connection?.Dispose();
            _connection = null;
        }

        public IEnumerable<T> GetAllRows<T>()
        {
            return GetRows<T>(null, null);
        }

        public IEnumerable<T> GetRowsWhere<T>(string whereClause)
        {
            return GetRows<T>(whereClause, null);
        }

        public T Get<T>(string muid)
        {
            // No row matches a null MUID (as MUID = NULL in SQL); the query would lack its parameter.
            return muid == null ? default(T) : GetRows<T>("MUID = @muid", muid).FirstOrDefault();
        }

        public List<double?> GetDoublesWhereAndOrdered(string tableName, string columnName, string whereClause)
        {
            // Ordered by the column itself (the method takes no ordering argument).
            string sql = "SELECT " + Quote(columnName) + " FROM " + Quote(tableName) + Where(whereClause) + " ORDER BY " + Quote(columnName);
            return Query(tableName, sql, null, reader => reader.IsDBNull(0) ? (double?)null : Convert.ToDouble(reader.GetValue(0), CultureInfo.InvariantCulture));
        }

        public List<string> GetStringsWhereAndOrdered(string tableName, string columnName, string whereClause, string orderBy, bool ascending, bool distinct, object unused)
        {
            string sql = "SELECT " + (distinct ? "DISTINCT " : "") + Quote(columnName) + " FROM " + Quote(tableName) + Where(whereClause)
                + (orderBy == null ? "" : " ORDER BY " + Quote(orderBy) + (ascending ? " ASC" : " DESC"));
            return Query(tableName, sql, null, reader => reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
        }

        public byte[] GetGeometry(string tableName, string muid)
        {
            // SELECT * so that a table without a Geometry column gives null rather than an SQL error.
            string sql = "SELECT * FROM " + Quote(tableName) + " WHERE MUID = @muid";
            return Query(tableName, sql, muid, reader => Enumerable.Range(0, reader.FieldCount)
                .Where(i => string.Equals(reader.GetName(i), "Geometry", StringComparison.OrdinalIgnoreCase) && !reader.IsDBNull(i))
                .Select(i => reader.GetValue(i) as byte[]).FirstOrDefault()).FirstOrDefault();
        }

        public double? GetGeometricLineLength(string tableName, string muid)
        {
            byte[] wkb = GetGeometry(tableName, muid);
            return wkb == null ? (double?)null : new WKBReader().Read(wkb).Length;
        }

        private List<T> GetRows<T>(string whereClause, string muid)
        {
            string tableName = typeof(T).Name;
            PropertyInfo[] properties = null; // per result column, filled from the first row's column names
            return Query(tableName, "SELECT * FROM " + Quote(tableName) + Where(whereClause), muid, reader =>
            {
                properties ??= Enumerable.Range(0, reader.FieldCount)
                    .Select(i => typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))
                    .Select(p => p != null && p.CanWrite ? p : null).ToArray();
                T row = Activator.CreateInstance<T>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (properties[i] != null && !reader.IsDBNull(i))
                    {
                        properties[i].SetValue(row, ToPropertyType(reader.GetValue(i), properties[i].PropertyType));
                    }
                }
                return row;
            });
        }

        // Runs the query and maps each row; a table the database lacks gives an empty list.
        private List<T> Query<T>(string tableName, string sql, string muid, Func<SqliteDataReader, T> map)
        {
            var result = new List<T>();
            using (SqliteCommand check = _connection.CreateCommand())
            {
                check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type IN ('table', 'view') AND name = @name COLLATE NOCASE";
                check.Parameters.AddWithValue("@name", tableName);
                if (Convert.ToInt64(check.ExecuteScalar()) == 0)
                {
                    return result;
                }
            }
            using (SqliteCommand command = _connection.CreateCommand())
            {
                command.CommandText = sql;
                if (muid != null)
                {
                    command.Parameters.AddWithValue("@muid", muid);
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(map(reader));
                    }
                }
            }
            return result;
        }

        private static object ToPropertyType(object value, Type propertyType)
        {
            Type type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (type == typeof(DateTime))
            {
                return DateTime.ParseExact(Convert.ToString(value, CultureInfo.InvariantCulture), _dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            if (type == typeof(byte[]))
            {
                return (byte[])value;
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static string Where(string whereClause)
        {
            return string.IsNullOrWhiteSpace(whereClause) ? "" : " WHERE " + whereClause;
        }

        private static string Quote(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }
    }
}
