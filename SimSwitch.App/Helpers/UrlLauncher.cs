using System.Diagnostics;
using Serilog;

namespace SimSwitch.App.Helpers;

/// <summary>Opens web links in the user's default browser.</summary>
public static class UrlLauncher
{
    private static readonly ILogger Logger = Log.ForContext(typeof(UrlLauncher));

    /// <summary>
    /// Opens an absolute http or https URL through the shell. Returns false, and logs why, for any
    /// other string or when the shell cannot start the browser.
    /// </summary>
    public static bool Open(string url)
    {
        // Only web links are handed to the shell, so a file path or another scheme can never be run.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            Logger.Warning("Refused to open {Url}: not an absolute http(s) URL", url);
            return false;
        }

        try
        {
            using var _ = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            Logger.Information("Opened {Url} in the default browser", uri.AbsoluteUri);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to open {Url} in the default browser", uri.AbsoluteUri);
            return false;
        }
    }
}
