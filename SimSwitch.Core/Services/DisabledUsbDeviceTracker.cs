using System.Text.Json;
using Serilog;
using SimSwitch.Core.Helpers;

namespace SimSwitch.Core.Services;

/// <summary>
/// Persists the set of USB device models (VID:PID) that were disabled during a transition,
/// so a device can still be restored across an app or system restart.
/// </summary>
internal sealed class DisabledUsbDeviceTracker
{
    private readonly string _path;
    private readonly ILogger _logger = Log.ForContext<DisabledUsbDeviceTracker>();
    private readonly object _lock = new();
    /// <summary>
    /// Case-insensitive set, with entries upper-cased on load and Add, so differently cased ids map
    /// to one entry.
    /// </summary>
    private readonly HashSet<string> _vidPids = new(StringComparer.OrdinalIgnoreCase);

    public DisabledUsbDeviceTracker(string path)
    {
        _path = path;
        try
        {
            if (File.Exists(_path))
            {
                var json = File.ReadAllText(_path);
                var loaded = JsonSerializer.Deserialize<List<string>>(json);
                if (loaded != null)
                {
                    // Invalid entries in the saved file are dropped silently; a read or parse
                    // error leaves the set empty and is only logged.
                    foreach (var vidPid in loaded.Where(UsbDeviceService.IsValidVidPid))
                    {
                        _vidPids.Add(vidPid.ToUpperInvariant());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to load disabled USB device list from {Path}", _path);
        }
    }

    public IReadOnlyCollection<string> Snapshot()
    {
        lock (_lock)
        {
            return _vidPids.ToList();
        }
    }

    public void Add(string vidPid)
    {
        lock (_lock)
        {
            // Saves only when the set actually changes, so adding a duplicate does not touch the
            // file.
            if (_vidPids.Add(vidPid.ToUpperInvariant()))
            {
                SaveLocked();
            }
        }
    }

    public void Remove(string vidPid)
    {
        lock (_lock)
        {
            // No upper-casing is needed, since the set's comparer ignores case.
            if (_vidPids.Remove(vidPid))
            {
                SaveLocked();
            }
        }
    }

    private void SaveLocked()
    {
        try
        {
            // Sorted so identical sets always produce identical file content.
            var json = JsonSerializer.Serialize(_vidPids.OrderBy(v => v).ToList());
            // Written through a temp file, so a crash mid-write never leaves a partial list at
            // _path; a failure is logged and memory keeps the change.
            AtomicFile.WriteAllText(_path, json);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to save disabled USB device list to {Path}", _path);
        }
    }
}
