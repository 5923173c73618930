/*
 * Uses AudioSwitcher's CoreAudioController to list active playback devices, read the current
 * default and change it, mapping each library device to an AudioDeviceInfo. A single controller is
 * shared, and all access to it goes through _controllerLock. Listing rebuilds the controller
 * first, while reading the default and setting it reuse the existing one or create one lazily.
 * Every public method catches exceptions, logs them, and returns an empty list, null or false
 * instead of throwing.
 */
using AudioSwitcher.AudioApi.CoreAudio;
using Serilog;
using SimSwitch.Core.Models;
using SimSwitch.Core.Services.Interfaces;

namespace SimSwitch.Core.Services;

public class AudioService : IAudioService, IDisposable
{
    private readonly ILogger _logger = Log.ForContext<AudioService>();
    /// <summary>
    /// Null before first use and after Dispose. Any later call creates a new controller lazily.
    /// </summary>
    private CoreAudioController? _controller;
    private readonly object _controllerLock = new();

    /// <summary>
    /// Must be called while holding _controllerLock.
    /// </summary>
    private CoreAudioController GetControllerLocked() => _controller ??= new CoreAudioController();

    // Recreate the endpoint enumerator before each device-list query, so a controller held for the
    // app's lifetime doesn't keep returning the endpoint set that existed when it was constructed.
    private CoreAudioController RefreshControllerLocked()
    {
        var old = _controller;
        _controller = null;
        // Disposal errors are swallowed so a broken old controller cannot stop the new one from
        // being created.
        try { old?.Dispose(); } catch { }
        _controller = new CoreAudioController();
        return _controller;
    }

    public void Dispose()
    {
        lock (_controllerLock)
        {
            _controller?.Dispose();
            _controller = null;
        }
    }

    public List<AudioDeviceInfo> GetPlaybackDevices()
    {
        try
        {
            lock (_controllerLock)
            {
                var devices = RefreshControllerLocked().GetPlaybackDevices(AudioSwitcher.AudioApi.DeviceState.Active);
                // Ids are formatted from the device GUID, which is the form SetDefaultDevice
                // parses back. Only this method sets IsDefault from the device; GetCurrentDefault
                // always reports true.
                var result = devices.Select(d => new AudioDeviceInfo
                {
                    Id = d.Id.ToString(),
                    FullName = d.FullName,
                    ShortName = d.Name,
                    IsDefault = d.IsDefaultDevice
                }).ToList();

                _logger.Debug("Found {Count} active playback devices", result.Count);
                return result;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to enumerate playback devices");
            return new List<AudioDeviceInfo>();
        }
    }

    public AudioDeviceInfo? GetCurrentDefault()
    {
        try
        {
            lock (_controllerLock)
            {
                // Does not refresh the controller. The default comes from the cached controller,
                // which is created here if none exists.
                var device = GetControllerLocked().DefaultPlaybackDevice;
                if (device == null) return null;

                return new AudioDeviceInfo
                {
                    Id = device.Id.ToString(),
                    FullName = device.FullName,
                    ShortName = device.Name,
                    IsDefault = true
                };
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to get default playback device");
            return null;
        }
    }

    public bool SetDefaultDevice(string deviceId)
    {
        try
        {
            // A non-GUID id, such as an empty string or a device name, returns false without
            // touching the controller.
            if (!Guid.TryParse(deviceId, out var targetGuid))
            {
                _logger.Warning("Invalid audio device ID: {Id}", deviceId);
                return false;
            }

            lock (_controllerLock)
            {
                // Searches only Active devices of the cached controller, without the refresh that
                // GetPlaybackDevices performs.
                var device = GetControllerLocked().GetPlaybackDevices(AudioSwitcher.AudioApi.DeviceState.Active)
                    .FirstOrDefault(d => d.Id == targetGuid);

                if (device == null)
                {
                    _logger.Warning("Audio device not found: {Id}", deviceId);
                    return false;
                }

                device.SetAsDefault();
                _logger.Information("Set default playback device to: {Name}", device.FullName);
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to set default playback device to {Id}", deviceId);
            return false;
        }
    }
}
