/*
 * Fetches a small JSON update manifest, decides whether it names a newer version, and exposes
 * installer details only when they pass host, hash-shape, size, file-name and ECDSA signature
 * checks. CheckForUpdateAsync must run first: it resets and then fills the public properties that
 * CanInstallUpdate and DownloadVerifiedInstallerAsync read. The download streams the installer
 * into a ".partial" file while hashing it, then checks the final host, the exact byte count and
 * the SHA-256 before renaming the file. Failures during the check are logged, not thrown; failures
 * during the download throw.
 */
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Serilog;

namespace SimSwitch.Core.Services;

public class UpdateCheckService : IDisposable
{
    // Cheap guard against a malicious/compromised manifest weaponizing the UI
    // by handing us a novel-length "version" string to render or compare.
    private const int MaxVersionLength = 32;

    private readonly HttpClient _httpClient;
    private const long MaxInstallerBytes = 500L * 1024 * 1024;

    public UpdateCheckService()
    {
        // The 64 KB cap applies to the buffered manifest body; a larger response makes GetAsync
        // throw HttpRequestException, which the check catches and logs. HttpTimeout is a static
        // field, so it is set before this constructor runs.
        _httpClient = new HttpClient { Timeout = HttpTimeout, MaxResponseContentBufferSize = 64 * 1024 };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SimSwitch-UpdateCheck");
    }

    public void Dispose() => _httpClient.Dispose();

    public string? LatestVersionString { get; private set; }
    public bool UpdateAvailable { get; private set; }
    public string? DownloadUrl { get; private set; }
    public string? InstallerUrl { get; private set; }
    public string? InstallerSha256 { get; private set; }
    public long InstallerBytes { get; private set; }

    public bool CanInstallUpdate =>
        UpdateAvailable && InstallerUrl != null && InstallerSha256 != null && InstallerBytes > 0;

