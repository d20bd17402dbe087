// Stand-in for the platform SDK (Symbio.Service.Core): only the members src/ calls.
// No SQL Server runs here: the rows are kept in a SQLite file, so the connection setting is a
// SQLite connection string such as "Data Source=solman-connector.db".
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Symbio.Service.Core.ConfigStore.SqlServer
{
    public static class SqlServerStorageExtensions
    {
        public static ConfigStoreOptions UseSqlServerStorage(this ConfigStoreOptions options, string connection, string table)
        {
            options.StorageFactory = () => new SqlServerConfigStore(connection, table);
            return options;
        }
    }

    /// <summary>
    /// Keeps each setting as a row (Key, Value) of the named table.
    /// </summary>
    internal class SqlServerConfigStore : IConfigStore
    {
        private readonly string _connection;

        // The table name cannot be a parameter, so it goes into the SQL as a quoted identifier.
        private readonly string _table;

        public SqlServerConfigStore(string connection, string table)
        {
            _connection = connection;
            _table = "\"" + table.Replace("\"", "\"\"") + "\"";
            using var db = Open();
            Command(db, $"CREATE TABLE IF NOT EXISTS {_table} (Key TEXT PRIMARY KEY NOT NULL, Value TEXT)").ExecuteNonQuery();
        }

        public async Task<string> GetAsync(string key)
        {
            using var db = Open();
            return await Command(db, $"SELECT Value FROM {_table} WHERE Key = $key", ("$key", key)).ExecuteScalarAsync() as string;
        }

        public async Task AddOrUpdateAsync(string key, string value)
        {
            using var db = Open();
            await Command(db, $"INSERT INTO {_table} (Key, Value) VALUES ($key, $value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value",
                ("$key", key), ("$value", value)).ExecuteNonQueryAsync();
        }

        public async Task<bool> RemoveAsync(string key)
        {
            using var db = Open();
            return await Command(db, $"DELETE FROM {_table} WHERE Key = $key", ("$key", key)).ExecuteNonQueryAsync() > 0;
        }

        public async Task<bool> ExistsAsync(string key)
        {
            using var db = Open();
            return await Command(db, $"SELECT COUNT(*) FROM {_table} WHERE Key = $key", ("$key", key)).ExecuteScalarAsync() is long count && count > 0;
        }

        public async Task<IEnumerable<string>> FindByValueAsync(string value)
        {
            using var db = Open();
            using var reader = await Command(db, $"SELECT Key FROM {_table} WHERE Value = $value", ("$value", value)).ExecuteReaderAsync();
            var keys = new List<string>();
            while (await reader.ReadAsync()) keys.Add(reader.GetString(0));
            return keys;
        }

        private SqliteConnection Open()
        {
            var db = new SqliteConnection(_connection);
            db.Open();
            return db;
        }

        private static SqliteCommand Command(SqliteConnection db, string sql, params (string Name, string Value)[] parameters)
        {
            var command = db.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, (object)value ?? System.DBNull.Value);
            return command;
        }
    }
}
