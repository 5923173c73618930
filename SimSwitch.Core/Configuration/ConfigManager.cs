using System.Text.Json;
using Serilog;
using SimSwitch.Core.Helpers;

namespace SimSwitch.Core.Configuration;

/// <summary>
/// Holds the settings, loaded from <see cref="AppPaths.SettingsFileName"/> in the data directory
/// when created; <see cref="Save"/> writes them back.
/// </summary>
public class ConfigManager
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly ILogger _logger = Log.ForContext<ConfigManager>();
    private readonly string _settingsPath;
    private readonly object _saveLock = new();

    public AppSettings Settings { get; }

    public ConfigManager() : this(PrepareDataDirectory())
    {
    }

    /// <summary>Migrates old data into the data directory first, so the migrated settings are the ones loaded.</summary>
    private static string PrepareDataDirectory()
    {
        AppPaths.EnsureDataDirectory();
        return AppPaths.DataDirectory;
    }

    internal ConfigManager(string dataDirectory)
    {
        _settingsPath = Path.Combine(dataDirectory, AppPaths.SettingsFileName);
        Settings = Load();
    }

    /// <summary>A missing or unreadable file gives the default settings.</summary>
    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_settingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.Warning(ex, "Could not read settings from {Path}; using defaults", _settingsPath);
        }
        return new AppSettings();
    }

    /// <summary>Writes the settings through a temporary file, so a failed write keeps the old file.</summary>
    public void Save()
    {
        lock (_saveLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            AtomicFile.WriteAllText(_settingsPath, JsonSerializer.Serialize(Settings, JsonOptions));
        }
    }
}
