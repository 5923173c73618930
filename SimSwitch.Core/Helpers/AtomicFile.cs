namespace SimSwitch.Core.Helpers;

/// <summary>Replaces whole files so that a failed or interrupted write leaves the old file intact.</summary>
public static class AtomicFile
{
    /// <summary>Writes <paramref name="contents"/> to a temporary file beside <paramref name="path"/>, then moves it over the file.</summary>
    public static void WriteAllText(string path, string contents)
    {
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, contents);
        File.Move(tempPath, path, overwrite: true);
    }
}
