// STAND-IN for the Supabase C# client, which is not served here. Only the members that
// SharelistDatabaseService calls exist. Rows live in memory, one database per URL, for as long as
// the process runs; realtime channels of the same URL hear every insert, update and delete.
using System.Collections.Concurrent;
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using Supabase.Realtime;

namespace Supabase
{
    public class SupabaseOptions
    {
        public bool AutoRefreshToken { get; set; }
        public bool AutoConnectRealtime { get; set; }
    }

    public class Client
    {
        private static readonly ConcurrentDictionary<string, MemoryDatabase> Databases = new();
        private readonly MemoryDatabase _db;

        public Client(string url, string key, SupabaseOptions? options = null)
        {
            _db = Databases.GetOrAdd(url.TrimEnd('/'), _ => new MemoryDatabase());
            Realtime = new RealtimeClient(_db);
        }

        public RealtimeClient Realtime { get; }

        public Task<Client> InitializeAsync() => Task.FromResult(this);

        public Table<T> From<T>() where T : BaseModel, new() => new(_db);
    }
}
