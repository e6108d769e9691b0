// Stand-in for the LLBLGen Pro runtime (SD.LLBLGen.Pro.ORMSupportClasses): entities keep their field values with change tracking, the adapter reads and writes their rows with Npgsql.
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Npgsql;

namespace SD.LLBLGen.Pro.ORMSupportClasses
{
    public interface IEntityField2
    {
        string Name { get; }
        int FieldIndex { get; }
        bool IsPrimaryKey { get; }
        bool IsReadOnly { get; }
        Type RealDataType { get; }
    }

    public partial class EntityField2 : IEntityField2
    {
        internal EntityField2(PropertyInfo property, int fieldIndex)
        {
            Property = property;
            FieldIndex = fieldIndex;
        }

        internal PropertyInfo Property { get; }
        public string Name => Property.Name;
        public int FieldIndex { get; }
        /// <summary>
        /// Unlike LLBLGen, whose fields take their key and read-only flags from generated metadata,
        /// this stub treats the first declared settable property as the single key and as the only
        /// read-only field.
        /// </summary>
        public bool IsPrimaryKey => FieldIndex == 0;
        public bool IsReadOnly => IsPrimaryKey;
        public Type RealDataType => Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;
    }

    // The fields are the settable properties an entity class declares, the identity primary key first.
    public abstract class EntityBase2
    {
        static readonly ConcurrentDictionary<Type, EntityField2[]> _fieldsPerType = new();
        readonly Dictionary<string, object> _values = new();
        readonly HashSet<string> _changed = new();
        readonly Dictionary<string, (object Key, IList Rows)> _related = new();

        protected EntityBase2()
        {
        }

        protected EntityBase2(object primaryKey) => SetNewFieldValue(0, primaryKey);

        public bool IsNew { get; set; } = true;
        public bool IsDirty => _changed.Count > 0;
        public IReadOnlyList<IEntityField2> Fields => FieldsOf(GetType());

        internal static EntityField2[] FieldsOf(Type type) => _fieldsPerType.GetOrAdd(type, t => t
            .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(p => p.CanWrite).Select((p, i) => new EntityField2(p, i)).ToArray());

        public void SetNewFieldValue(int fieldIndex, object value) => FieldsOf(GetType())[fieldIndex].Property.SetValue(this, value);

        protected T GetValue<T>([CallerMemberName] string name = null) => _values.TryGetValue(name, out var value) && value is T t ? t : default;

        protected void SetValue(object value, [CallerMemberName] string name = null)
        {
            if (_values.TryGetValue(name, out var old) && Equals(old, value))
                return;
            _values[name] = value;
            _changed.Add(name);
        }

        internal bool IsChanged(string name) => _changed.Contains(name);
        internal void Load(string name, object value) => _values[name] = value;

        internal void AcceptChanges()
        {
            _changed.Clear();
            IsNew = false;
        }

        protected abstract DataAccessAdapterBase CreateAdapter();

        // Navigations load on first read (and again when the key changes); a prefetch path only reads them.
        protected TEntity GetSingle<TEntity>(string field, object key, [CallerMemberName] string name = null) where TEntity : EntityBase2, new()
            => GetMulti<TEntity>(field, key, name).FirstOrDefault();

        /// <summary>
        /// LLBLGen's adapter entities never fetch related entities by themselves. Here each
        /// navigation runs its own query through CreateAdapter, and a null key gives an empty list
        /// without a query.
        /// </summary>
        protected List<TEntity> GetMulti<TEntity>(string field, object key, [CallerMemberName] string name = null) where TEntity : EntityBase2, new()
        {
            if (!_related.TryGetValue(name, out var related) || !Equals(related.Key, key))
            {
                using var adapter = CreateAdapter();
                _related[name] = related = (key, key == null ? new List<TEntity>() : adapter.FetchEntities<TEntity>([field + " = $1"], [key]));
            }
            return (List<TEntity>)related.Rows;
        }
    }

    // Table = entity class name without "Entity", columns = field names, unquoted so PostgreSQL folds them to lower case.
    public abstract class DataAccessAdapterBase : IDisposable
    {
        readonly NpgsqlConnection _connection;

        protected DataAccessAdapterBase(string connectionString) => _connection = new NpgsqlConnection(connectionString);

        public int CommandTimeOut { get; set; } = 30;

        public void Dispose() => _connection.Dispose();

        // The parameter values are the properties of an object, each named @Property in the query.
        public Task<List<T>> FetchQueryAsync<T>(string sql, object parameterValues = null) => Task.FromResult(Read<T>(sql,
            parameterValues?.GetType().GetProperties().Select(p => new NpgsqlParameter(p.Name, p.GetValue(parameterValues) ?? DBNull.Value)) ?? [], (row, column, value) =>
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            if (typeof(T).GetProperty(column, flags) is PropertyInfo property)
                property.SetValue(row, To(value, property.PropertyType));
            else if (typeof(T).GetField(column, flags) is FieldInfo field)
                field.SetValue(row, To(value, field.FieldType));
        }));

