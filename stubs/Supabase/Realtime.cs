// STAND-IN: the realtime side of the Supabase client (see Client.cs). A subscribed channel hears the
// row changes of its database that match the options it registered, on the thread that made them.
using Newtonsoft.Json.Linq;
using Supabase.Postgrest;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;

namespace Supabase.Realtime
{
    public class RealtimeClient
    {
        private readonly MemoryDatabase _db;

        internal RealtimeClient(MemoryDatabase db) => _db = db;

        public IRealtimeChannel Channel(string name) => new Channel.RealtimeChannel(_db);
    }
}

namespace Supabase.Realtime.Interfaces
{
    public delegate void PostgresChangesHandler(IRealtimeChannel sender, PostgresChangesResponse change);

    public interface IRealtimeChannel
    {
        void Register(PostgresChangesOptions options);
        void AddPostgresChangeHandler(PostgresChangesOptions.ListenType listenType, PostgresChangesHandler handler);
        Task<IRealtimeChannel> Subscribe(int timeoutMs = 10000);
        void Unsubscribe();
    }
}

namespace Supabase.Realtime.Channel
{
    public class RealtimeChannel : IRealtimeChannel
    {
        private readonly MemoryDatabase _db;
        private readonly List<PostgresChangesOptions> _options = new();
        private readonly List<(PostgresChangesOptions.ListenType Type, PostgresChangesHandler Handler)> _handlers = new();

        internal RealtimeChannel(MemoryDatabase db)
        {
            _db = db;
        }

        public void Register(PostgresChangesOptions options) => _options.Add(options);

        public void AddPostgresChangeHandler(PostgresChangesOptions.ListenType listenType, PostgresChangesHandler handler) =>
            _handlers.Add((listenType, handler));

        /// <summary>
        /// timeoutMs is ignored and the channel joins at once, so unlike the real client no server
        /// round trip or timeout can fail the subscription.
        /// </summary>
        public Task<IRealtimeChannel> Subscribe(int timeoutMs = 10000)
        {
            lock (_db.Lock) _db.Channels.Add(this);
            return Task.FromResult<IRealtimeChannel>(this);
        }

        public void Unsubscribe()
        {
            lock (_db.Lock) _db.Channels.Remove(this);
        }

        internal void Deliver(string table, PostgresChangesOptions.ListenType type, JObject? record, JObject? oldRecord)
        {
            var row = record ?? oldRecord;
            bool wanted = _options.Any(o => o.Table == table
                && (o.Event == PostgresChangesOptions.ListenType.All || o.Event == type)
                && (o.Parameters == null || o.Parameters.All(p => row != null && p.Value == "eq." + (string?)row[p.Key])));
            if (!wanted) return;
            var change = new PostgresChangesResponse(record, oldRecord);
            foreach (var (listen, handler) in _handlers.ToList())
                if (listen == type || listen == PostgresChangesOptions.ListenType.All)
                    handler(this, change);
        }
    }
}

namespace Supabase.Realtime.PostgresChanges
{
    public class PostgresChangesOptions
    {
        public enum ListenType { All, Inserts, Updates, Deletes }

        /// <summary>
        /// schema and filter are dropped, unlike the real client, which sends them to the server. A
        /// channel here hears the table in any schema, and only Parameters narrow the rows.
        /// </summary>
        public PostgresChangesOptions(string schema, string table, ListenType eventType = ListenType.All,
            string? filter = null, Dictionary<string, string>? parameters = null)
        {
            Table = table;
            Event = eventType;
            Parameters = parameters;
        }

        public string Table { get; }
        public ListenType Event { get; }
        public Dictionary<string, string>? Parameters { get; }
    }

    public class PostgresChangesResponse
    {
        private readonly JObject? _record;
        private readonly JObject? _oldRecord;

        internal PostgresChangesResponse(JObject? record, JObject? oldRecord)
        {
            _record = record;
            _oldRecord = oldRecord;
        }

        public T? Model<T>() where T : class => _record?.ToObject<T>(MemoryDatabase.Serializer);

        public T? OldModel<T>() where T : class => _oldRecord?.ToObject<T>(MemoryDatabase.Serializer);
    }
}
