using System;
using System.Configuration;
using System.Threading.Tasks;
using SDBEditor.Services;

namespace SDBEditor.Handlers
{
    /// <summary>
    /// Manages database service instances with proper lifecycle handling
    /// </summary>
    public class DatabaseServiceManager
    {
        /// <summary>
        /// Process-wide singleton, created lazily with a double-checked lock so only one instance
        /// is ever built.
        /// </summary>
        private static DatabaseServiceManager? _instance;
        private static readonly object _lock = new object();
        
        private SharelistDatabaseService? _dbService;
        private bool _isInitialized = false;
        private bool _isInitializing = false;
        private Exception? _initializationError = null;
        
        public static DatabaseServiceManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DatabaseServiceManager();
                        }
                    }
                }
                return _instance!;
            }
        }
        
        private DatabaseServiceManager()
        {

        }
        
        /// <summary>
        /// Gets whether the database service is initialized
        /// </summary>
        public bool IsInitialized => _isInitialized;
        
        /// <summary>
        /// Gets whether initialization is in progress
        /// </summary>
        public bool IsInitializing => _isInitializing;
        
        /// <summary>
        /// Gets whether there was an error during initialization
        /// </summary>
        public bool HasError => _initializationError != null;
        
        /// <summary>
        /// Gets the initialization error if any
        /// </summary>
        public Exception? InitializationError => _initializationError;
        
        /// <summary>
        /// Creates a new database service instance
        /// </summary>
        /// <returns>New database service instance</returns>
        public SharelistDatabaseService CreateNewServiceInstance()
        {
            // Requires a successful InitializeAsync. Each call returns a new service that the
            // manager does not track, so Reset never disposes it.
            if (!_isInitialized)
                throw new InvalidOperationException("Database manager not initialized. Call InitializeAsync first.");
            
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["DefaultConnection"]?.ConnectionString;
            return new SharelistDatabaseService(connectionString, null);
        }

        /// <summary>
        /// Gets the shared database service instance (for backward compatibility)
        /// </summary>
        public SharelistDatabaseService SharedDatabaseService
        {
            get
            {
                if (!_isInitialized)
                    throw new InvalidOperationException("Database service not initialized. Call InitializeAsync first.");
                return _dbService!;
            }
        }
        
        /// <summary>
        /// Initializes the database service asynchronously
        /// </summary>
        /// <returns>True if initialization successful, false otherwise</returns>
        public async Task<bool> InitializeAsync()
        {
            if (_isInitialized)
                return true;
                
            // Later callers poll every 100 ms until the running initialization ends, then report
            // its outcome instead of starting another.
            if (_isInitializing)
            {
                // Wait for initialization to complete
                while (_isInitializing)
                {
                    await Task.Delay(100);
                }
                return _isInitialized;
            }
            
            _isInitializing = true;
            // Clears any earlier failure so a retry starts fresh.
            _initializationError = null;
            
            try
            {
                var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["DefaultConnection"]?.ConnectionString;
                if (string.IsNullOrEmpty(connectionString))
                {
                    throw new InvalidOperationException("Database connection string not found in configuration.");
                }
                
                // Initialize database service on background thread
                await Task.Run(() =>
                {
                    // _dbService is assigned before the probe. If the probe fails it is disposed
                    // but stays set, and SharedDatabaseService refuses it while _isInitialized is
                    // false.
                    _dbService = new SharelistDatabaseService(connectionString, null);
                    
                    // Test database connection
                    try
                    {
                        // Minimal probe query. Its result is discarded; only whether it throws
                        // matters.
                        _ = _dbService.GetSharelistsAsync(1, 1, null, null, "uploadedAt").Result;
                    }
                    catch (Exception dbEx)
                    {
                        _dbService.Dispose();
                        throw new Exception("Failed to connect to database", dbEx);
                    }
                });
                
                // Marked initialized only after the probe has succeeded.
                _isInitialized = true;
                OnInitialized?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are stored and reported through the event. The method returns false
                // rather than throwing.
                _initializationError = ex;
                _isInitialized = false;
                OnInitializationFailed?.Invoke(this, ex);
                return false;
            }
            finally
            {
                // Cleared on both success and failure, which releases any callers waiting in the
                // polling loop.
                _isInitializing = false;
            }
        }
        
        /// <summary>
        /// Checks if database is available and can be used
        /// </summary>
        /// <returns>True if database is available, false otherwise</returns>
        public bool IsDatabaseAvailable()
        {
            return _isInitialized && !HasError;
        }
        
        /// <summary>
        /// Resets the database service (for testing or recovery)
        /// </summary>
        public void Reset()
        {
            // After Reset, the next InitializeAsync performs a full initialization again.
            _isInitialized = false;
            _isInitializing = false;
            _initializationError = null;
            _dbService?.Dispose();
            _dbService = null;
        }
        
        #region Events
        
        /// <summary>
        /// Event raised when database service is successfully initialized
        /// </summary>
        public event EventHandler? OnInitialized;
        
        /// <summary>
        /// Event raised when database service initialization fails
        /// </summary>
        public event EventHandler<Exception>? OnInitializationFailed;
        
        #endregion
    }
}
