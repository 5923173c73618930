namespace SimSwitch.Core.Helpers;

/// <summary>
/// Profile names appear quoted on a command line (<c>--switch "name"</c>) and in file names, so
/// they may hold no quote, no character a Windows file name cannot hold, no control character and
/// no more than 100 characters.
/// </summary>
public static class ProfileNameValidator
{
    private static readonly char[] InvalidChars = "\"<>:/\\|?*".ToCharArray();

    private static bool IsInvalidChar(char c) => char.IsControl(c) || Array.IndexOf(InvalidChars, c) >= 0;

    public static bool IsValid(string name, out string? error)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            error = "Profile name cannot be empty.";
            return false;
        }
        if (name.Length > 100)
        {
            error = "Profile name cannot be longer than 100 characters.";
            return false;
        }
        if (name.Any(IsInvalidChar))
        {
            error = "Profile name cannot contain \" < > : / \\ | ? * or control characters.";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>Drops the characters <see cref="IsValid"/> rejects and trims the rest; "Profile" when nothing is left.</summary>
    public static string Sanitize(string name)
    {
        var kept = new string((name ?? string.Empty).Where(c => !IsInvalidChar(c)).ToArray()).Trim();
        return kept.Length == 0 ? "Profile" : kept;
    }
}
