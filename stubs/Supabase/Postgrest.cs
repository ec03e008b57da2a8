// STAND-IN: the query side of the Supabase client (see Client.cs): filters, order, range and the
// row operations, run against the in-memory tables.
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using Supabase.Realtime.PostgresChanges;

namespace Supabase.Postgrest
{
    public static class Constants
    {
        public enum Operator { Equals, ILike, In }
        public enum Ordering { Ascending, Descending }
    }

    /// <summary>One table's rows (as JSON objects keyed by column name) and its change listeners.</summary>
    public class MemoryDatabase
    {
        internal readonly object Lock = new();
        internal readonly Dictionary<string, List<JObject>> Tables = new();
        internal readonly Dictionary<string, long> NextIds = new();
        internal readonly List<Realtime.Channel.RealtimeChannel> Channels = new();

        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new ColumnResolver() });

        internal List<JObject> Rows(string table)
        {
            if (!Tables.TryGetValue(table, out var rows)) Tables[table] = rows = new List<JObject>();
            return rows;
        }

        internal void Notify(string table, PostgresChangesOptions.ListenType type, JObject? record, JObject? oldRecord)
        {
            List<Realtime.Channel.RealtimeChannel> channels;
            lock (Lock) channels = Channels.ToList();
            foreach (var channel in channels) channel.Deliver(table, type, record, oldRecord);
        }

        /// <summary>Maps a model's [Column] / [PrimaryKey] properties to their column names; other properties are left out.</summary>
        private sealed class ColumnResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                var column = member.GetCustomAttribute<ColumnAttribute>()?.ColumnName ?? member.GetCustomAttribute<PrimaryKeyAttribute>()?.ColumnName;
                if (column == null) property.Ignored = true;
                else property.PropertyName = column;
                return property;
            }
        }
    }

    public class Table<T> where T : BaseModel, new()
    {
        private readonly MemoryDatabase _db;
        private readonly string _table;
        private readonly string _key;
        private readonly List<Func<JObject, bool>> _filters = new();
        private (string Column, Constants.Ordering Ordering)? _order;
        private int _from;
        private int? _count;
        private string[]? _columns;

        internal Table(MemoryDatabase db)
        {
            _db = db;
            _table = typeof(T).GetCustomAttribute<TableAttribute>()?.Name ?? typeof(T).Name;
            _key = typeof(T).GetProperties().Select(p => p.GetCustomAttribute<PrimaryKeyAttribute>()?.ColumnName).FirstOrDefault(k => k != null) ?? "id";
        }

        public Table<T> Filter(string column, Constants.Operator op, object value)
        {
            _filters.Add(row =>
            {
                var cell = row[column];
                return op switch
                {
                    Constants.Operator.Equals => Same(cell, value),
                    Constants.Operator.ILike => cell?.Type == JTokenType.String && Like((string)cell!, value.ToString() ?? ""),
                    Constants.Operator.In => value is System.Collections.IEnumerable items && items.Cast<object>().Any(v => Same(cell, v)),
                    _ => false,
                };
            });
            return this;
        }

        public Table<T> Order(string column, Constants.Ordering ordering)
        {
            _order = (column, ordering);
            return this;
        }

        public Table<T> Range(int from, int to)
        {
            _from = Math.Max(0, from);
            _count = Math.Max(0, to - from + 1);
            return this;
        }

        public Table<T> Limit(int count)
        {
            _count = count;
            return this;
        }

        /// <summary>
        /// Names are matched literally against the row's keys, so "*" keeps no column here, while
        /// PostgREST reads it as every column.
        /// </summary>
        public Table<T> Select(string columns)
        {
            _columns = columns.Split(',').Select(c => c.Trim()).ToArray();
            return this;
        }

        public Task<ModeledResponse<T>> Get()
        {
            List<JObject> rows;
            lock (_db.Lock) rows = Matching().Select(r => (JObject)r.DeepClone()).ToList();
            if (_order is var (column, ordering))
            {
                Comparison<JObject> cmp = (a, b) => Compare(a[column], b[column]);
                rows.Sort(ordering == Constants.Ordering.Ascending ? cmp : (a, b) => cmp(b, a));
            }
            IEnumerable<JObject> page = rows.Skip(_from);
            if (_count.HasValue) page = page.Take(_count.Value);
            if (_columns != null)
                page = page.Select(r => new JObject(r.Properties().Where(p => _columns.Contains(p.Name))));
            return Task.FromResult(new ModeledResponse<T>(page.Select(ToModel).ToList()));
        }

        public async Task<T?> Single() => (await Get()).Models.FirstOrDefault();

        /// <summary>Adds the row with the next id of the table and returns it as stored.</summary>
        public Task<ModeledResponse<T>> Insert(T model)
        {
            var row = JObject.FromObject(model, MemoryDatabase.Serializer);
            lock (_db.Lock)
            {
                _db.NextIds.TryGetValue(_table, out long last);
                _db.NextIds[_table] = ++last;
                row[_key] = last;
                _db.Rows(_table).Add(row);
            }
            _db.Notify(_table, PostgresChangesOptions.ListenType.Inserts, row, null);
            return Task.FromResult(new ModeledResponse<T>(new List<T> { ToModel(row) }));
        }

        /// <summary>Replaces every matching row by the model's values, keeping each row's id.</summary>
        public Task<ModeledResponse<T>> Update(T model)
        {
            var changes = new List<(JObject Old, JObject New)>();
            lock (_db.Lock)
            {
                var rows = _db.Rows(_table);
                foreach (var row in Matching().ToList())
                {
                    var updated = JObject.FromObject(model, MemoryDatabase.Serializer);
                    updated[_key] = row[_key];
                    rows[rows.IndexOf(row)] = updated;
                    changes.Add((row, updated));
                }
            }
            foreach (var (old, updated) in changes)
                _db.Notify(_table, PostgresChangesOptions.ListenType.Updates, updated, old);
            return Task.FromResult(new ModeledResponse<T>(changes.Select(c => ToModel(c.New)).ToList()));
        }

        public Task Delete()
        {
            List<JObject> removed;
            lock (_db.Lock)
            {
                removed = Matching().ToList();
                foreach (var row in removed) _db.Rows(_table).Remove(row);
            }
            foreach (var row in removed)
                _db.Notify(_table, PostgresChangesOptions.ListenType.Deletes, null, row);
            return Task.CompletedTask;
        }

        private IEnumerable<JObject> Matching() => _db.Rows(_table).Where(r => _filters.All(f => f(r)));

        private static T ToModel(JObject row) => row.ToObject<T>(MemoryDatabase.Serializer)!;

        private static bool Same(JToken? cell, object? value)
        {
            if (cell == null || cell.Type == JTokenType.Null) return value == null;
            return value != null && JToken.DeepEquals(cell, JToken.FromObject(value));
        }

        /// <summary>
        /// Only % and _ act as wildcards here, and a backslash matches itself. PostgreSQL ILIKE
        /// takes the backslash as its escape character.
        /// </summary>
        private static bool Like(string text, string pattern) =>
            Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static int Compare(JToken? a, JToken? b)
        {
            if (a is JValue va && b is JValue vb)
                return va.Type == JTokenType.String && vb.Type == JTokenType.String
                    ? string.Compare((string?)va, (string?)vb, StringComparison.OrdinalIgnoreCase)
                    : va.CompareTo(vb);
            return (a == null ? 0 : 1) - (b == null ? 0 : 1);
        }
    }
}

namespace Supabase.Postgrest.Models
{
    /// <summary>Base of a table's row model.</summary>
    public abstract class BaseModel
    {
    }
}

namespace Supabase.Postgrest.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute(string columnName) : Attribute
    {
        public string ColumnName { get; } = columnName;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute(string columnName) : Attribute
    {
        public string ColumnName { get; } = columnName;
    }
}

namespace Supabase.Postgrest.Responses
{
    public class ModeledResponse<T>(List<T> models)
    {
        public List<T> Models { get; } = models;
    }
}
