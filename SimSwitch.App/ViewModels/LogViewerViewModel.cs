/*
 * Finds the most recently written simswitch-*.log in the log directory and shows its final lines.
 * Refresh picks the file and calls ReadLastLines, then sets LogFilePath, LogText and StatusText
 * together. When no file is found, the path and text are cleared. Read and access errors only
 * change the status, leaving the previous text. ReadLastLines seeks near the end and keeps a
 * rolling window of the newest lines.
 */
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SimSwitch.Core;

namespace SimSwitch.App.ViewModels;

/// <summary>
/// Shows the last lines of the newest Serilog file (<c>simswitch-*.log</c>) in <see cref="AppPaths.LogDirectory"/>.
/// </summary>
public partial class LogViewerViewModel : ObservableObject
{
    private const int MaxLines = 500;
    // Only the tail of the file is read; 500 log lines fit well within this.
    private const long TailBytes = 512 * 1024;

    private readonly ILogger _logger = Log.ForContext<LogViewerViewModel>();

    [ObservableProperty]
    private string _logText = string.Empty;

    [ObservableProperty]
    private string? _logFilePath;

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>Re-reads the newest log file.</summary>
    [RelayCommand]
    public void Refresh()
    {
        try
        {
            var dir = new DirectoryInfo(AppPaths.LogDirectory);
            var newest = dir.Exists
                ? dir.GetFiles("simswitch-*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                : null;

            if (newest == null)
            {
                LogFilePath = null;
                LogText = string.Empty;
                StatusText = $"No log file found in {dir.FullName}.";
                return;
            }

            var lines = ReadLastLines(newest.FullName);
            LogFilePath = newest.FullName;
            LogText = string.Join(Environment.NewLine, lines);
            StatusText = $"Last {lines.Count} lines of {newest.Name}, read at {DateTime.Now:HH:mm:ss}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warning(ex, "Failed to read log file");
            StatusText = $"Could not read the log: {ex.Message}";
        }
    }

    private static List<string> ReadLastLines(string path)
    {
        // Serilog keeps the file open for writing, so it is shared for read/write.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // When the file is larger than TailBytes, reading starts mid-file and the first line is
        // usually cut, so it is discarded; a 600 KB file is read from its 88 KB point on.
        var skipPartialLine = stream.Length > TailBytes;
        if (skipPartialLine)
            stream.Seek(-TailBytes, SeekOrigin.End);

        using var reader = new StreamReader(stream, Encoding.UTF8);
        if (skipPartialLine)
            reader.ReadLine();

        var lines = new Queue<string>(MaxLines);
        while (reader.ReadLine() is { } line)
        {
            if (lines.Count == MaxLines)
                lines.Dequeue();
            lines.Enqueue(line);
        }
        return lines.ToList();
    }
}
