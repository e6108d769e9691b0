// Stand-in for Raven.Client.Documents.Operations: reads and writes the documents as JSON rows of PostgreSQL table ravendocuments.
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;

namespace Raven.Client.Documents.Operations
{
    static class DocumentTable
    {
        static readonly JsonSerializerOptions Json = new() { ReferenceHandler = ReferenceHandler.IgnoreCycles };

        /// <summary>
        /// This stub only appends an s, so Company becomes Companys; RavenDB's default convention
        /// pluralizes by English rules and gives Companies.
        /// </summary>
        static string Collection(Type type) => type.Name.EndsWith('s') ? type.Name : type.Name + "s";

        static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params object[] values)
        {
            var command = new NpgsqlCommand(sql, connection);
            foreach (var value in values)
                command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
            return command;
        }

        static NpgsqlConnection Open(string connectionString)
        {
            var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        public static void Create(string connectionString)
        {
            using var connection = Open(connectionString);
            try
            {
                Command(connection, "create table if not exists ravendocuments(id text primary key, collection text not null, data jsonb not null, expires timestamptz);" +
                    "create sequence if not exists ravendocuments_ids").ExecuteNonQuery();
            }
            catch (PostgresException e) when (e.SqlState is PostgresErrorCodes.UniqueViolation or PostgresErrorCodes.DuplicateTable)
            {
                // another process created it at the same moment
            }
        }

        public static string NewId(string connectionString, Type type)
        {
            using var connection = Open(connectionString);
            // Ids come out as Collection/number from one sequence shared by all collections,
            // unlike RavenDB's default HiLo ids such as companies/1-A.
            return $"{Collection(type)}/{Command(connection, "select nextval('ravendocuments_ids')").ExecuteScalar()}";
        }

        public static List<T> Load<T>(string connectionString)
        {
            using var connection = Open(connectionString);
            using var reader = Command(connection, "select data::text from ravendocuments where collection = $1 and (expires is null or expires > now())", Collection(typeof(T))).ExecuteReader();
            var documents = new List<T>();
            while (reader.Read())
                documents.Add(JsonSerializer.Deserialize<T>(reader.GetString(0), Json));
            return documents;
        }

        public static T Load<T>(string connectionString, string id)
        {
            using var connection = Open(connectionString);
            return Command(connection, "select data::text from ravendocuments where id = $1", id).ExecuteScalar() is string json ? JsonSerializer.Deserialize<T>(json, Json) : default;
        }

        public static void Save(string connectionString, IEnumerable<(string Id, object Document, DateTime? Expires)> documents, IEnumerable<(string Id, string[] Path, object Value)> patches)
        {
            using var connection = Open(connectionString);
            using var transaction = connection.BeginTransaction();
            foreach (var (id, document, expires) in documents)
                Command(connection, "insert into ravendocuments values ($1, $2, $3::jsonb, $4) on conflict (id) do update set collection = $2, data = $3::jsonb, expires = $4",
                    id, Collection(document.GetType()), JsonSerializer.Serialize(document, document.GetType(), Json), expires?.ToUniversalTime()).ExecuteNonQuery();
            foreach (var (id, path, value) in patches)
                Command(connection, "update ravendocuments set data = jsonb_set(data, $2, $3::jsonb) where id = $1", id, path, JsonSerializer.Serialize(value, Json)).ExecuteNonQuery();
            transaction.Commit();
        }
    }
}
