/*
 * Keeps a local JSON record of the user's secret keys, downloaded ids and default author, and
 * works on the sharelistuploads table in Supabase to upload, update, delete, list and download
 * sharelist files. The constructor loads the local record, builds the client and starts its
 * initialization in the background. Every database method first waits on EnsureInitializedAsync.
 * Ownership of a row is proven either by the signed-in user's id or by a secret key whose SHA-256
 * hash is stored as AuthorKey. Results of local actions and realtime table changes are all pushed
 * as SharelistRealtimeEvent values through one Subject, exposed as SharelistEvents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Supabase;
using Supabase.Postgrest;
using SDBEditor.Handlers;
using SDBEditor.Models;

namespace SDBEditor.Services
{
    public class SharelistDatabaseService : IDisposable
    {
        /// <summary>
        /// Created once in the constructor, but its InitializeAsync runs in the background, so
        /// every query must pass through EnsureInitializedAsync first.
        /// </summary>
        private readonly Supabase.Client _supabase;
        /// <summary>
        /// Guards only the write of _isInitialized made by the background start-up task.
        /// </summary>
        private readonly object _initLock = new object();
        /// <summary>
        /// In-memory copy of user_sharelists.json. Every method that changes it then calls
        /// SaveUserData, which rewrites the whole file.
        /// </summary>
        private UserSharelistData _userData;
        /// <summary>
        /// Lives in the current user's roaming application-data folder, under SDBEditor.
        /// </summary>
        private readonly string _userDataPath;
        /// <summary>
        /// Becomes true only after InitializeAsync succeeds. If start-up fails it stays false, and
        /// each later EnsureInitializedAsync call waits its full 10 s before throwing.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Makes Dispose(bool) do its work once; any later call does nothing.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Returns the one client this service created and initializes, for queries made outside
        /// this class.
        /// </summary>
        public Supabase.Client SupabaseClient => _supabase;

        // Real-time subscription support
        private readonly Subject<SharelistRealtimeEvent> _sharelistEvents = new();
        /// <summary>
        /// The table-wide channel opened by InitializeRealtimeAsync. It is null before that call
        /// and after CleanupRealtimeAsync.
        /// </summary>
        private Supabase.Realtime.Interfaces.IRealtimeChannel? _sharelistChannel;
        /// <summary>
        /// Per-sharelist channels keyed by online id. An entry is added only after its Subscribe
        /// has completed, so a failed subscribe leaves no entry behind.
        /// </summary>
        private readonly Dictionary<int, Supabase.Realtime.Interfaces.IRealtimeChannel> _downloadChannels = new();
        /// <summary>
        /// Per-author channels keyed by the exact author name passed in, so names that differ only
        /// in case or spacing get separate channels.
        /// </summary>
        private readonly Dictionary<string, Supabase.Realtime.Interfaces.IRealtimeChannel> _authorChannels = new();
        /// <summary>
        /// Local actions (upload, update, delete, download, claim, import) and the realtime
        /// handlers all publish here. An Rx Subject calls its observers on the publishing thread,
        /// so observers may be called from background threads.
        /// </summary>
        public IObservable<SharelistRealtimeEvent> SharelistEvents => _sharelistEvents;
        /// <summary>
        /// Optional. When it is null, every caller is treated as anonymous and ownership rests on
        /// secret keys alone.
        /// </summary>
        private UserAuthenticationService? _authService;

        public SharelistDatabaseService(string connectionString, UserAuthenticationService? authService = null)
        {
            _authService = authService;

            _userDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SDBEditor",
                "user_sharelists.json");

            // Runs before the connection string is parsed, so the local record is read, and
            // created if missing, even when the constructor then throws.
            LoadUserData();

            // Parse connection string to extract Supabase URL and key
            var parts = connectionString.Split(';');
            var supabaseUrl = "";
            var supabaseKey = "";

            foreach (var part in parts)
            {
                var keyValue = part.Split('=');
                if (keyValue.Length == 2)
                {
                    if (keyValue[0].Trim() == "SupabaseUrl")
                        supabaseUrl = keyValue[1].Trim();
                    else if (keyValue[0].Trim() == "SupabaseKey")
                        supabaseKey = keyValue[1].Trim();
                }
            }

            // A missing or empty url or key stops construction before any client exists.
            if (string.IsNullOrEmpty(supabaseUrl) || string.IsNullOrEmpty(supabaseKey))
            {
                throw new ArgumentException("Invalid connection string. Expected format: 'SupabaseUrl=https://xxx.supabase.co;SupabaseKey=your-anon-key'");
            }

            // AutoRefreshToken keeps the session token renewed, and AutoConnectRealtime connects
            // the realtime socket during initialization, so channels can be used once start-up has
            // finished.
            var options = new SupabaseOptions
            {
                AutoRefreshToken = true,
                AutoConnectRealtime = true
            };

            _supabase = new Supabase.Client(supabaseUrl, supabaseKey, options);
            
            // Debug: Log the client creation
            Console.WriteLine($"[SharelistDatabaseService] Created Supabase client with URL: {supabaseUrl}");
            
            // Initialize client in the background
            _ = Task.Run(async () =>
            {
                // The task is discarded and the constructor returns at once. A failure here is
                // only logged, and it surfaces later as the timeout in EnsureInitializedAsync.
                try
                {
                    Console.WriteLine("[SharelistDatabaseService] Starting InitializeAsync...");
                    await _supabase.InitializeAsync();
                    lock (_initLock) { _isInitialized = true; }
                    Console.WriteLine("[SharelistDatabaseService] InitializeAsync completed successfully");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[SharelistDatabaseService] InitializeAsync failed: {ex.Message}");
                    Console.WriteLine($"[SharelistDatabaseService] Stack trace: {ex.StackTrace}");
                }
            });
        }

        /// <summary>
        /// Polls the flag every 100 ms for at most 10,000 ms, which is 100 checks. Example: if
        /// initialization finishes after 250 ms, the third check passes about 300 ms in. A failed
        /// or hung start-up makes every caller wait the full 10 s and then throw
        /// InvalidOperationException, which most public methods wrap in their own Exception.
        /// </summary>
        private async Task EnsureInitializedAsync()
        {
            // Once start-up has succeeded, callers pass straight through with no delay.
            if (_isInitialized) return;
            
            Console.WriteLine("[EnsureInitializedAsync] Waiting for initialization...");
            var waitTime = 0;
            while (!_isInitialized && waitTime < 10000)
            {
                await Task.Delay(100);
                waitTime += 100;
            }
            
            if (!_isInitialized)
            {
                Console.WriteLine("[EnsureInitializedAsync] Failed to initialize after 10 seconds");
                throw new InvalidOperationException("Failed to initialize database connection");
            }
            
            Console.WriteLine("[EnsureInitializedAsync] Initialization complete");
        }

        /// <summary>
        /// A missing file is created with defaults right away. A file that is unreadable or corrupt
        /// is replaced in memory only; a copy of it is kept as user_sharelists.json.bak, since the
        /// next save overwrites it.
        /// </summary>
        private void LoadUserData()
        {
            try
            {
                if (File.Exists(_userDataPath))
                {
                    var json = File.ReadAllText(_userDataPath);
                    // A file holding only the JSON null deserializes to null, which is replaced
                    // with defaults so _userData is never left null.
                    _userData = JsonConvert.DeserializeObject<UserSharelistData>(json) ?? new UserSharelistData();
                }
                else
                {
                    _userData = new UserSharelistData();
                    // If this first save throws, the catch below still resets to defaults. The
                    // .bak copy then fails on the missing file, and that error is ignored.
                    SaveUserData();
                }
            }
            catch
            {
                // The copy overwrites, so only the most recent unreadable file is kept as .bak. A
                // copy error is swallowed so the reset to defaults still happens.
                try { File.Copy(_userDataPath, _userDataPath + ".bak", true); } catch { }
                _userData = new UserSharelistData();
            }
        }

        /// <summary>
        /// Rewrites the whole file each time and stamps LastUpdated with local time. Failures are
        /// rethrown as a plain Exception with the original as InnerException. Callers such as
        /// SetDefaultAuthor and TrackDownload can therefore throw after _userData has already been
        /// changed in memory.
        /// </summary>
        private void SaveUserData()
        {
            try
            {
                var directory = Path.GetDirectoryName(_userDataPath);
                // The folder is created on the first save, so a fresh profile needs no setup.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                _userData.LastUpdated = DateTime.Now;
                var json = JsonConvert.SerializeObject(_userData, Formatting.Indented);
                File.WriteAllText(_userDataPath, json);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to save user data: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as Base64, which is 44 characters for 32 bytes.
        /// AuthorKey holds only this hash. Upload, update, delete and claim all recompute it from a
        /// secret key and compare the strings exactly, so the same key always yields the same hash.
        /// </summary>
        private string ComputeHash(string input)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            return Convert.ToBase64String(bytes);
        }


        /// <summary>
        /// Blocks on an async database call, run on the thread pool so a UI thread's context cannot
        /// deadlock it; it can wait up to the 10 s start-up timeout. Failures surface as an
        /// AggregateException. When signed in, a server match wins;
        /// otherwise only the presence of a local key is checked, not whether its hash still
        /// matches.
        /// </summary>
        public bool IsUserSharelist(int sharelistId)
        {
            // Check authenticated user first
            if (_authService?.IsAuthenticated == true)
            {
                var sharelist = Task.Run(() => GetSharelistByIdAsync(sharelistId)).Result;
                // A row with no UserId, or with another user's id, falls through to the local-key
                // check.
                if (sharelist != null && sharelist.UserId == _authService.CurrentUserId)
                    return true;
            }
            // Then check local anonymous keys
            return _userData.SharelistKeys.ContainsKey(sharelistId);
        }

        /// <summary>
        /// Returns null unless IsUserSharelist holds. For an owned sharelist the row is fetched
        /// twice when the user is signed in: once inside IsUserSharelist and once here.
        /// </summary>
        public async Task<string?> GetSharelistAuthorAsync(int sharelistId)
        {
            if (IsUserSharelist(sharelistId))
            {
                var sharelist = await GetSharelistByIdAsync(sharelistId);
                return sharelist?.Author;
            }
            return null;
        }

        /// <summary>
        /// Saved at once. Anonymous uploads that pass an explicit author call this, so the name
        /// becomes the fallback for later uploads.
        /// </summary>
        public void SetDefaultAuthor(string authorName)
        {
            _userData.DefaultAuthorName = authorName;
            SaveUserData();
        }

        /// <summary>
        /// Every download records the LastViewedVersions time, so HasUpdatesAsync compares against
        /// the latest download; the id is listed once.
        /// </summary>
        public void TrackDownload(int sharelistId)
        {
            // The membership check keeps each id once, even across repeated downloads.
            if (!_userData.DownloadedSharelists.Contains(sharelistId))
                _userData.DownloadedSharelists.Add(sharelistId);
            _userData.LastViewedVersions[sharelistId] = DateTime.UtcNow;
            SaveUserData();
        }

        /// <summary>
        /// Returns a copy, so callers can change it without touching the stored list.
        /// </summary>
        public List<int> GetDownloadedSharelists()
        {
            return new List<int>(_userData.DownloadedSharelists);
        }

        /// <summary>
        /// True only when this sharelist was downloaded here and its ModifiedAt is strictly later
        /// than the last download time. Example: downloaded at 10:00 UTC and edited at 10:05
        /// (UpdateSharelistAsync sets ModifiedAt to UtcNow) gives true. A missing record or a
        /// sharelist never downloaded gives false. For rows written only by upload, ModifiedAt
        /// comes from the file's own metadata instead.
        /// </summary>
        public async Task<bool> HasUpdatesAsync(int sharelistId)
        {
            // Check if we've downloaded this sharelist
            if (!_userData.LastViewedVersions.ContainsKey(sharelistId))
            {
                return false;
            }

            // Get current version from database
            var currentSharelist = await GetSharelistByIdAsync(sharelistId);
            if (currentSharelist == null)
            {
                return false;
            }

            // Check if the modified date is newer than what we last viewed
            return currentSharelist.ModifiedAt > _userData.LastViewedVersions[sharelistId];
        }

        // Initialize real-time subscriptions
        public async Task InitializeRealtimeAsync()
        {
            // This call is outside the try, so a start-up timeout reaches the caller as an
            // exception, while every failure after this point is only logged.
            await EnsureInitializedAsync();

            // Registers insert, update and delete listeners on one channel for the whole
            // sharelistuploads table, attaches handlers that turn each change into an event, and
            // joins the channel. It then opens a per-sharelist channel for each downloaded id.
            try
            {
                // Subscribe to all sharelist changes
                _sharelistChannel = _supabase.Realtime.Channel("sharelist-changes");
                
                var insertOptions = new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                    "public", 
                    "sharelistuploads", 
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts);
                
                var updateOptions = new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                    "public", 
                    "sharelistuploads", 
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates);
                
                var deleteOptions = new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                    "public", 
                    "sharelistuploads", 
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Deletes);

                _sharelistChannel.Register(insertOptions);
                _sharelistChannel.Register(updateOptions);
                _sharelistChannel.Register(deleteOptions);

                _sharelistChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts, (sender, change) =>
                {
                    try
                    {
                        // Model<T> maps the new row. If it yields null, no event is published
                        // rather than an empty one.
                        var newSharelist = change.Model<SharelistUpload>();
                        if (newSharelist != null)
                        {
                            _sharelistEvents.OnNext(new SharelistRealtimeEvent
                            {
                                Type = RealtimeEventType.NewUpload,
                                Sharelist = newSharelist,
                                Timestamp = DateTime.UtcNow
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing INSERT event: {ex.Message}");
                    }
                });

                _sharelistChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates, (sender, change) =>
                {
                    try
                    {
                        // Both the previous and the new row are needed. When the change carries no
                        // previous row, no event of any kind is raised.
                        var oldSharelist = change.OldModel<SharelistUpload>();
                        var updatedSharelist = change.Model<SharelistUpload>();
                        
                        if (oldSharelist != null && updatedSharelist != null)
                        {
                            // Check if download count changed
                            if (oldSharelist.Downloads != updatedSharelist.Downloads)
                            {
                                _sharelistEvents.OnNext(new SharelistRealtimeEvent
                                {
                                    Type = RealtimeEventType.DownloadCountUpdate,
                                    Sharelist = updatedSharelist,
                                    OldValue = oldSharelist.Downloads,
                                    NewValue = updatedSharelist.Downloads,
                                    Timestamp = DateTime.UtcNow
                                });
                            }
                            else
                            {
                                // Any other update raises SharelistUpdated for every observer. If
                                // the id is also in the local downloaded list, UpdateAvailable
                                // follows, so a downloaded sharelist yields two events per edit.
                                _sharelistEvents.OnNext(new SharelistRealtimeEvent
                                {
                                    Type = RealtimeEventType.SharelistUpdated,
                                    Sharelist = updatedSharelist,
                                    Timestamp = DateTime.UtcNow
                                });

                                // Check if this is a sharelist we've downloaded
                                if (_userData.DownloadedSharelists.Contains(updatedSharelist.Id))
                                {
                                    _sharelistEvents.OnNext(new SharelistRealtimeEvent
                                    {
                                        Type = RealtimeEventType.UpdateAvailable,
                                        Sharelist = updatedSharelist,
                                        Message = $"Update available for {updatedSharelist.Title}",
                                        Timestamp = DateTime.UtcNow
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing UPDATE event: {ex.Message}");
                    }
                });

                _sharelistChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Deletes, (sender, change) =>
                {
                    try
                    {
                        // A delete carries only the old row, so OldModel is the only source for
                        // the removed sharelist.
                        var deletedSharelist = change.OldModel<SharelistUpload>();
                        if (deletedSharelist != null)
                        {
                            _sharelistEvents.OnNext(new SharelistRealtimeEvent
                            {
                                Type = RealtimeEventType.SharelistDeleted,
                                Sharelist = deletedSharelist,
                                Timestamp = DateTime.UtcNow
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing DELETE event: {ex.Message}");
                    }
                });

                await _sharelistChannel.Subscribe();

                // Subscribe to downloaded sharelists for update notifications
                await SubscribeToDownloadedSharelistsAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to initialize realtime: {ex.Message}");
            }
        }

        /// <summary>
        /// Subscribes one id at a time in list order. An error on one id stops the loop and is
        /// caught by InitializeRealtimeAsync, leaving the earlier channels open. The returned
        /// handles are dropped, so these channels close only through CleanupRealtimeAsync or an
        /// explicit unsubscribe.
        /// </summary>
        private async Task SubscribeToDownloadedSharelistsAsync()
        {
            foreach (var sharelistId in _userData.DownloadedSharelists)
            {
                await SubscribeToSharelistAsync(sharelistId);
            }
        }

        /// <summary>
        /// Opens a channel for one row's updates and returns a handle whose Dispose unsubscribes
        /// it. Handles are not counted: a second call for the same id reuses the open channel and
        /// returns a new handle, and disposing any handle for that id closes the channel for all
        /// holders.
        /// </summary>
        public async Task<IDisposable> SubscribeToSharelistAsync(int sharelistId)
        {
            await EnsureInitializedAsync();

            if (_downloadChannels.ContainsKey(sharelistId))
            {
                // Already subscribed
                return new ChannelSubscription(sharelistId, this);
            }

            // Channel names are unique per id; for example, id 42 gives 'sharelist-42'.
            var channel = _supabase.Realtime.Channel($"sharelist-{sharelistId}");
            
            // For id 42 the filter value is 'eq.42', asking the server to send only that row's
            // changes. The handler still re-checks Id before publishing.
            var filter = new Dictionary<string, string>
            {
                { "id", $"eq.{sharelistId}" }
            };

            var updateOptions = new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                "public", 
                "sharelistuploads", 
                Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates,
                null,
                filter);

            channel.Register(updateOptions);
            
            channel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates, (sender, change) =>
            {
                try
                {
                    var updatedSharelist = change.Model<SharelistUpload>();
                    if (updatedSharelist != null && updatedSharelist.Id == sharelistId)
                    {
                        _sharelistEvents.OnNext(new SharelistRealtimeEvent
                        {
                            Type = RealtimeEventType.SpecificSharelistUpdate,
                            Sharelist = updatedSharelist,
                            Timestamp = DateTime.UtcNow
                        });
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error processing specific sharelist update: {ex.Message}");
                }
            });

            await channel.Subscribe();
            _downloadChannels[sharelistId] = channel;

            return new ChannelSubscription(sharelistId, this);
        }

        /// <summary>
        /// Follows the same pattern as SubscribeToSharelistAsync, but for inserts and updates of
        /// rows whose author equals authorName exactly. Its handles are likewise uncounted:
        /// disposing any of them closes the shared channel.
        /// </summary>
        public async Task<IDisposable> SubscribeToAuthorAsync(string authorName)
        {
            await EnsureInitializedAsync();

            if (_authorChannels.ContainsKey(authorName))
            {
                // Already subscribed
                return new AuthorSubscription(authorName, this);
            }

            // Spaces become hyphens in the channel name only; for example, 'Map Maker' gives
            // 'author-Map-Maker'. The filter and the handler checks still use the original name.
            var channel = _supabase.Realtime.Channel($"author-{authorName.Replace(" ", "-")}");
            
            var filter = new Dictionary<string, string>
            {
                { "author", $"eq.{authorName}" }
            };

            var insertOptions = new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                "public", 
                "sharelistuploads", 
                Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts,
                null,
                filter);

            var updateOptions = new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                "public", 
                "sharelistuploads", 
                Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates,
                null,
                filter);

            channel.Register(insertOptions);
            channel.Register(updateOptions);
            
            channel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts, (sender, change) =>
            {
                try
                {
                    var newSharelist = change.Model<SharelistUpload>();
                    // This exact, case-sensitive comparison repeats the server filter, so an event
                    // is published only for rows by this very name.
                    if (newSharelist != null && newSharelist.Author == authorName)
                    {
                        _sharelistEvents.OnNext(new SharelistRealtimeEvent
                        {
                            Type = RealtimeEventType.AuthorNewUpload,
                            Sharelist = newSharelist,
                            Message = $"{authorName} uploaded a new sharelist",
                            Timestamp = DateTime.UtcNow
                        });
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error processing author insert event: {ex.Message}");
                }
            });

            channel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates, (sender, change) =>
            {
                try
                {
                    var updatedSharelist = change.Model<SharelistUpload>();
                    // The same exact-name check guards update events, which are published as
                    // AuthorUpdate with the sharelist title in the message.
                    if (updatedSharelist != null && updatedSharelist.Author == authorName)
                    {
                        _sharelistEvents.OnNext(new SharelistRealtimeEvent
                        {
                            Type = RealtimeEventType.AuthorUpdate,
                            Sharelist = updatedSharelist,
                            Message = $"{authorName} updated {updatedSharelist.Title}",
                            Timestamp = DateTime.UtcNow
                        });
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error processing author update event: {ex.Message}");
                }
            });

            await channel.Subscribe();
            _authorChannels[authorName] = channel;

            return new AuthorSubscription(authorName, this);
        }

        /// <summary>
        /// Does all its work synchronously and returns a completed task, so the subscription
        /// handles can call Wait without blocking. An unknown id is ignored.
        /// </summary>
        public async Task UnsubscribeFromSharelistAsync(int sharelistId)
        {
            if (_downloadChannels.TryGetValue(sharelistId, out var channel))
            {
                channel.Unsubscribe();
                _downloadChannels.Remove(sharelistId);
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Removes the channel for this exact name; an unknown name does nothing.
        /// </summary>
        public async Task UnsubscribeFromAuthorAsync(string authorName)
        {
            if (_authorChannels.TryGetValue(authorName, out var channel))
            {
                channel.Unsubscribe();
                _authorChannels.Remove(authorName);
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Unsubscribes the table-wide channel and every per-sharelist and per-author channel, then
        /// empties both dictionaries. An exception from any Unsubscribe skips the remaining steps,
        /// including the Clear calls, and is only logged.
        /// </summary>
        public async Task CleanupRealtimeAsync()
        {
            try
            {
                if (_sharelistChannel != null)
                {
                    _sharelistChannel.Unsubscribe();
                    _sharelistChannel = null;
                }

                foreach (var channel in _downloadChannels.Values)
                {
                    channel.Unsubscribe();
                }
                _downloadChannels.Clear();

                foreach (var channel in _authorChannels.Values)
                {
                    channel.Unsubscribe();
                }
                _authorChannels.Clear();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error cleaning up realtime: {ex.Message}");
            }
            await Task.CompletedTask;
        }

        // Helper class for channel subscriptions
        private class ChannelSubscription : IDisposable
        {
            private readonly int _sharelistId;
            private readonly SharelistDatabaseService _service;

            public ChannelSubscription(int sharelistId, SharelistDatabaseService service)
            {
                _sharelistId = sharelistId;
                _service = service;
            }

            /// <summary>
            /// The Wait returns at once because UnsubscribeFromSharelistAsync completes
            /// synchronously. Disposing twice does nothing the second time, since the channel is no
            /// longer found.
            /// </summary>
            public void Dispose()
            {
                _service.UnsubscribeFromSharelistAsync(_sharelistId).Wait();
            }
        }

        // Helper class for author subscriptions
        private class AuthorSubscription : IDisposable
        {
            private readonly string _authorName;
            private readonly SharelistDatabaseService _service;

            public AuthorSubscription(string authorName, SharelistDatabaseService service)
            {
                _authorName = authorName;
                _service = service;
            }

            /// <summary>
            /// Closes the author's shared channel even if other handles for that name are still
            /// held. A repeat call finds nothing and does nothing.
            /// </summary>
            public void Dispose()
            {
                _service.UnsubscribeFromAuthorAsync(_authorName).Wait();
            }
        }

        // Comparer for deduplicating sharelists by ID
        private class SharelistUploadComparer : IEqualityComparer<SharelistUpload>
        {
            /// <summary>
            /// Two sharelists are equal when their Ids match, whatever their other fields. The same
            /// reference, including two nulls, counts as equal; a null against a non-null does not.
            /// </summary>
            public bool Equals(SharelistUpload? x, SharelistUpload? y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x is null) return false;
                if (y is null) return false;
                return x.Id == y.Id;
            }

            /// <summary>
            /// Hashes on Id alone, so hashing agrees with Equals. obj must not be null.
            /// </summary>
            public int GetHashCode(SharelistUpload obj)
            {
                return obj.Id.GetHashCode();
            }
        }

        /// <summary>
        /// Uploads the file as a new row. When signed in and not forceAnonymous, the row gets the
        /// user's id and no AuthorKey. Otherwise the upload is anonymous: a secret key is made if
        /// none is given, only its hash is sent, and the key is returned and stored locally under
        /// the new id. An onlineId of 0 means the insert returned no row; nothing is then stored
        /// locally, though an anonymous key is still returned. Every failure is rethrown as a plain
        /// Exception.
        /// </summary>
        public async Task<(int onlineId, string? generatedKey)> UploadSharelistAsync(string filePath, string? authorName = null, string? secretKey = null, bool forceAnonymous = false)
        {
            try
            {
                await EnsureInitializedAsync();
                
                // Determine if we should upload as authenticated user
                var isAuthenticated = _authService?.IsAuthenticated == true && !forceAnonymous;
                var userId = isAuthenticated ? _authService!.CurrentUserId : null;
                
                // Generate secret key only for anonymous uploads
                if (!isAuthenticated && string.IsNullOrEmpty(secretKey))
                {
                    // A new GUID string serves as the secret. Only its hash is sent to the table.
                    secretKey = Guid.NewGuid().ToString();
                }
                
                // Use provided author name or current user's username
                if (string.IsNullOrEmpty(authorName))
                {
                    // Fallback order: the signed-in username, then the saved default author, then
                    // 'Anonymous'.
                    authorName = isAuthenticated ? _authService!.CurrentUsername : (_userData.DefaultAuthorName ?? "Anonymous");
                }
                else if (!isAuthenticated)
                {
                    // An explicit name on an anonymous upload becomes the saved default, which
                    // writes the user data file before the upload itself is attempted.
                    SetDefaultAuthor(authorName);
                }

                // Hash the secret key only for anonymous uploads
                string? authorKey = isAuthenticated ? null : ComputeHash(secretKey!);

                // Read metadata from file
                var metadata = SharelistManager.GetFileMetadata(filePath);
                
                // Read file content
                var fileContent = Convert.ToBase64String(File.ReadAllBytes(filePath));
                var fileInfo = new FileInfo(filePath);
                
                // Count entries
                var entryCount = 0;
                // Counts lines that, after leading whitespace, start with 'HashID:' and contain a
                // comma. Example: '  HashID: 7, name' counts, 'HashID: 7' without a comma does
                // not, and 'hashid: 7, x' does not because the check is case-sensitive.
                foreach (var line in File.ReadAllLines(filePath))
                {
                    if (line.TrimStart().StartsWith("HashID:") && line.Contains(","))
                    {
                        entryCount++;
                    }
                }

                // Version and Description fall back to '1.0' and ''. CreatedAt and ModifiedAt come
                // from the file's metadata, while UploadedAt is the current UTC time. FileContent
                // holds the whole file as Base64, so the stored text is about a third larger than
                // FileSize.
                var sharelist = new SharelistUpload
                {
                    Title = metadata.Title ?? Path.GetFileNameWithoutExtension(filePath),
                    Filename = Path.GetFileName(filePath),
                    Author = authorName,
                    AuthorKey = authorKey,
                    UserId = userId,
                    IsAuthenticated = isAuthenticated,
                    Version = metadata.Version ?? "1.0",
                    Description = metadata.Description ?? "",
                    EntryCount = entryCount,
                    CreatedAt = metadata.CreatedDate,
                    ModifiedAt = metadata.ModifiedDate,
                    UploadedAt = DateTime.UtcNow,
                    FileContent = fileContent,
                    FileSize = fileInfo.Length,
                    Downloads = 0,
                    // Contact fields
                    TwitterHandle = metadata.TwitterHandle,
                    PatreonUrl = metadata.PatreonUrl,
                    DiscordUrl = metadata.DiscordUrl,
                    WebsiteUrl = metadata.WebsiteUrl,
                    UpdateHistory = JsonConvert.SerializeObject(metadata.Updates)
                };

                var result = await _supabase.From<SharelistUpload>().Insert(sharelist);
                var inserted = result.Models?.FirstOrDefault();
                // No returned row means onlineId 0. The caller must treat 0 as not uploaded, since
                // in that case no key is stored and no event is raised.
                int onlineId = inserted?.Id ?? 0;

                if (onlineId > 0)
                {
                    // Store the anonymous key in user data
                    if (!isAuthenticated)
                    {
                        // The plain secret is kept locally under the new id. This lets update,
                        // delete and claim prove ownership later without the user typing the key.
                        _userData.SharelistKeys[onlineId] = secretKey!;
                        SaveUserData();
                    }
                    
                    // Trigger upload event
                    _sharelistEvents.OnNext(new SharelistRealtimeEvent
                    {
                        Type = RealtimeEventType.UserUpload,
                        Sharelist = inserted,
                        UserId = userId,
                        Message = isAuthenticated ? "Successfully uploaded your sharelist!" : "Successfully uploaded your sharelist! Save your secret key!",
                        Timestamp = DateTime.UtcNow
                    });
                }

                // Signed-in uploads return null for the key; anonymous uploads return it, whether
                // it was generated or passed in.
                return (onlineId, isAuthenticated ? null : secretKey);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to upload sharelist: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Replaces an existing row's content with the file at filePath after proving ownership.
        /// Proof is tried in order: the signed-in user owning the row, then a passed secretKey
        /// checked against AuthorKey, then the locally stored key. A denial becomes
        /// UnauthorizedAccessException, which the outer catch wraps in a plain Exception like every
        /// other failure. Returns onlineId unchanged.
        /// </summary>
        public async Task<int> UpdateSharelistAsync(int onlineId, string filePath, string? secretKey = null)
        {
            try
            {
                await EnsureInitializedAsync();

                // Get existing record
                var existing = await _supabase.From<SharelistUpload>()
                    .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, onlineId)
                    .Single();

                if (existing == null)
                {
                    throw new Exception("Sharelist not found");
                }

                // Check if user is authenticated and owns this sharelist
                bool hasAccess = false;
                string accessReason = "";
                
                // Check authenticated user
                if (_authService?.IsAuthenticated == true && existing.UserId == _authService.CurrentUserId)
                {
                    hasAccess = true;
                    accessReason = "authenticated user";
                }
                // Check if provided secret key matches
                else if (!string.IsNullOrEmpty(existing.AuthorKey) && !string.IsNullOrEmpty(secretKey))
                {
                    var providedKeyHash = ComputeHash(secretKey!);
                    if (existing.AuthorKey == providedKeyHash)
                    {
                        hasAccess = true;
                        accessReason = "secret key";
                    }
                }
                // Check if we have the key stored locally
                else if (_userData.SharelistKeys.ContainsKey(onlineId))
                {
                    var storedKey = _userData.SharelistKeys[onlineId];
                    var storedKeyHash = ComputeHash(storedKey);
                    if (existing.AuthorKey == storedKeyHash)
                    {
                        hasAccess = true;
                        accessReason = "local key";
                    }
                }

                if (!hasAccess)
                {
                    throw new UnauthorizedAccessException("You don't have permission to update this sharelist.");
                }

                // Read metadata from file
                var metadata = SharelistManager.GetFileMetadata(filePath);
                
                // Read file content
                var fileContent = Convert.ToBase64String(File.ReadAllBytes(filePath));
                var fileInfo = new FileInfo(filePath);
                
                // Count entries
                var entryCount = 0;
                foreach (var line in File.ReadAllLines(filePath))
                {
                    if (line.TrimStart().StartsWith("HashID:") && line.Contains(","))
                    {
                        entryCount++;
                    }
                }

                // Update the sharelist
                existing.Title = metadata.Title ?? Path.GetFileNameWithoutExtension(filePath);
                existing.Filename = Path.GetFileName(filePath);
                // Unlike upload, Version and Description take the metadata values as they are,
                // without the '1.0' and '' fallbacks.
                existing.Version = metadata.Version;
                existing.Description = metadata.Description;
                existing.EntryCount = entryCount;
                existing.FileContent = fileContent;
                existing.FileSize = fileInfo.Length;
                existing.TwitterHandle = metadata.TwitterHandle;
                existing.PatreonUrl = metadata.PatreonUrl;
                existing.DiscordUrl = metadata.DiscordUrl;
                existing.WebsiteUrl = metadata.WebsiteUrl;
                // ModifiedAt is set to the current UTC time rather than the file's metadata date.
                // This is what makes HasUpdatesAsync report the edit to clients that downloaded
                // before it.
                existing.ModifiedAt = DateTime.UtcNow;
                existing.UpdateHistory = JsonConvert.SerializeObject(metadata.Updates);

                // Writes the whole modified row back, filtered by id. AuthorKey, UserId, Author
                // and Downloads keep the values just read.
                await _supabase.From<SharelistUpload>()
                    .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, onlineId)
                    .Update(existing);

                // Update stored key if provided
                if (!string.IsNullOrEmpty(secretKey) && accessReason == "secret key")
                {
                    _userData.SharelistKeys[onlineId] = secretKey;
                    SaveUserData();
                }

                // Trigger update event
                _sharelistEvents.OnNext(new SharelistRealtimeEvent
                {
                    Type = RealtimeEventType.UserUpdate,
                    Sharelist = existing,
                    UserId = existing.UserId,
                    Message = $"Successfully updated your sharelist! (via {accessReason})",
                    Timestamp = DateTime.UtcNow
                });

                return onlineId;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to update sharelist: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Deletes a row after the same three-step ownership check as UpdateSharelistAsync, then
        /// drops its key, downloaded entry and last-viewed time from the local record. Returns
        /// false when the fetch gives no row. A denial or any other failure is rethrown as a plain
        /// Exception.
        /// </summary>
        public async Task<bool> DeleteSharelistAsync(int sharelistId, string? secretKey = null)
        {
            try
            {
                await EnsureInitializedAsync();

                // Get existing record to verify ownership
                var sharelist = await _supabase.From<SharelistUpload>()
                    .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sharelistId)
                    .Single();

                if (sharelist == null)
                {
                    return false;
                }

                // Check permissions
                bool hasAccess = false;
                
                // Check authenticated user
                if (_authService?.IsAuthenticated == true && sharelist.UserId == _authService.CurrentUserId)
                {
                    hasAccess = true;
                }
                // Check if provided secret key matches
                else if (!string.IsNullOrEmpty(sharelist.AuthorKey) && !string.IsNullOrEmpty(secretKey))
                {
                    var providedKeyHash = ComputeHash(secretKey!);
                    if (sharelist.AuthorKey == providedKeyHash)
                    {
                        hasAccess = true;
                    }
                }
                // Check if we have the key stored locally
                else if (_userData.SharelistKeys.ContainsKey(sharelistId))
                {
                    var storedKey = _userData.SharelistKeys[sharelistId];
                    var storedKeyHash = ComputeHash(storedKey);
                    if (sharelist.AuthorKey == storedKeyHash)
                    {
                        hasAccess = true;
                    }
                }

                if (!hasAccess)
                {
                    throw new UnauthorizedAccessException("You don't have permission to delete this sharelist.");
                }

                await _supabase.From<SharelistUpload>()
                    .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sharelistId)
                    .Delete();

                // Remove from local tracking
                _userData.SharelistKeys.Remove(sharelistId);
                // List.Remove and Dictionary.Remove both do nothing for an absent id, so deleting
                // a sharelist never downloaded here does not throw.
                _userData.DownloadedSharelists.Remove(sharelistId);
                _userData.LastViewedVersions.Remove(sharelistId);
                SaveUserData();

                // Trigger delete event
                _sharelistEvents.OnNext(new SharelistRealtimeEvent
                {
                    Type = RealtimeEventType.UserDelete,
                    Sharelist = sharelist,
                    UserId = sharelist.UserId,
                    Message = "Successfully deleted your sharelist",
                    Timestamp = DateTime.UtcNow
                });

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to delete sharelist: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Takes over every anonymous sharelist whose stored local key still matches its AuthorKey.
        /// It sets UserId and IsAuthenticated but keeps AuthorKey and the local key. Returns the
        /// number claimed. Any error stops the loop and is logged; the rows claimed before it are
        /// still counted.
        /// </summary>
        public async Task<int> ClaimAnonymousSharelistsAsync(string userId)
        {
            // Declared outside the try so the catch can still return the count of rows already
            // claimed.
            int claimedCount = 0;
            try
            {
                await EnsureInitializedAsync();
                
                // The loop walks a snapshot of the key pairs rather than the live dictionary.
                var sharelistKeys = _userData.SharelistKeys.ToList();

                foreach (var kvp in sharelistKeys)
                {
                    var sharelistId = kvp.Key;
                    var secretKey = kvp.Value;

                    // Get the sharelist
                    var sharelist = await GetSharelistByIdAsync(sharelistId);
                    if (sharelist == null) continue;

                    // Check if this sharelist is already owned by a user
                    if (sharelist.IsAuthenticated || !string.IsNullOrEmpty(sharelist.UserId))
                        continue;

                    // Verify ownership with the stored key
                    var providedKeyHash = ComputeHash(secretKey);
                    if (sharelist.AuthorKey == providedKeyHash)
                    {
                        // Claim this sharelist for the user
                        sharelist.UserId = userId;
                        sharelist.IsAuthenticated = true;
                        
                        await _supabase.From<SharelistUpload>()
                            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sharelistId)
                            .Update(sharelist);
                        
                        claimedCount++;
                    }
                }

                if (claimedCount > 0)
                {
                    // Trigger event
                    _sharelistEvents.OnNext(new SharelistRealtimeEvent
                    {
                        Type = RealtimeEventType.UserActivity,
                        UserId = userId,
                        Message = $"Successfully claimed {claimedCount} anonymous sharelist(s)",
                        Timestamp = DateTime.UtcNow
                    });
                }

                return claimedCount;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to claim sharelists: {ex.Message}");
                return claimedCount;
            }
        }

        /// <summary>
        /// Collects the current user's sharelists from two sources: rows whose user_id is the
        /// signed-in user, then rows whose ids have local secret keys, skipping ids already
        /// present. A failing source or batch is logged and skipped, so the list may be partial;
        /// only failures outside those steps, such as the start-up timeout, are rethrown. The
        /// result is sorted with the newest ModifiedAt first.
        /// </summary>
        public async Task<List<SharelistUpload>> GetUserSharelistsAsync()
        {
            try
            {
                await EnsureInitializedAsync();

                var results = new List<SharelistUpload>();

                Console.WriteLine($"[GetUserSharelistsAsync] Starting search for user sharelists");
                
                // First try by user ID if authenticated
                bool isAuth = _authService?.IsAuthenticated == true;
                string? currentUserId = isAuth ? _authService!.CurrentUserId : null;
                
                Console.WriteLine($"[GetUserSharelistsAsync] Authentication status: {isAuth}, UserId: {currentUserId ?? "null"}");
                
                if (isAuth && !string.IsNullOrEmpty(currentUserId))
                {
                    try 
                    {
                        Console.WriteLine($"[GetUserSharelistsAsync] Searching for authenticated sharelists with user_id: {currentUserId}");
                        var userResults = await _supabase.From<SharelistUpload>()
                            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, currentUserId)
                            .Get();
                        if (userResults?.Models != null)
                        {
                            results.AddRange(userResults.Models);
                            Console.WriteLine($"[GetUserSharelistsAsync] Found {userResults.Models.Count} sharelists by user_id");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[GetUserSharelistsAsync] Error getting sharelists by user_id: {ex.Message}");
                    }
                }

                // Also get sharelists with local keys (for anonymous users or claimed ones)
                if (_userData?.SharelistKeys != null && _userData.SharelistKeys.Count > 0)
                {
                    Console.WriteLine($"[GetUserSharelistsAsync] Found {_userData.SharelistKeys.Count} local keys");
                    // Ids are fetched ten at a time with an 'in' filter. Example: 23 keys give
                    // batches starting at 0, 10 and 20, holding 10, 10 and 3 ids. Ids whose rows
                    // no longer exist simply return fewer rows.
                    var sharelistIds = _userData.SharelistKeys.Keys.ToList();
                    // Get sharelists in batches to avoid large queries
                    for (int i = 0; i < sharelistIds.Count; i += 10)
                    {
                        var batch = sharelistIds.Skip(i).Take(10).ToArray();
                        try
                        {
                            Console.WriteLine($"[GetUserSharelistsAsync] Fetching batch of {batch.Length} sharelists");
                            var batchResults = await _supabase.From<SharelistUpload>()
                                .Filter("id", Supabase.Postgrest.Constants.Operator.In, batch)
                                .Get();
                            if (batchResults?.Models != null)
                            {
                                foreach (var sharelist in batchResults.Models)
                                {
                                    // Don't add duplicates
                                    if (!results.Any(r => r.Id == sharelist.Id))
                                    {
                                        results.Add(sharelist);
                                        Console.WriteLine($"[GetUserSharelistsAsync] Added sharelist {sharelist.Id} from local keys");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[GetUserSharelistsAsync] Error fetching batch: {ex.Message}");
                        }
                    }
                }
                else
                {
                    Console.WriteLine("[GetUserSharelistsAsync] No local sharelist keys found");
                }

                Console.WriteLine($"[GetUserSharelistsAsync] Total results: {results.Count}");
                return results.OrderByDescending(s => s.ModifiedAt).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetUserSharelistsAsync] Fatal error: {ex.Message}");
                throw new Exception($"Failed to get user sharelists: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Fetches the row and bumps its Downloads by one with a full-row update. It then decodes
        /// the Base64 content and writes it into downloadPath under a name that does not yet exist.
        /// Finally it records the download locally, raises UserDownload and returns the full path
        /// written. The count is raised before the file is written, so a later failure still leaves
        /// the higher count.
        /// </summary>
        public async Task<string> DownloadSharelistAsync(int sharelistId, string downloadPath)
        {
            try
            {
                await EnsureInitializedAsync();

                var response = await _supabase.From<SharelistUpload>()
                    .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sharelistId)
                    .Single();

                // When the fetch yields no row, nothing is counted or written.
                if (response == null)
                {
                    throw new Exception("Sharelist not found");
                }

                // Increment download count
                response.Downloads++;
                await _supabase.From<SharelistUpload>()
                    .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sharelistId)
                    .Update(response);

                // Decode file content
                var fileBytes = Convert.FromBase64String(response.FileContent);
                
                // Save to download path
                var fileName = Path.GetFileName(response.Filename);
                // Path.GetFileName drops any folder part of the stored name; for example,
                // 'sub/../list.txt' becomes 'list.txt'. The file therefore always lands directly
                // in downloadPath. Names that reduce to empty, '.' or '..' are refused.
                if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
                {
                    throw new Exception("Invalid sharelist file name");
                }

                var fullPath = Path.Combine(downloadPath, fileName);
                var counter = 1;
                var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                var extension = Path.GetExtension(fileName);
                
                // Appends _1, _2 and so on before the extension until the name is free. Example:
                // with list.txt and list_1.txt present, the loop tries list_1.txt and then settles
                // on list_2.txt.
                while (File.Exists(fullPath))
                {
                    fullPath = Path.Combine(downloadPath, $"{nameWithoutExt}_{counter}{extension}");
                    counter++;
                }

                await File.WriteAllBytesAsync(fullPath, fileBytes);
                
                // Track the download
                TrackDownload(sharelistId);
                
                // Trigger download event
                _sharelistEvents.OnNext(new SharelistRealtimeEvent
                {
                    Type = RealtimeEventType.UserDownload,
                    Sharelist = response,
                    Message = $"Downloaded {response.Title}",
                    Timestamp = DateTime.UtcNow
                });

                return fullPath;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to download sharelist: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Fetch by id used by most other lookups. Any error, including the start-up timeout, is
        /// rethrown as a plain Exception with the original inside.
        /// </summary>
        public async Task<SharelistUpload?> GetSharelistByIdAsync(int sharelistId)
        {
            try
            {
                await EnsureInitializedAsync();

                var response = await _supabase.From<SharelistUpload>()
                    .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, sharelistId)
                    .Single();

                return response;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get sharelist: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns one page of rows, optionally filtered by a title search and/or an exact author.
        /// sortBy is matched case-insensitively to a column: title and author sort ascending, every
        /// other choice descending. The default 'uploadedAt' lowercases to 'uploadedat', matches no
        /// case and so falls through to uploaded_at, descending. A null sortBy throws and is
        /// rethrown as the wrapped Exception.
        /// </summary>
        public async Task<List<SharelistUpload>> GetSharelistsAsync(int page = 1, int pageSize = 20, string? searchQuery = null, string? author = null, string sortBy = "uploadedAt")
        {
            try
            {
                // Ensure we're fully initialized
                await EnsureInitializedAsync();
                
                Console.WriteLine($"[GetSharelistsAsync] Page: {page}, PageSize: {pageSize}, Search: '{searchQuery}', Author: '{author}', Sort: {sortBy}");
                
                // Map column names correctly
                var orderColumn = sortBy.ToLower() switch
                {
                    "title" => "title",
                    "author" => "author",
                    "downloads" => "downloads",
                    "entrycount" => "entry_count",
                    "modified" => "modified_at",
                    _ => "uploaded_at"
                };
                var ascending = sortBy.ToLower() == "title" || sortBy.ToLower() == "author" ? Supabase.Postgrest.Constants.Ordering.Ascending : Supabase.Postgrest.Constants.Ordering.Descending;

                // Range bounds are inclusive row offsets, and page is expected to start at 1.
                // Example: page 3 with pageSize 20 gives from 40 and Range(40, 59), which is 20
                // rows; page 1 gives 0 to 19.
                var from = (page - 1) * pageSize;

                // ILike with % on both sides matches the query anywhere in the title, ignoring
                // case. A % or _ inside searchQuery also acts as a wildcard.
                if (!string.IsNullOrWhiteSpace(searchQuery) && !string.IsNullOrWhiteSpace(author))
                {
                    // Both search and author filter
                    Console.WriteLine("[GetSharelistsAsync] Searching with query and author filter");
                    var results = await _supabase.From<SharelistUpload>()
                        .Filter("title", Supabase.Postgrest.Constants.Operator.ILike, $"%{searchQuery}%")
                        .Filter("author", Supabase.Postgrest.Constants.Operator.Equals, author)
                        .Order(orderColumn, ascending)
                        .Range(from, from + pageSize - 1)
                        .Get();

                    Console.WriteLine($"[GetSharelistsAsync] Found {results?.Models?.Count ?? 0} results");
                    // A response with no model list becomes an empty list, so callers never
                    // receive null.
                    return results?.Models ?? new List<SharelistUpload>();
                }
                else if (!string.IsNullOrWhiteSpace(searchQuery))
                {
                    // Just search
                    Console.WriteLine("[GetSharelistsAsync] Searching with query only");
                    var results = await _supabase.From<SharelistUpload>()
                        .Filter("title", Supabase.Postgrest.Constants.Operator.ILike, $"%{searchQuery}%")
                        .Order(orderColumn, ascending)
                        .Range(from, from + pageSize - 1)
                        .Get();

                    Console.WriteLine($"[GetSharelistsAsync] Found {results?.Models?.Count ?? 0} results");
                    return results?.Models ?? new List<SharelistUpload>();
                }
                else if (!string.IsNullOrWhiteSpace(author))
                {
                    // Just author filter
                    Console.WriteLine("[GetSharelistsAsync] Filtering by author only");
                    var results = await _supabase.From<SharelistUpload>()
                        .Filter("author", Supabase.Postgrest.Constants.Operator.Equals, author)
                        .Order(orderColumn, ascending)
                        .Range(from, from + pageSize - 1)
                        .Get();

                    Console.WriteLine($"[GetSharelistsAsync] Found {results?.Models?.Count ?? 0} results");
                    return results?.Models ?? new List<SharelistUpload>();
                }
                else
                {
                    // No filters
                    Console.WriteLine("[GetSharelistsAsync] Getting all sharelists");
                    // With no filters, pagination is skipped only for page 1 with pageSize 100 or
                    // more. That case returns every row in one request instead of one page.
                    if (page > 1 || pageSize < 100)
                    {
                        // Use pagination
                        var results = await _supabase.From<SharelistUpload>()
                            .Order(orderColumn, ascending)
                            .Range(from, from + pageSize - 1)
                            .Get();
                        Console.WriteLine($"[GetSharelistsAsync] Found {results?.Models?.Count ?? 0} results with pagination");
                        return results?.Models ?? new List<SharelistUpload>();
                    }
                    else
                    {
                        // Query without pagination
                        var results = await _supabase.From<SharelistUpload>()
                            .Order(orderColumn, ascending)
                            .Get();
                        Console.WriteLine($"[GetSharelistsAsync] Found {results?.Models?.Count ?? 0} results without pagination");
                        return results?.Models ?? new List<SharelistUpload>();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetSharelistsAsync] Error: {ex.Message}");
                Console.WriteLine($"[GetSharelistsAsync] Stack trace: {ex.StackTrace}");
                throw new Exception($"Failed to get sharelists: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Selects only the author column, then removes duplicates and sorts in memory with the
        /// default string comparer. Names that differ only in case count as distinct.
        /// </summary>
        public async Task<List<string>> GetAuthorsAsync()
        {
            try
            {
                await EnsureInitializedAsync();

                var response = await _supabase.From<SharelistUpload>()
                    .Select("author")
                    .Get();

                return response?.Models?.Select(s => s.Author)
                    .Distinct()
                    .OrderBy(a => a)
                    .ToList() ?? new List<string>();
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get authors: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Fetches every row with all columns, file content included, and computes the figures in
        /// memory. With no rows it returns a default SharelistStatistics. For MostDownloaded,
        /// Largest and Newest, OrderByDescending keeps the returned order among ties, so the first
        /// tied row in the result wins.
        /// </summary>
        public async Task<SharelistStatistics> GetStatisticsAsync()
        {
            try
            {
                await EnsureInitializedAsync();

                var all = await _supabase.From<SharelistUpload>()
                    .Get();

                var models = all?.Models;

                if (models == null || models.Count == 0)
                {
                    return new SharelistStatistics();
                }

                return new SharelistStatistics
                {
                    TotalSharelists = models.Count,
                    TotalDownloads = models.Sum(s => s.Downloads),
                    TotalEntries = models.Sum(s => s.EntryCount),
                    UniqueAuthors = models.Select(s => s.Author).Distinct().Count(),
                    MostDownloaded = models.OrderByDescending(s => s.Downloads).FirstOrDefault(),
                    Largest = models.OrderByDescending(s => s.EntryCount).FirstOrDefault(),
                    Newest = models.OrderByDescending(s => s.UploadedAt).FirstOrDefault()
                };
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get statistics: {ex.Message}", ex);
            }
        }

        // Test method to determine database connection status
        public async Task<(bool success, string message, int totalItems)> TestDatabaseConnectionAsync()
        {
            // Runs three reads in turn (plain, ordered, and ordered with limit 5), logging their
            // sizes and the first five rows. Success only requires a non-null model list, so an
            // empty table still reports success with 0 items. Any exception is returned rather
            // than thrown, with a label chosen by searching its message: 'column' first, then
            // 'permission' or 'denied'.
            try
            {
                Console.WriteLine("[TestDatabaseConnectionAsync] Starting test...");
                await EnsureInitializedAsync();
                
                // Try the simplest possible query
                Console.WriteLine("[TestDatabaseConnectionAsync] Executing simple query...");
                var response = await _supabase.From<SharelistUpload>().Get();
                
                Console.WriteLine($"[TestDatabaseConnectionAsync] Response received: {response != null}");
                Console.WriteLine($"[TestDatabaseConnectionAsync] Models: {response?.Models != null}");
                Console.WriteLine($"[TestDatabaseConnectionAsync] Count: {response?.Models?.Count ?? 0}");
                
                if (response?.Models != null)
                {
                    foreach (var item in response.Models.Take(5))
                    {
                        Console.WriteLine($"[TestDatabaseConnectionAsync] Item: ID={item.Id}, Title={item.Title}, Author={item.Author}");
                    }
                    
                    // Test ordering
                    Console.WriteLine("[TestDatabaseConnectionAsync] Testing with order...");
                    var orderedResponse = await _supabase.From<SharelistUpload>()
                        .Order("uploaded_at", Supabase.Postgrest.Constants.Ordering.Descending)
                        .Get();
                        
                    Console.WriteLine($"[TestDatabaseConnectionAsync] Ordered query returned: {orderedResponse?.Models?.Count ?? 0} items");
                    
                    // Test limit
                    Console.WriteLine("[TestDatabaseConnectionAsync] Testing with limit...");
                    var limitedResponse = await _supabase.From<SharelistUpload>()
                        .Order("uploaded_at", Supabase.Postgrest.Constants.Ordering.Descending)
                        .Limit(5)
                        .Get();
                        
                    Console.WriteLine($"[TestDatabaseConnectionAsync] Limited query returned: {limitedResponse?.Models?.Count ?? 0} items");
                    
                    // The reported count comes from the first plain query. The ordered and limited
                    // queries only matter by throwing into the catch when they fail.
                    return (true, $"Connection successful. Total items: {response.Models.Count}", response.Models.Count);
                }
                
                return (false, "No data returned", 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TestDatabaseConnectionAsync] Error: {ex.Message}");
                Console.WriteLine($"[TestDatabaseConnectionAsync] Stack trace: {ex.StackTrace}");
                
                if (ex.Message.Contains("column"))
                {
                    return (false, $"Database column mismatch: {ex.Message}", 0);
                }
                else if (ex.Message.Contains("permission") || ex.Message.Contains("denied"))
                {
                    return (false, $"Permission error: {ex.Message}", 0);
                }
                else
                {
                    return (false, $"Error: {ex.Message}", 0);
                }
            }
        }

        /// <summary>
        /// Writes the secret keys in plain text, together with the default author, downloaded ids,
        /// last-viewed times and a local-time ExportDate, as indented JSON. Dictionary keys become
        /// JSON property names, which is why ImportSecretKeys parses each name back to an int.
        /// </summary>
        public void ExportSecretKeys(string filePath)
        {
            try
            {
                var exportData = new
                {
                    ExportDate = DateTime.Now,
                    SharelistKeys = _userData.SharelistKeys,
                    DefaultAuthor = _userData.DefaultAuthorName,
                    DownloadedSharelists = _userData.DownloadedSharelists,
                    LastViewedVersions = _userData.LastViewedVersions
                };

                var json = JsonConvert.SerializeObject(exportData, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to export secret keys: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Merges an exported file into the local record. Keys and last-viewed times overwrite
        /// entries with the same id, downloaded ids are added once each, a non-null DefaultAuthor
        /// replaces the current one, and ExportDate is ignored. The merged record is then saved and
        /// UserActivity is raised; any error is rethrown as a plain Exception.
        /// </summary>
        public void ImportSecretKeys(string filePath)
        {
            try
            {
                var json = File.ReadAllText(filePath);
                dynamic importData = JsonConvert.DeserializeObject(json)!;

                // Merge imported keys with existing ones
                foreach (var key in importData.SharelistKeys)
                {
                    // Each key is a JSON property whose Name is the id text; for example, "42"
                    // becomes 42. A non-numeric name throws and fails the import.
                    _userData.SharelistKeys[int.Parse((string)key.Name)] = (string)key.Value;
                }

                // Optionally import default author
                if (importData.DefaultAuthor != null)
                {
                    _userData.DefaultAuthorName = importData.DefaultAuthor;
                }

                // Import downloaded list
                if (importData.DownloadedSharelists != null)
                {
                    foreach (var id in importData.DownloadedSharelists)
                    {
                        // Each JSON value is cast to int so that Contains compares ids, not JSON
                        // tokens.
                        var sharelistId = (int)id;
                        if (!_userData.DownloadedSharelists.Contains(sharelistId))
                        {
                            _userData.DownloadedSharelists.Add(sharelistId);
                        }
                    }
                }
                
                // Import last viewed versions
                if (importData.LastViewedVersions != null)
                {
                    foreach (var version in importData.LastViewedVersions)
                    {
                        // The cast to DateTime converts each exported time. The imported value
                        // simply overwrites the local one, whether it is older or newer.
                        _userData.LastViewedVersions[int.Parse((string)version.Name)] = (DateTime)version.Value;
                    }
                }

                SaveUserData();
                
                // Trigger import event
                _sharelistEvents.OnNext(new SharelistRealtimeEvent
                {
                    Type = RealtimeEventType.UserActivity,
                    Message = "Successfully imported secret keys",
                    Timestamp = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to import secret keys: {ex.Message}", ex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleanup runs once, and only when called from Dispose: realtime channels are closed, the
        /// event subject is disposed and the user data is saved. Save errors are ignored and other
        /// errors are logged. When called from the finalizer, it only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Cleanup real-time subscriptions
                    try
                    {
                        // Wait returns at once because CleanupRealtimeAsync completes
                        // synchronously.
                        CleanupRealtimeAsync().Wait();
                        // The service must not be used after this point: a disposed Rx Subject
                        // throws ObjectDisposedException on OnNext, which every action that raises
                        // an event calls.
                        _sharelistEvents?.Dispose();
                        
                        // Save any pending data
                        try
                        {
                            SaveUserData();
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error during disposal: {ex.Message}");
                    }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called. It does no cleanup, since the managed objects it
        /// would touch may already have been finalized.
        /// </summary>
        ~SharelistDatabaseService()
        {
            Dispose(false);
        }
    }
}
