using System.Text.Json;
using Serilog;
using SimSwitch.Core.Helpers;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;

namespace SimSwitch.Core.Services;

/// <summary>
/// Keeps each profile as <c>{Id}.json</c> in the Profiles folder of the data directory, and the
/// active profile's id in <see cref="AppPaths.ActiveProfileFileName"/>. Every call takes one lock,
/// because the game-detection loop and the switch thread call it at the same time.
/// </summary>
public class ProfileService : IProfileService
{
    /// <summary>
    /// Property names match without case on read, so a hand-edited file with different casing still
    /// loads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly ILogger _logger = Log.ForContext<ProfileService>();
    private readonly object _lock = new();
    private readonly string _profilesDirectory;
    private readonly string _activeProfilePath;

    public ProfileService() : this(AppPaths.DataDirectory)
    {
    }

    /// <summary>
    /// Both paths are fixed here from the given root, which lets a different data directory be
    /// used.
    /// </summary>
    internal ProfileService(string dataDirectory)
    {
        _profilesDirectory = Path.Combine(dataDirectory, AppPaths.ProfilesFolderName);
        _activeProfilePath = Path.Combine(dataDirectory, AppPaths.ActiveProfileFileName);
    }

    /// <summary>Stored shape of the active-profile file.</summary>
    private sealed class ActiveProfileRecord
    {
        public Guid ProfileId { get; set; }
    }

    /// <summary>All readable profiles, by name. A file that is not a valid profile is skipped and logged.</summary>
    public List<Profile> GetAllProfiles()
    {
        lock (_lock)
        {
            // Reading never creates the folder. A missing folder simply gives an empty list.
            if (!Directory.Exists(_profilesDirectory))
                return new List<Profile>();

            var profiles = new List<Profile>();
            // A file's name is not compared with the Id inside it.
            foreach (var file in Directory.EnumerateFiles(_profilesDirectory, "*.json"))
            {
                var profile = ReadProfile(file);
                if (profile != null)
                    profiles.Add(profile);
            }
            return profiles.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public Profile? GetProfile(Guid id)
    {
        lock (_lock)
        {
            var path = ProfilePath(id);
            // A missing file gives null without a log entry. An unreadable file is logged by
            // ReadProfile.
            return File.Exists(path) ? ReadProfile(path) : null;
        }
    }

    public Profile? GetActiveProfile()
    {
        lock (_lock)
        {
            if (!File.Exists(_activeProfilePath))
                return null;
            try
            {
                var record = JsonSerializer.Deserialize<ActiveProfileRecord>(File.ReadAllText(_activeProfilePath), JsonOptions);
                // GetProfile takes _lock again on the same thread, which a C# lock allows. A
                // record that names a deleted profile gives null.
                return record == null ? null : GetProfile(record.ProfileId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                _logger.Warning(ex, "Could not read the active profile from {Path}", _activeProfilePath);
                return null;
            }
        }
    }

    /// <summary>Writes the profile's file; throws IOException or UnauthorizedAccessException when it cannot.</summary>
    public void SaveProfile(Profile profile)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_profilesDirectory);
            AtomicFile.WriteAllText(ProfilePath(profile.Id), JsonSerializer.Serialize(profile, JsonOptions));
            _logger.Debug("Saved profile {Name} ({Id})", profile.Name, profile.Id);
        }
    }

    public void DeleteProfile(Guid id)
    {
        lock (_lock)
        {
            // File.Delete does not throw for a missing file, so an unknown id only writes the log
            // line.
            File.Delete(ProfilePath(id));
            _logger.Information("Deleted profile {Id}", id);
        }
    }

    public void SetActiveProfile(Guid id)
    {
        lock (_lock)
        {
            // The path was built from a directory, so its parent is never null.
            Directory.CreateDirectory(Path.GetDirectoryName(_activeProfilePath)!);
            // The id is not checked against the stored profiles. An unknown id makes a later
            // GetActiveProfile return null.
            AtomicFile.WriteAllText(_activeProfilePath, JsonSerializer.Serialize(new ActiveProfileRecord { ProfileId = id }, JsonOptions));
        }
    }

    private string ProfilePath(Guid id) => Path.Combine(_profilesDirectory, $"{id}.json");

    private Profile? ReadProfile(string path)
    {
        try
        {
            // A file containing only null deserializes to null and is skipped without a warning.
            // Exception types other than those caught below propagate to the caller.
            return JsonSerializer.Deserialize<Profile>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.Warning(ex, "Skipping profile file {Path}: it could not be read", path);
            return null;
        }
    }
}