    public async Task CheckForUpdateAsync()
    {
        // Resetting first keeps values from an earlier call from surviving a failed or incomplete
        // check.
        UpdateAvailable = false;
        DownloadUrl = null;
        LatestVersionString = null;
        InstallerUrl = null;
        InstallerSha256 = null;
        InstallerBytes = 0;

        try
        {
            using var response = await _httpClient.GetAsync(AppLinks.UpdateManifestUrl);
            if (!response.IsSuccessStatusCode)
            {
                Log.Debug("Update check returned {StatusCode}", response.StatusCode);
                return;
            }

            // Malformed JSON throws from Parse and ends up in the general catch at the bottom.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            if (!root.TryGetProperty("version", out var versionElement)
                || versionElement.ValueKind != JsonValueKind.String)
                return;

            // Normalize before Version.TryParse so a "v1.0.14" or "1.0.14-beta"
            // manifest entry parses the same way a bare "1.0.14" does.
            var cleanedVersion = NormalizeVersionString(versionElement.GetString());
            // Example: " v1.3.0-beta.1 " normalizes to "1.3.0" and parses as 1.3.0; "1" passes
            // normalization but Version.TryParse rejects it because it needs at least two parts.
            if (cleanedVersion == null || !Version.TryParse(cleanedVersion, out var latestVersion))
            {
                Log.Debug("Update manifest has an invalid version string");
                return;
            }

            // If the entry assembly or its version is unavailable, no comparison is possible and
            // the check ends with nothing reported.
            var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version;
            if (currentVersion == null) return;

            // Version.CompareTo treats Build/Revision=-1 as "smaller than any
            // explicit value". Clamp to 0..n so trailing-zero variants compare
            // as equal (e.g. "1.3.0" == "1.3.0.0").
            var latestComparable = ToComparable(latestVersion);
            var currentComparable = ToComparable(currentVersion);

            // Validate the download URL before assigning it so a manifest that
            // points elsewhere (or at a non-HTTPS / wrong host) falls back to the
            // app's own site rather than programmatically navigating elsewhere.
            string? candidateUrl = null;
            if (root.TryGetProperty("download_url", out var dlElement)
                && dlElement.ValueKind == JsonValueKind.String)
            {
                candidateUrl = dlElement.GetString();
            }

            // The version and download link are stored even when the manifest version is not
            // newer.
            LatestVersionString = cleanedVersion;
            DownloadUrl = IsTrustedDownloadUrl(candidateUrl)
                ? candidateUrl
                : AppLinks.ReleasesUrl;

            UpdateAvailable = latestComparable > currentComparable;

            if (root.TryGetProperty("installer_url", out var installerElement)
                && installerElement.ValueKind == JsonValueKind.String
                && root.TryGetProperty("sha256", out var shaElement)
                && shaElement.ValueKind == JsonValueKind.String
                && root.TryGetProperty("bytes", out var bytesElement)
                && bytesElement.TryGetInt64(out var installerBytes))
            {
                var candidateInstallerUrl = installerElement.GetString();
                // Lowercasing here matches the lowercased hex digest computed during the download,
                // so the later comparison can be an exact string match.
                var candidateSha = shaElement.GetString()?.Trim().ToLowerInvariant();
                var versionValue = versionElement.GetString();
                // Built from the cleaned version, so "v1.3.0-beta" expects
                // "SimSwitch-Setup-1.3.0.exe".
                var expectedFileName = $"SimSwitch-Setup-{cleanedVersion}.exe";
                string? candidateSignature = root.TryGetProperty("signature", out var signatureElement)
                    && signatureElement.ValueKind == JsonValueKind.String
                    ? signatureElement.GetString()
                    : null;

                // The last URL path segment must equal the expected file name exactly. The signed
                // text uses the raw manifest version, not the cleaned one, joined with newlines,
                // for example "1.3.0\nSimSwitch-Setup-1.3.0.exe\n1048576\n<hash>", so every field
                // must match what was signed byte for byte.
                if (IsTrustedInstallerUri(candidateInstallerUrl, out var installerUri)
                    && candidateSha is { Length: 64 }
                    && candidateSha.All(Uri.IsHexDigit)
                    && installerBytes is > 0 and <= MaxInstallerBytes
                    && string.Equals(installerUri.Segments.LastOrDefault(), expectedFileName, StringComparison.Ordinal)
                    && IsSignatureValid($"{versionValue}\n{expectedFileName}\n{installerBytes}\n{candidateSha}", candidateSignature))
                {
                    InstallerUrl = candidateInstallerUrl;
                    InstallerSha256 = candidateSha;
                    InstallerBytes = installerBytes;
                }
                else
                {
                    Log.Warning("Update manifest has invalid or unsigned installer details; one-click update disabled");
                }
            }

            if (UpdateAvailable)
                Log.Information("Update available: v{Latest} (current: v{Current})", LatestVersionString, currentComparable);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its own timeout as a TaskCanceledException.
            Log.Debug("Update check timed out");
        }
        catch (HttpRequestException ex)
        {
            Log.Debug(ex, "Update check network error");
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Update check failed");
        }
    }

    /// <summary>
    /// Strips surrounding whitespace, an optional leading "v"/"V", and any
    /// pre-release/build suffix after a "-" or "+" so a manifest version
    /// like "v1.3.0-beta.1" or "1.3.0+local" resolves to the same
    /// comparable numeric version. Returns null if anything other than
    /// digits and dots remains.
    /// </summary>
    private static string? NormalizeVersionString(string? raw)
    {
        // The raw string is capped at 64 characters before trimming; the cleaned result is capped
        // at MaxVersionLength later.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 64) return null;

        var trimmed = raw.Trim();
        if (trimmed.StartsWith('v') || trimmed.StartsWith('V'))
            trimmed = trimmed[1..];

        // Drop any pre-release/build suffix (e.g. "1.3.0-beta.1", "1.3.0+local").
        var suffixStart = trimmed.IndexOfAny(['-', '+']);
        if (suffixStart >= 0)
            trimmed = trimmed[..suffixStart];

        // Only digits and dots may remain, so "1..2" passes here and is then rejected by
        // Version.TryParse.
        if (trimmed.Length == 0 || trimmed.Length > MaxVersionLength || trimmed.Any(c => c != '.' && !char.IsAsciiDigit(c)))
            return null;

        return trimmed;
    }

    /// <summary>
    /// Normalizes a parsed <see cref="Version"/> so a missing Build/Revision
    /// (-1, which Version treats as less than any concrete value) compares as
    /// 0, making "1.3" and "1.3.0.0" equal.
    /// </summary>
    private static Version ToComparable(Version v) => new(
        v.Major,
        v.Minor,
        Math.Max(v.Build, 0),
        Math.Max(v.Revision, 0));

    /// <summary>
    /// Downloads the manifest's installer, verifies its size and SHA-256, and
    /// returns the path of the verified file.
    /// </summary>
    public async Task<string> DownloadVerifiedInstallerAsync(
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // Requires a completed CheckForUpdateAsync that accepted the installer details; the
        // null-forgiving reads below rely on this.
        if (!CanInstallUpdate)
            throw new InvalidOperationException("No verifiable update is available.");

        var installerUrl = InstallerUrl!;
        var expectedSha = InstallerSha256!;
        var expectedBytes = InstallerBytes;
        var version = LatestVersionString!;
        var updateDir = Path.Combine(AppPaths.DataDirectory, "Updates");
        Directory.CreateDirectory(updateDir);

        // Clear out earlier downloads before fetching the new installer.
        foreach (var stale in Directory.EnumerateFiles(updateDir))
        {
            // Delete errors are swallowed, so a file that cannot be removed does not stop the new
            // download. This also removes a ".partial" file left by an earlier failed attempt.
            try { File.Delete(stale); } catch { }
        }

        var finalPath = Path.Combine(updateDir, $"SimSwitch-Setup-{version}.exe");
        var partPath = finalPath + ".partial";

        // A separate client is used because the shared one has a 10-second timeout and a 64 KB
        // buffer cap meant for the manifest.
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SimSwitch-Updater");

        using var response = await client.GetAsync(installerUrl,
            HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // After redirects, the request message carries the URI that was finally fetched, so the
        // host check is applied to where the bytes actually come from.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri == null || !IsTrustedInstallerUri(finalUri.ToString(), out _))
            throw new InvalidOperationException(
                $"Update download was redirected to an untrusted location ({finalUri?.Host}).");

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var input = await response.Content.ReadAsStreamAsync(ct))
        await using (var output = new FileStream(
            partPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            // The size check runs before data is written, so no more than expectedBytes reach the
            // file. Progress is a fraction: 40,960 of 81,920 expected bytes reports 0.5.
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                total += read;
                if (total > expectedBytes)
                    throw new InvalidOperationException("Update download is larger than expected.");
                sha.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                progress?.Report((double)total / expectedBytes);
            }
            // A stream that ends early is rejected here, before the hash is compared.
            if (total != expectedBytes)
                throw new InvalidOperationException(
                    $"Update download is incomplete ({total} of {expectedBytes} bytes).");
        }

        // Convert.ToHexString returns uppercase, so it is lowercased to match the stored hash.
        var digest = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        if (digest != expectedSha)
        {
            // Only a hash mismatch deletes the partial file here; other failures leave it for the
            // cleanup loop on the next download.
            File.Delete(partPath);
            throw new InvalidOperationException("Update download failed verification (SHA-256 mismatch).");
        }

        // The file gets its final name only after both the size and the hash have been verified.
        File.Move(partPath, finalPath, overwrite: true);
        Log.Information("Downloaded and verified update v{Version} ({Bytes} bytes)",
            version, expectedBytes);
        return finalPath;
    }

    private static bool IsSignatureValid(string message, string? signatureBase64)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64)) return false;
        try
        {
            var signature = Convert.FromBase64String(signatureBase64);
            // In the fixed-field format, 64 bytes are a 32-byte r followed by a 32-byte s.
            if (signature.Length != 64) return false;
            using var key = ECDsa.Create();
            // Only FormatException is turned into false; a CryptographicException from the import
            // or the verification propagates to the general catch in CheckForUpdateAsync.
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(AppLinks.UpdateSigningPublicKey), out _);
            return key.VerifyData(
                Encoding.UTF8.GetBytes(message),
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// On false, uri is left null, so callers may use it only after a true result.
    /// </summary>
    private static bool IsTrustedInstallerUri(string? url, out Uri uri)
    {
        uri = null!;
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps)
            return false;
        uri = parsed;
        // The host must exactly equal a listed host, ignoring case, so a subdomain matches only if
        // it is listed itself.
        return AppLinks.TrustedInstallerHosts.Any(h =>
            string.Equals(h, parsed.Host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Applies the same HTTPS and exact-host rules as the installer check, but against a separate
    /// host list.
    /// </summary>
    private static bool IsTrustedDownloadUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return false;
        if (parsed.Scheme != Uri.UriSchemeHttps) return false;

        return AppLinks.TrustedDownloadHosts.Any(h =>
            string.Equals(h, parsed.Host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Used for the manifest client only; the installer download sets its own 10-minute timeout.
    /// </summary>
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(10);
}