        // Equality tests of a field with a value, joined by &&, go into the WHERE clause; the whole predicate is then applied to the rows read.
        public List<T> FetchEntities<T>(Expression<Func<T, bool>> filter) where T : EntityBase2, new()
        {
            List<string> where = [];
            List<object> args = [];
            if (filter == null)
                return FetchEntities<T>(where, args);
            Translate(filter.Body, filter.Parameters[0], where, args);
            var match = filter.Compile();
            // A row whose navigation in the predicate is missing matches nothing, as with a join in SQL.
            return FetchEntities<T>(where, args).Where(row => { try { return match(row); } catch (NullReferenceException) { return false; } }).ToList();
        }

        internal List<T> FetchEntities<T>(List<string> where, List<object> args) where T : EntityBase2, new()
        {
            var fields = EntityBase2.FieldsOf(typeof(T));
            var byName = fields.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
            // Rows come back sorted by the key field even when the caller asks for no order, which
            // LLBLGen does only when a sort is given.
            var sql = $"SELECT {string.Join(", ", fields.Select(f => f.Name))} FROM {Table(typeof(T))}"
                + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY " + fields[0].Name;
            var rows = Read<T>(sql, args, (row, column, value) => row.Load(byName[column].Name, To(value, byName[column].RealDataType)));
            rows.ForEach(row => row.AcceptChanges());
            return rows;
        }

        // A new entity is inserted with every field and gets its identity key back; otherwise only the changed fields are updated.
        public bool SaveEntity(EntityBase2 entity)
        {
            var fields = EntityBase2.FieldsOf(entity.GetType());
            var key = fields[0];
            // Unlike LLBLGen, which inserts only the fields that were set, this stub inserts every
            // field except the key, sending each property's current value even if it was never
            // set.
            var data = fields.Skip(1).Where(f => entity.IsNew || entity.IsChanged(f.Name)).ToList();
            var values = data.Select(f => f.Property.GetValue(entity));
            if (entity.IsNew)
            {
                using var insert = Command($"INSERT INTO {Table(entity.GetType())} ({string.Join(", ", data.Select(f => f.Name))}) VALUES ({string.Join(", ", data.Select((f, i) => "$" + (i + 1)))}) RETURNING {key.Name}", values);
                entity.Load(key.Name, To(insert.ExecuteScalar(), key.RealDataType));
            }
            else if (data.Count > 0)
            {
                using var update = Command($"UPDATE {Table(entity.GetType())} SET {string.Join(", ", data.Select((f, i) => $"{f.Name} = ${i + 1}"))} WHERE {key.Name} = ${data.Count + 1}", values.Append(key.Property.GetValue(entity)));
                if (update.ExecuteNonQuery() == 0)
                    return false;
            }
            entity.AcceptChanges();
            return true;
        }

        public bool DeleteEntity(EntityBase2 entity)
        {
            var key = EntityBase2.FieldsOf(entity.GetType())[0];
            using var delete = Command($"DELETE FROM {Table(entity.GetType())} WHERE {key.Name} = $1", [key.Property.GetValue(entity)]);
            return delete.ExecuteNonQuery() > 0;
        }

        static string Table(Type type) => type.Name[..^6] == "User" ? "\"user\"" : type.Name[..^6];

        static object To(object value, Type type) => value == null || type.IsInstanceOfType(value) ? value : type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);

        NpgsqlCommand Command(string sql, IEnumerable<object> args)
        {
            if (_connection.State != ConnectionState.Open)
                _connection.Open();
            var command = new NpgsqlCommand(sql, _connection) { CommandTimeout = CommandTimeOut };
            foreach (var arg in args)
                command.Parameters.Add(arg as NpgsqlParameter ?? new NpgsqlParameter { Value = arg is Enum ? Convert.ToInt32(arg) : arg ?? DBNull.Value });
            return command;
        }

        List<T> Read<T>(string sql, IEnumerable<object> args, Action<T, string, object> set)
        {
            using var command = Command(sql, args);
            using var reader = command.ExecuteReader();
            List<T> rows = [];
            while (reader.Read())
            {
                var row = Activator.CreateInstance<T>();
                for (int i = 0; i < reader.FieldCount; i++)
                    set(row, reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
                rows.Add(row);
            }
            return rows;
        }

        static void Translate(Expression expression, ParameterExpression parameter, List<string> where, List<object> args)
        {
            if (expression is not BinaryExpression binary)
                return;
            if (binary.NodeType == ExpressionType.AndAlso)
            {
                Translate(binary.Left, parameter, where, args);
                Translate(binary.Right, parameter, where, args);
            }
            else if (binary.NodeType == ExpressionType.Equal && Column(binary.Left, parameter) is string column && !ParameterFinder.Uses(binary.Right))
            {
                var value = Expression.Lambda(binary.Right).Compile().DynamicInvoke();
                if (value != null)
                    args.Add(value);
                where.Add(value == null ? column + " IS NULL" : $"{column} = ${args.Count}");
            }
        }

        static string Column(Expression expression, ParameterExpression parameter)
        {
            while (expression is UnaryExpression { NodeType: ExpressionType.Convert } convert)
                expression = convert.Operand;
            return expression is MemberExpression member && member.Expression == parameter
                && EntityBase2.FieldsOf(parameter.Type).Any(f => f.Name == member.Member.Name) ? member.Member.Name : null;
        }

        class ParameterFinder : ExpressionVisitor
        {
            bool _found;

            public static bool Uses(Expression expression)
            {
                var finder = new ParameterFinder();
                finder.Visit(expression);
                return finder._found;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                _found = true;
                return node;
            }
        }
    }
}
