/*
 * Keeps backup copies of configuration file text as JSON files in a versions folder under wwwroot,
 * writing each save as {base}_v{n}_{timestamp}.json plus a {base}_v{n}_{timestamp}.meta.json
 * sibling recording author, UTC date, description and number. The folder is the only state:
 * numbering, history, content lookup, restore and cleanup each rebuild their view by listing it
 * and parsing names split on underscores. A new number is one above the highest found on disk,
 * history reads metadata where present, and restore copies a chosen version's text over a target
 * path.
 */
using System.Text.Json;
using SubdomainPlatform.Models.Admin;
using SubdomainPlatform.Data;

namespace SubdomainPlatform.Services.Admin;

/// <summary>
/// Version control service for configuration files
/// </summary>
public class VersionControlService
{
    private readonly ILogger<VersionControlService> _logger;
    /// <summary>
    /// Root folder for all version files; every name in it is parsed by splitting on underscores,
    /// so the last two segments must stay v{n} and the timestamp.
    /// </summary>
    private readonly string _versionsDirectory;
    private readonly AppDbContext _context;

    public VersionControlService(ILogger<VersionControlService> logger, AppDbContext context)
    {
        _logger = logger;
        _context = context;
        // Resolved from the process working directory and created at construction, so later reads
        // and writes need not check for it.
        _versionsDirectory = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "versions");
        EnsureVersionsDirectoryExists();
    }

    private void EnsureVersionsDirectoryExists()
    {
        if (!Directory.Exists(_versionsDirectory))
        {
            Directory.CreateDirectory(_versionsDirectory);
        }
    }

    /// <summary>
    /// Create a new version backup
    /// </summary>
    public async Task<ConfigurationVersion> CreateVersionAsync(string fileName, string content, string modifiedBy, string changeDescription)
    {
        try
        {
            // Scans existing files, so numbers continue after the highest on disk; e.g. with v1
            // and v4 present the next is 5, and gaps left by deletion are not refilled.
            var versionNumber = GetNextVersionNumber(fileName);
            // UTC to the second; it only makes names distinct and plays no part in ordering, which
            // uses the version number.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            
            // Create version file
            var versionFileName = $"{Path.GetFileNameWithoutExtension(fileName)}_v{versionNumber}_{timestamp}.json";
            var versionPath = Path.Combine(_versionsDirectory, versionFileName);
            // Content is written before metadata, so if the metadata write fails the content file
            // stays and history shows default values for it.
            await File.WriteAllTextAsync(versionPath, content);

            // Create metadata file
            var metadataFileName = $"{Path.GetFileNameWithoutExtension(fileName)}_v{versionNumber}_{timestamp}.meta.json";
            var metadataPath = Path.Combine(_versionsDirectory, metadataFileName);
            var metadata = new
            {
                ModifiedBy = modifiedBy,
                ModifiedDate = DateTime.UtcNow,
                ChangeDescription = changeDescription,
                VersionNumber = versionNumber,
                FileName = fileName
            };
            await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }));

            var version = new ConfigurationVersion
            {
                FileName = fileName,
                Content = content,
                ModifiedBy = modifiedBy,
                ModifiedDate = DateTime.UtcNow,
                ChangeDescription = changeDescription,
                VersionNumber = versionNumber
            };

            _logger.LogInformation($"Created version {versionNumber} for {fileName} by {modifiedBy}");
            return version;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating version for " + fileName);
            // Unlike the other public methods, failures here are rethrown after logging instead of
            // becoming a default result.
            throw;
        }
    }

    /// <summary>
    /// Get version history for a file
    /// </summary>
    public async Task<List<VersionHistoryResponse>> GetVersionHistoryAsync(string fileName)
    {
        try
        {
            // History is newest first by parsed version number; a file whose version segment does
            // not parse sorts as 0 and is then skipped below.
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            // The pattern also matches .meta.json files, hence the filter.
            var versionFiles = Directory.GetFiles(_versionsDirectory, $"{fileNameWithoutExt}_v*.json")
                .Where(f => !f.EndsWith(".meta.json") && BaseNameOf(f) == fileNameWithoutExt)
                .OrderByDescending(VersionOf)
                .ToList();

            var versions = new List<VersionHistoryResponse>();

            foreach (var versionFile in versionFiles)
            {
                var fileInfo = new FileInfo(versionFile);
                var parts = Path.GetFileNameWithoutExtension(versionFile).Split('_');
                if (parts.Length < 3)
                    continue;

                // The second-to-last underscore segment holds v{n}; e.g.
                // site_config_v3_{timestamp} gives 3 even though the base name has its own
                // underscore.
                if (!int.TryParse(parts[parts.Length - 2].Replace("v", ""), out var versionNumber))
                    continue;

                // Try to read metadata
                var metadataFile = Path.GetFileNameWithoutExtension(versionFile) + ".meta.json";
                var metadataPath = Path.Combine(_versionsDirectory, metadataFile);
                
                string modifiedBy = "Unknown";
                string changeDescription = $"Version {versionNumber}";
                // Defaults used when metadata is missing or unreadable; the file's creation time
                // fills in for the modification date.
                DateTime modifiedDate = fileInfo.CreationTimeUtc;

                if (File.Exists(metadataPath))
                {
                    try
                    {
                        var metadataJson = await File.ReadAllTextAsync(metadataPath);
                        using var doc = JsonDocument.Parse(metadataJson);
                        var root = doc.RootElement;

                        if (root.TryGetProperty("ModifiedBy", out var modifiedByProp))
                            modifiedBy = modifiedByProp.GetString() ?? "Unknown";
                        
                        if (root.TryGetProperty("ChangeDescription", out var changeDescProp))
                            changeDescription = changeDescProp.GetString() ?? changeDescription;
                        
                        if (root.TryGetProperty("ModifiedDate", out var dateProp))
                            modifiedDate = dateProp.GetDateTime();
                    }
                    catch (Exception ex)
                    {
                        // A broken metadata file only loses the fields not yet read; values read
                        // before the error are kept and the version is still listed.
                        _logger.LogWarning(ex, $"Error reading metadata for version {versionNumber}");
                    }
                }

                // Id is the version number, so it is unique only within one file's history.
                versions.Add(new VersionHistoryResponse
                {
                    Id = versionNumber,
                    FileName = fileName,
                    ModifiedBy = modifiedBy,
                    ModifiedDate = modifiedDate,
                    ChangeDescription = changeDescription,
                    VersionNumber = versionNumber
                });
            }

            return versions;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting version history for " + fileName);
            // Any listing failure, such as an unreadable directory, yields an empty history
            // instead of an exception.
            return new List<VersionHistoryResponse>();
        }
    }

    /// <summary>
    /// Get content of a specific version
    /// </summary>
    public async Task<string?> GetVersionContentAsync(string fileName, int versionNumber)
    {
        try
        {
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            // The literal "_" after the number keeps v1 from matching v12; if several files share
            // the number, whichever the listing returns first is read.
            var versionFiles = Directory.GetFiles(_versionsDirectory, $"{fileNameWithoutExt}_v{versionNumber}_*.json")
                .Where(f => !f.EndsWith(".meta.json") && BaseNameOf(f) == fileNameWithoutExt)
                .ToArray();

            if (versionFiles.Length > 0)
            {
                return await File.ReadAllTextAsync(versionFiles[0]);
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error getting version {versionNumber} for {fileName}");
            return null;
        }
    }

    /// <summary>
    /// Restore a previous version
    /// </summary>
    public async Task<bool> RestoreVersionAsync(string fileName, int versionNumber, string targetFilePath)
    {
        try
        {
            // Overwrites the target with the stored text as it is; the target's current content is
            // not versioned first, and a missing version leaves the target untouched and returns
            // false.
            var versionContent = await GetVersionContentAsync(fileName, versionNumber);
            if (versionContent != null)
            {
                await File.WriteAllTextAsync(targetFilePath, versionContent);
                _logger.LogInformation($"Restored version {versionNumber} for {fileName}");
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error restoring version {versionNumber} for {fileName}");
            return false;
        }
    }

    /// <summary>
    /// Get next version number for a file
    /// </summary>
    private int GetNextVersionNumber(string fileName)
    {
        try
        {
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            // Metadata files are not filtered here; they carry the same v{n} segment as their
            // content file, so the maximum is unchanged.
            var versionFiles = Directory.GetFiles(_versionsDirectory, $"{fileNameWithoutExt}_v*.json")
                .Where(f => BaseNameOf(f) == fileNameWithoutExt).ToArray();

            if (versionFiles.Length == 0)
                return 1;

            var maxVersion = versionFiles
                .Select(f =>
                {
                    var parts = Path.GetFileNameWithoutExtension(f).Split('_');
                    if (parts.Length >= 2)
                    {
                        var versionPart = parts[parts.Length - 2].Replace("v", "");
                        if (int.TryParse(versionPart, out int version))
                            return version;
                    }
                    // Unparsable names count as 0, so they never raise the next number.
                    return 0;
                })
                .Max();

            return maxVersion + 1;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting next version number");
            return 1;
        }
    }

    /// <summary>
    /// Same second-to-last-segment rule as the parsing in GetVersionHistoryAsync, giving 0 when
    /// that segment is absent or not a number.
    /// </summary>
    private static int VersionOf(string path) =>
        int.TryParse(Path.GetFileNameWithoutExtension(path).Split('_').SkipLast(1).LastOrDefault()?.Replace("v", ""), out var n) ? n : 0;

    // The name before "_v{n}_{timestamp}", so another file whose name starts with this one's plus "_v" is not taken for it.
    private static string BaseNameOf(string path) => string.Join('_', Path.GetFileName(path).Split('_').SkipLast(2));

    /// <summary>
    /// Clean old versions (keep last N versions)
    /// </summary>
    public async Task CleanOldVersionsAsync(string fileName, int keepVersionCount = 10)
    {
        try
        {
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            var versionFiles = Directory.GetFiles(_versionsDirectory, $"{fileNameWithoutExt}_v*.json")
                .Where(f => !f.EndsWith(".meta.json") && BaseNameOf(f) == fileNameWithoutExt)
                .OrderByDescending(VersionOf)
                .ToList();

            // Keeps the keepVersionCount highest versions; e.g. with v1 to v12 and the default 10,
            // v1 and v2 are deleted. A count of zero or less deletes every version.
            var filesToDelete = versionFiles.Skip(keepVersionCount).ToList();
            foreach (var file in filesToDelete)
            {
                File.Delete(file);
                // Maps name_vN_ts.json to its name_vN_ts.meta.json sibling; File.Delete does
                // nothing when that file is absent.
                File.Delete(Path.ChangeExtension(file, ".meta.json"));
            }

            _logger.LogInformation($"Cleaned {filesToDelete.Count} old versions for {fileName}");
        }
        catch (Exception ex)
        {
            // A failure partway through the loop stops the cleanup and leaves the remaining old
            // versions in place.
            _logger.LogError(ex, "Error cleaning old versions for " + fileName);
        }
    }
}
