/*
 * Keeps named configuration sections from a JSON file in the current directory in an in-memory
 * dictionary and keeps that dictionary and the file in step. The constructor writes a default file
 * if none exists, loads it, and then watches it so that outside edits are reloaded. Reads turn a
 * stored section into the requested type by a JSON round trip, and saves rewrite the whole file.
 * One lock guards the dictionary and the recorded write time. The watcher uses that time to skip
 * the change events caused by the service's own saves.
 */
using System.Text.Json;
using SubdomainPlatform.Models.Admin;

namespace SubdomainPlatform.Services.Admin
{
    public class DynamicConfigurationService : IDynamicConfigurationService
    {
        private readonly string _configFilePath;
        private readonly FileSystemWatcher _fileWatcher;
        /// <summary>
        /// After a load, each value is the JsonElement the deserializer makes for an object entry.
        /// After a save, the saved section holds the caller's own object until the next reload.
        /// </summary>
        private Dictionary<string, object> _cachedConfig;
        private readonly object _lockObject = new object();
        /// <summary>
        /// This is the file's last write time as seen by the most recent load or save. The change
        /// handler compares against it to tell its own writes from outside edits.
        /// </summary>
        private DateTime _lastFileChange = DateTime.MinValue;
        private readonly ILogger<DynamicConfigurationService> _logger;

        public DynamicConfigurationService(ILogger<DynamicConfigurationService> logger)
        {
            _logger = logger;
            _configFilePath = Path.Combine(Directory.GetCurrentDirectory(), "dynamic-config.json");
            _cachedConfig = new Dictionary<string, object>();

            // Ensure config file exists
            EnsureConfigFileExists();

            // Load initial configuration
            LoadConfiguration();

            // Setup file watcher
            _fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(_configFilePath)!, Path.GetFileName(_configFilePath))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                EnableRaisingEvents = true
            };
            // Created is handled as well as Changed, so a file that is deleted and written again
            // is still picked up.
            _fileWatcher.Changed += OnConfigFileChanged;
            _fileWatcher.Created += OnConfigFileChanged;
        }

        private void EnsureConfigFileExists()
        {
            if (!File.Exists(_configFilePath))
            {
                var defaultConfig = new Dictionary<string, object>
                {
                    ["GoogleSheets"] = new
                    {
                        ServiceAccountEmail = "",
                        PrivateKey = "",
                        SpreadsheetId = "",
                        SheetName = "DomainStepDetails"
                    },
                    ["BackgroundService"] = new
                    {
                        IsEnabled = true,
                        CronExpression = "0 2 * * *",
                        MaxRetryAttempts = 3,
                        RetryDelayMinutes = 5,
                        TimeZone = "UTC"
                    }
                };

                // Both default sections are written here, and the JSON is indented so the file
                // stays easy to edit by hand.
                var json = JsonSerializer.Serialize(defaultConfig, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_configFilePath, json);
                _logger.LogInformation("Created default dynamic configuration file: {ConfigPath}", _configFilePath);
            }
        }

        private void LoadConfiguration()
        {
            try
            {
                lock (_lockObject)
                {
                    if (File.Exists(_configFilePath))
                    {
                        var json = File.ReadAllText(_configFilePath);
                        // A file holding the JSON literal null yields an empty dictionary. If the
                        // read or parse throws, the catch below logs it and the previous cache
                        // stays in place.
                        _cachedConfig = JsonSerializer.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
                        _lastFileChange = File.GetLastWriteTime(_configFilePath);
                        _logger.LogInformation("Configuration loaded from {ConfigPath}", _configFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading configuration from {ConfigPath}", _configFilePath);
            }
        }

        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                var currentFileTime = File.GetLastWriteTime(_configFilePath);
                
                // Debounce file change events (avoid multiple rapid changes); the time a save or load
                // records is read under the same lock that writes it
                lock (_lockObject)
                {
                    // A change counts only if it is more than one second newer than the recorded
                    // time. Example: a save records 10:00:00, and the watcher events for that same
                    // write carry 10:00:00, so they are skipped. An outside edit at 10:00:05
                    // passes the check. LoadConfiguration takes the same lock again, which is
                    // allowed because a C# lock can be re-entered by the thread that holds it.
                    if (currentFileTime > _lastFileChange.AddSeconds(1))
                    {
                        LoadConfiguration();
                        _logger.LogInformation("Configuration reloaded due to file change: {ConfigPath}", _configFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling configuration file change: {ConfigPath}", _configFilePath);
            }
        }

        public T GetConfiguration<T>(string sectionName) where T : class, new()
        {
            try
            {
                lock (_lockObject)
                {
                    if (_cachedConfig.TryGetValue(sectionName, out var value))
                    {
                        // Serializing the stored value and deserializing it as T works whether the
                        // value is a JsonElement or an object saved directly. A missing section, a
                        // null result or an exception each give a fresh new T().
                        var json = JsonSerializer.Serialize(value);
                        var result = JsonSerializer.Deserialize<T>(json);
                        return result ?? new T();
                    }
                    return new T();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting configuration for section: {SectionName}", sectionName);
                return new T();
            }
        }

        public async Task<T> GetConfigurationAsync<T>(string sectionName) where T : class, new()
        {
            // The synchronous read runs on a thread-pool thread. It takes the same lock as every
            // other access.
            return await Task.Run(() => GetConfiguration<T>(sectionName));
        }

        public async Task<bool> SaveConfigurationAsync<T>(string sectionName, T configuration) where T : class
        {
            try
            {
                lock (_lockObject)
                {
                    // The whole dictionary is written back, so other sections are kept as they
                    // were cached.
                    _cachedConfig[sectionName] = configuration;
                    
                    var json = JsonSerializer.Serialize(_cachedConfig, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(_configFilePath, json);
                    
                    // Recording the new write time under the lock makes the watcher events from
                    // this write fail the one-second check.
                    _lastFileChange = File.GetLastWriteTime(_configFilePath);
                }
                _logger.LogInformation("Configuration saved for section: {SectionName}", sectionName);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving configuration for section: {SectionName}", sectionName);
                return false;
            }
        }

        public void ReloadConfiguration()
        {
            // This reloads without the one-second check and replaces the cache with the file's
            // current content.
            LoadConfiguration();
            _logger.LogInformation("Configuration manually reloaded");
        }

        public async Task<GoogleSheetsConfig> GetGoogleSheetsConfigurationAsync()
        {
            return await GetConfigurationAsync<GoogleSheetsConfig>("GoogleSheets");
        }

        public async Task<bool> SaveGoogleSheetsConfigurationAsync(GoogleSheetsConfig config)
        {
            return await SaveConfigurationAsync("GoogleSheets", config);
        }

        public async Task<Dictionary<string, object>> GetBackgroundServiceConfigurationAsync()
        {
            // The section comes back as a dictionary whose values are JsonElement instances, not
            // typed fields.
            return await GetConfigurationAsync<Dictionary<string, object>>("BackgroundService");
        }

        public async Task<bool> SaveBackgroundServiceConfigurationAsync(Dictionary<string, object> config)
        {
            return await SaveConfigurationAsync("BackgroundService", config);
        }

        public void Dispose()
        {
            // Disposing the watcher stops reload events. The cached configuration stays readable.
            _fileWatcher?.Dispose();
        }
    }
}
