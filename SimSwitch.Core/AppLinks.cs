namespace SimSwitch.Core;

/// <summary>
/// Single source of truth for every external URL the app talks to.
/// All network calls, opened browser pages and printed links go through here,
/// so a domain change is a one-line edit.
/// </summary>
public static class AppLinks
{
    /// <summary>Product website.</summary>
    public const string WebsiteUrl = "https://simswitch.example";

    /// <summary>
    /// Raw constants for donation and community pages; unlike the update entries there is no host
    /// allow-list tied to them, so changing them affects only where the user is sent.
    /// </summary>
    public const string DonateUrl = "https://buymeacoffee.com/example";
    public const string DiscordUrl = "https://discord.gg/example";

    /// <summary>Public downloads page.</summary>
    public const string ReleasesUrl = "https://simswitch.example";

    /// <summary>Update-checker endpoint.</summary>
    public const string UpdateManifestUrl = "https://simswitch.example/version.json";

    /// <summary>
    /// Trusted updater-signing public key (base64 SubjectPublicKeyInfo, P-256).
    /// </summary>
    public const string UpdateSigningPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKvImgT8whYQhIKT8jkEwhLzyuT8PArsWgLLqHiDv/O+waLQlBB78o"
        + "wQ6+h7E9/i6noYQ5VX5Ephyvfmv9CfF3w==";

    /// <summary>Download URL hosts the in-app updater will fetch from.</summary>
    public static readonly string[] TrustedDownloadHosts = { "simswitch.example" };

    /// <summary>Setup-EXE host(s) the installer will fetch from.</summary>
    public static readonly string[] TrustedInstallerHosts =
        { "simswitch.example", "releases.simswitch.example" };
}
