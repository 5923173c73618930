/*
 * Builds a list of launchable desktop programs by collecting executable paths from five sources:
 * Start Menu shortcuts, registry Uninstall entries, packaged Store apps, Steam libraries and
 * XboxGames folders on fixed drives. Every scanner writes into one shared dictionary keyed by
 * executable path and adds an entry only when that path is not already present, so the order of
 * the scan calls decides whose display name wins. Each scanner catches its own failures and simply
 * adds nothing, so one broken source never stops the others. The merged entries are then filtered
 * against Windows system folders and a blocklist of file names, and sorted by display name.
 */
using System.IO;
using Microsoft.Win32;
using SimSwitch.Core.Models;

namespace SimSwitch.App.Helpers;

/// <summary>
/// Scans the Windows system for installed applications by reading Start Menu shortcuts
/// and the registry Uninstall keys. Returns a list of user-facing apps.
/// </summary>
public static class InstalledAppScanner
{
    /// <summary>
    /// Scans for installed applications on a background thread.
    /// </summary>
    public static Task<List<InstalledAppInfo>> GetInstalledApplicationsAsync()
    {
        // The whole scan runs synchronously inside a thread-pool task, so the file system,
        // registry and PowerShell work stays off the caller's thread until the awaited list is
        // ready.
        return Task.Run(GetInstalledApplications);
    }

    /// <summary>
    /// Runs every scanner against the shared dictionary, then filters and sorts the merged result;
    /// this blocks for as long as the scans take, which includes waiting on a PowerShell process.
    /// </summary>
    public static List<InstalledAppInfo> GetInstalledApplications()
    {
        // Keys are executable paths compared without regard to case, so "C:\App\a.exe" and
        // "c:\app\A.EXE" count as one program, and the first scanner to add a path keeps its
        // display name.
        var results = new Dictionary<string, InstalledAppInfo>(StringComparer.OrdinalIgnoreCase);

        // Start Menu shortcuts run first, so a program that has a shortcut is listed under the
        // shortcut's file name instead of a registry, Store or Steam name.
        ScanStartMenuShortcuts(results);
        ScanRegistryUninstall(results);
        ScanStoreApps(results);
        ScanSteamApps(results);
        ScanXboxGamePassApps(results);

        // Filter out system apps
        // Use startsWith with Windows folder to filter out all system exes
        string winRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Any executable whose path begins with either of these folder paths is dropped by the
        // filter below, whichever scanner found it.
        string system32 = Path.Combine(winRoot, "System32");
        string sysWow64 = Path.Combine(winRoot, "SysWOW64");
        // The names are compared without their extension and case-insensitively, so "Explorer.EXE"
        // matches the "explorer" entry.
        var blockedExeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nvcplui", "nvspcap64", "nvcontainer", "nvdisplay.container",
            "nvtelemetrycontainer", "nvsphelper64", "nvidia share",
            "nvidia web helper", "reabortemp", "realtek", "issetuphlp",
            "msiexec", "cmd", "powershell", "pwsh", "control",
            "mmc", "regedit", "taskmgr", "explorer"
        };

        return results.Values
            .Where(a =>
            {
                // The prefix test is case-insensitive, so "c:\windows\system32\notepad.exe" is
                // dropped just as "C:\Windows\System32\notepad.exe" is.
                if (a.ExecutablePath.StartsWith(system32, StringComparison.OrdinalIgnoreCase) ||
                    a.ExecutablePath.StartsWith(sysWow64, StringComparison.OrdinalIgnoreCase))
                    return false;
                // GetFileNameWithoutExtension keeps any inner dots, so "nvdisplay.container.exe"
                // becomes "nvdisplay.container" and matches its blocklist entry exactly.
                var fileName = Path.GetFileNameWithoutExtension(a.ExecutablePath);
                return !blockedExeNames.Contains(fileName);
            })
            .OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Walks the all-users and current-user Start Menu trees, including every subfolder, and
    /// resolves each .lnk file to its target; only existing .exe targets are kept, each named after
    /// its shortcut file.
    /// </summary>
    private static void ScanStartMenuShortcuts(Dictionary<string, InstalledAppInfo> results)
    {
        // Scan common Start Menu locations for .lnk files
        var startMenuPaths = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
        };

        // Shortcut targets are resolved through the late-bound WScript.Shell COM object.
        dynamic? shell = null;
        try
        {
            // If WScript.Shell is not registered, this returns null and the scan ends without
            // adding anything; any exception later in the loop is caught by the outer handler, so
            // the remaining shortcuts are skipped as well.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            shell = Activator.CreateInstance(shellType);

            foreach (var root in startMenuPaths)
            {
                if (!Directory.Exists(root)) continue;

                // AllDirectories descends into program-group subfolders; if a folder cannot be
                // enumerated, the exception reaches the outer catch and ends this whole scanner.
                foreach (var lnkFile in Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories))
                {
                    dynamic? shellLink = null;
                    try
                    {
                        // CreateShortcut on an existing .lnk path loads that shortcut, so
                        // TargetPath reads its stored target; a non-string or null target turns
                        // into an empty string.
                        shellLink = shell!.CreateShortcut(lnkFile);
                        string targetPath = shellLink.TargetPath as string ?? "";

                        // These checks drop shortcuts to URLs, folders, documents and targets that
                        // no longer exist; a `continue` here still runs the finally block below,
                        // so the COM link object is released.
                        if (string.IsNullOrWhiteSpace(targetPath)) continue;
                        if (!targetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!File.Exists(targetPath)) continue;

                        // Filter out obviously non-user-facing names
                        var fileName = Path.GetFileNameWithoutExtension(targetPath).ToLowerInvariant();
                        // The test uses substrings of the lower-cased name, so "MyAppUpdate.exe"
                        // gives "myappupdate", which contains "update" and is skipped, as is
                        // "unins000".
                        if (fileName.Contains("unins") || fileName.Contains("uninst") ||
                            fileName.Contains("setup") || fileName.Contains("update"))
                            continue;

                        // When two shortcuts point at the same executable, the first one
                        // enumerated supplies the display name.
                        if (!results.ContainsKey(targetPath))
                        {
                            results[targetPath] = new InstalledAppInfo
                            {
                                DisplayName = Path.GetFileNameWithoutExtension(lnkFile),
                                ExecutablePath = targetPath,
                            };
                        }
                    }
                    catch
                    {
                        // Skip shortcuts that fail to resolve
                    }
                    finally
                    {
                        // Each link object is released as soon as it has been read, so COM
                        // wrappers do not pile up while thousands of shortcuts are walked.
                        if (shellLink != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shellLink);
                    }
                }
            }
        }
        catch
        {
            // COM not available — silently skip
        }
        finally
        {
            // The shell object is released however the scan ended, including an early exception
            // from CreateInstance, in which case it is still null.
            if (shell != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Reads the Uninstall subkeys of the native and WOW6432Node HKLM paths and the HKCU path,
    /// skips system components and names that look like runtimes or updates, and works out one
    /// executable for each remaining entry.
    /// </summary>
    private static void ScanRegistryUninstall(Dictionary<string, InstalledAppInfo> results)
    {
        // Standard HKLM uninstall key (64-bit)
        var uninstallPaths = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", // HKCU too
        };

        // The first and third paths are the same text; pairing each with its hive makes one loop
        // read HKLM twice (native and 32-bit node) and HKCU once.
        foreach (var (keyPath, hive) in new[]
        {
            (uninstallPaths[0], RegistryHive.LocalMachine),
            (uninstallPaths[1], RegistryHive.LocalMachine),
            (uninstallPaths[2], RegistryHive.CurrentUser),
        })
        {
            try
            {
                // Opening the 64-bit view stops WOW64 redirection for a 32-bit process, so the
                // WOW6432Node path is read literally instead of being remapped; on a 32-bit system
                // the 32-bit view is returned.
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var uninstallKey = baseKey.OpenSubKey(keyPath);
                // A missing Uninstall key, such as an HKCU with no per-user installs, just moves
                // on to the next source.
                if (uninstallKey == null) continue;

                foreach (var subName in uninstallKey.GetSubKeyNames())
                {
                    try
                    {
                        using var subKey = uninstallKey.OpenSubKey(subName);
                        if (subKey == null) continue;

                        var displayName = subKey.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(displayName)) continue;

                        // Skip system components
                        var systemComponent = subKey.GetValue("SystemComponent");
                        // SystemComponent is a DWORD, which GetValue returns boxed as an int; only
                        // the value 1 hides the entry, and a missing value returns null and
                        // passes.
                        if (systemComponent is int sc && sc == 1) continue;

                        // Skip non-app entries (drivers, SDKs, redistributables)
                        var nameLower = displayName.ToLowerInvariant();
                        // These are plain substring tests, so "Microsoft Visual C++ 2015
                        // Redistributable" is skipped, and so is any name that merely contains
                        // "sdk" or "runtime".
                        if (nameLower.Contains("redistributable") || nameLower.Contains("runtime") ||
                            nameLower.Contains("sdk") || nameLower.Contains("update for") ||
                            nameLower.Contains("hotfix") || nameLower.Contains("security update") ||
                            nameLower.Contains("service pack") || nameLower.Contains(".net framework"))
                            continue;

                        // Resolve exe path from several possible values
                        string? exePath = null;

                        // 1) DisplayIcon often points to the exe
                        var displayIcon = subKey.GetValue("DisplayIcon") as string;
                        // DisplayIcon is tried first; a path that is not an existing .exe, such as
                        // an .ico file, leaves exePath null so the InstallLocation search runs.
                        if (!string.IsNullOrWhiteSpace(displayIcon))
                        {
                            // The value may be quoted and may carry an icon index, e.g.
                            // "\"C:\App\app.exe\",0": splitting on the comma leaves
                            // "\"C:\App\app.exe\"", and the two trims then give C:\App\app.exe.
                            var iconPath = displayIcon.Split(',')[0].Trim().Trim('"');
                            if (iconPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(iconPath))
                                exePath = iconPath;
                        }

                        // 2) InstallLocation + folder name heuristics
                        if (exePath == null)
                        {
                            var installLocation = subKey.GetValue("InstallLocation") as string;
                            if (!string.IsNullOrWhiteSpace(installLocation) && Directory.Exists(installLocation))
                            {
                                // Only the top level of the install folder is searched;
                                // executables in subfolders are never candidates here.
                                var exeCandidates = Directory.EnumerateFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly)
                                    .Where(f => 
                                    {
                                        var fileName = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                                        return !fileName.Contains("unins") &&
                                               !fileName.Contains("setup") &&
                                               !fileName.Contains("update") &&
                                               !fileName.Contains("redist") &&
                                               !fileName.Contains("crash") &&
                                               !fileName.Contains("helper");
                                    })
                                    .ToList();

                                // Zero candidates leaves exePath null, and the entry is skipped
                                // further down.
                                if (exeCandidates.Count == 1)
                                {
                                    // Only one user-facing exe — safe to use
                                    exePath = exeCandidates[0];
                                }
                                else if (exeCandidates.Count > 1)
                                {
                                    // Pick the one that best matches the app name (e.g. "Discord.exe" for "Discord")
                                    var cleanName = System.Text.RegularExpressions.Regex.Replace(displayName, @"[^a-zA-Z0-9]", "").ToLowerInvariant();
                                    exePath = exeCandidates
                                        .OrderByDescending(f =>
                                        {
                                            var fn = System.Text.RegularExpressions.Regex
                                                .Replace(Path.GetFileNameWithoutExtension(f), @"[^a-zA-Z0-9]", "")
                                                .ToLowerInvariant();
                                            // Containment works either way round: "Code.exe" gives
                                            // "code", which lies inside "visualstudiocode", so it
                                            // scores 100.
                                            if (fn.Contains(cleanName) || cleanName.Contains(fn))
                                                return 100; // high score for name match
                                            return 0;
                                        })
                                        .ThenByDescending(f => new FileInfo(f).Length) // tie-break by largest
                                        .First();
                                }
                            }
                        }

                        // Entries with no usable executable from either source are left out rather
                        // than listed without a path.
                        if (exePath == null) continue;

                        var fileName = Path.GetFileNameWithoutExtension(exePath).ToLowerInvariant();
                        // This repeats the name filter because a path taken from DisplayIcon did
                        // not go through the candidate filter above.
                        if (fileName.Contains("unins") || fileName.Contains("setup") || fileName.Contains("update"))
                            continue;

                        // A path already added from a shortcut keeps the shortcut's name, and the
                        // registry DisplayName is ignored.
                        if (!results.ContainsKey(exePath))
                        {
                            results[exePath] = new InstalledAppInfo
                            {
                                DisplayName = displayName,
                                ExecutablePath = exePath,
                            };
                        }
                    }
                    catch
                    {
                        // Skip malformed subkeys
                    }
                }
            }
            catch
            {
                // Skip inaccessible registry paths
            }
        }
    }

    // ==========================================
    // UWP / MICROSOFT STORE APPS SCAN
    // ==========================================
    private static void ScanStoreApps(Dictionary<string, InstalledAppInfo> results)
    {
        // Starts a hidden PowerShell process that lists non-framework, Store-signed packages and
        // prints one "InstallLocation|Executable|DisplayName" line for each application entry in a
        // package manifest that declares an executable.
        try
        {
            var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -Command \"Get-AppxPackage | Where-Object { $_.IsFramework -eq $false -and $_.SignatureKind -eq 'Store' } | ForEach-Object { $m = Get-AppxPackageManifest $_; $apps = $m.Package.Applications.Application; foreach ($a in $apps) { if ($a.Executable) { $_.InstallLocation + '|' + $a.Executable + '|' + $m.Package.Properties.DisplayName } } }\"",
                RedirectStandardOutput = true,
                RedirectStandardError = false,
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            try
            {
                if (proc == null) return;
                // Standard output is read asynchronously before waiting, because a child process
                // stalls once its output pipe is full; waiting first could block until the
                // timeout.
                var outputTask = proc.StandardOutput.ReadToEndAsync();
                // After 10 seconds the process and its child processes are killed and nothing is
                // added; a failed kill is ignored.
                if (!proc.WaitForExit(10000)) { try { proc.Kill(true); } catch { } return; }
                // Output gets two more seconds to finish after exit; if it does not, the scan
                // returns empty-handed.
                if (!outputTask.Wait(2000)) return;
                var output = outputTask.Result;

                if (string.IsNullOrWhiteSpace(output)) return;

                // Splitting on '\n' with TrimEntries also removes the '\r' of CRLF line endings,
                // so the last field carries no trailing control character.
                var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var line in lines)
                {
                    // Only the first three fields are used; a line with fewer fields, such as a
                    // stray message, is skipped.
                    var parts = line.Split('|', StringSplitOptions.None);
                    if (parts.Length < 3) continue;

                    string installLocation = parts[0];
                    string executable = parts[1];
                    // A resource reference such as "ms-resource:AppName" is no readable name, so the
                    // executable's name stands in for it.
                    string displayName = parts[2].StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)
                        ? Path.GetFileNameWithoutExtension(executable)
                        : parts[2];

                    // A blank location or executable would give a path without a program, so such
                    // lines are dropped.
                    if (string.IsNullOrWhiteSpace(installLocation) || string.IsNullOrWhiteSpace(executable)) continue;

                    // Modern UWP Exes are typically placed in the install root
                    string exePath = Path.Combine(installLocation, executable);
                    
                    // An executable value that is only an extension, such as ".exe", has no file
                    // name and is skipped.
                    if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(executable))) continue; 

                    // This test runs on the resolved display name, which may be the executable's
                    // name when the manifest name was a resource reference.
                    var nameLower = displayName.ToLowerInvariant();
                    if (nameLower.Contains("runtime") || nameLower.Contains("framework") || 
                        nameLower.Contains("extension") || nameLower.Contains("web experience"))
                        continue;

                    if (!results.ContainsKey(exePath))
                    {
                        results[exePath] = new InstalledAppInfo
                        {
                            DisplayName = displayName,
                            ExecutablePath = exePath,
                        };
                    }
                }
            }
            finally
            {
                // The process object is disposed on every path out of the inner block, including
                // the early returns on timeout.
                proc?.Dispose();
            }
        }
        catch
        {
            // Silently ignore if PowerShell fails to run correctly
        }
    }

    // ==========================================
    // STEAM GAMES SCAN
    // ==========================================
    private static void ScanSteamApps(Dictionary<string, InstalledAppInfo> results)
    {
        // Finds the Steam folder in the registry, lists Steam itself, then reads every library
        // folder's app manifests and picks one executable per installed game.
        try
        {
            // 1) Find Steam install path from registry
            string? steamPath = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam",
                "InstallPath", null) as string;

            // Only an existing absolute path without ".." segments is accepted, so nothing is read
            // from a relative or climbing location.
            if (string.IsNullOrWhiteSpace(steamPath) || !Path.IsPathRooted(steamPath) 
                || steamPath.Contains("..") || !Directory.Exists(steamPath))
                return;

            // Add Steam itself
            var steamExe = Path.Combine(steamPath, "steam.exe");
            if (File.Exists(steamExe) && !results.ContainsKey(steamExe))
            {
                results[steamExe] = new InstalledAppInfo { DisplayName = "Steam", ExecutablePath = steamExe };
            }

            // 2) Find library folders
            var libraryFolders = new List<string> { steamPath };
            // libraryfolders.vdf lists every library drive; without it only the main Steam folder
            // is scanned.
            var vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdfPath))
            {
                var vdfContent = File.ReadAllText(vdfPath);
                // Each captured group is the text between the quotes that follow a "path" key.
                var pathMatches = System.Text.RegularExpressions.Regex.Matches(vdfContent, @"""path""\s+""([^""]+)""");
                foreach (System.Text.RegularExpressions.Match m in pathMatches)
                {
                    // VDF stores backslashes doubled, so "D:\\\\SteamLibrary" as read becomes
                    // "D:\\SteamLibrary", a normal path.
                    var libPath = m.Groups[1].Value.Replace(@"\\", @"\");
                    // The main Steam folder is already in the list, so the case-insensitive check
                    // keeps it from being scanned twice when the file also names it.
                    if (Directory.Exists(libPath) && !libraryFolders.Contains(libPath, StringComparer.OrdinalIgnoreCase))
                        libraryFolders.Add(libPath);
                }
            }

            // 3) Scan each library's appmanifest files
            foreach (var lib in libraryFolders)
            {
                var steamAppsDir = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(steamAppsDir)) continue;

                // Each appmanifest_<id>.acf describes one installed app; only the top of the
                // steamapps folder holds them.
                foreach (var manifestFile in Directory.EnumerateFiles(steamAppsDir, "appmanifest_*.acf"))
                {
                    try
                    {
                        var content = File.ReadAllText(manifestFile);
                        // Match returns the first "name" key in the file, which is taken as the
                        // game's title.
                        var nameMatch = System.Text.RegularExpressions.Regex.Match(content, @"""name""\s+""([^""]+)""");
                        var installDirMatch = System.Text.RegularExpressions.Regex.Match(content, @"""installdir""\s+""([^""]+)""");

                        if (!nameMatch.Success || !installDirMatch.Success) continue;

                        var gameName = nameMatch.Groups[1].Value;
                        var installDir = installDirMatch.Groups[1].Value;
                        // Games install under steamapps\common\<installdir>; a manifest whose
                        // folder is missing, e.g. an unfinished download, is skipped.
                        var gameFolder = Path.Combine(steamAppsDir, "common", installDir);

                        if (!Directory.Exists(gameFolder)) continue;

                        // Find the main game executable in the game folder (top-level only)
                        var exePath = FindMainExecutable(gameFolder, gameName);
                        if (exePath == null) continue;

                        if (!results.ContainsKey(exePath))
                        {
                            results[exePath] = new InstalledAppInfo
                            {
                                DisplayName = gameName,
                                ExecutablePath = exePath,
                            };
                        }
                    }
                    catch
                    {
                        // Skip malformed manifests
                    }
                }
            }
        }
        catch
        {
            // Silently skip if Steam scan fails
        }
    }

    /// <summary>
    /// Picks one executable for a game folder in three stages: a single filtered top-level exe, the
    /// best name match among several, and otherwise the largest exe in the first listed subfolder
    /// that has any; returns null when all fail.
    /// </summary>
    private static string? FindMainExecutable(string gameFolder, string gameName)
    {
        // The filter also drops names containing "launch", so "GameLauncher.exe" is never chosen
        // here.
        var exeFiles = Directory.EnumerateFiles(gameFolder, "*.exe", SearchOption.TopDirectoryOnly)
            .Where(f =>
            {
                var name = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                return !name.Contains("unins") && !name.Contains("setup") &&
                       !name.Contains("redist") && !name.Contains("crash") &&
                       !name.Contains("report") && !name.Contains("launch") &&
                       !name.Contains("updater") && !name.Contains("dotnet") &&
                       !name.Contains("vc_redist") && !name.Contains("dxsetup") && !name.Contains("directx") &&
                       !name.Contains("vcredist");
            })
            .ToList();

        if (exeFiles.Count == 1)
        {
            // Only one acceptable exe — safe to use
            return exeFiles[0];
        }

        // Scoring follows the same scheme as the registry scan: names are reduced to letters and
        // digits, containment in either direction scores 100, and size breaks ties.
        if (exeFiles.Count > 1)
        {
            // Pick the one that best matches the game name
            var cleanName = System.Text.RegularExpressions.Regex.Replace(gameName, @"[^a-zA-Z0-9]", "").ToLowerInvariant();
            return exeFiles
                .OrderByDescending(f =>
                {
                    // Lower-casing before removal means [^a-z0-9] keeps the same characters as the
                    // case-insensitive cleaning of the game name.
                    var fn = System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(f).ToLowerInvariant(), @"[^a-z0-9]", "");
                    if (fn.Contains(cleanName) || cleanName.Contains(fn))
                        return 100;
                    return 0;
                })
                .ThenByDescending(f => new FileInfo(f).Length) // tie-break: largest file
                .First();
        }

        // Fallback: Check "bin" or "Binaries" or "x64" subfolders (common in modern Unreal/Unity games)
        foreach (var subFolder in new[] { "bin", "Binaries", "Win64", "x64", "Bin64", "game", "Game" })
        {
            var subDir = Path.Combine(gameFolder, subFolder);
            if (!Directory.Exists(subDir))
                continue;

            var subExes = Directory.EnumerateFiles(subDir, "*.exe", SearchOption.TopDirectoryOnly)
                .Where(f =>
                {
                    var name = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                    return !name.Contains("unins") && !name.Contains("setup") &&
                           !name.Contains("redist") && !name.Contains("crash");
                })
                .ToList();

            // The first subfolder with at least one acceptable exe ends the search, and later
            // subfolders are never examined.
            if (subExes.Count >= 1)
            {
                // Prefer largest size in subfolders
                return subExes.OrderByDescending(f => new FileInfo(f).Length).First();
            }
        }

        // Returning null makes the caller skip this game entirely.
        return null;
    }

    // ==========================================
    // XBOX GAME PASS APPS SCAN
    // ==========================================
    private static void ScanXboxGamePassApps(Dictionary<string, InstalledAppInfo> results)
    {
        // Searches the root of every ready fixed drive for an XboxGames folder and takes the
        // largest filtered executable from each game's Content folder.
        try
        {
            // Enumerate all logical drives and check for an XboxGames folder at root (like C:\XboxGames or D:\XboxGames)
            var drives = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed);

            var xboxFolders = new List<string>();
            foreach (var drive in drives)
            {
                string rootPath = drive.RootDirectory.FullName;
                string xboxGamesPath = Path.Combine(rootPath, "XboxGames");

                if (Directory.Exists(xboxGamesPath))
                {
                    xboxFolders.Add(xboxGamesPath);
                }
            }

            // With no XboxGames folder on any drive, there is nothing to enumerate.
            if (xboxFolders.Count == 0) return;

            foreach (var xboxFolder in xboxFolders)
            {
                // Enumerate all subdirectories inside XboxGames (these are individual app folders)
                foreach (var appFolder in Directory.EnumerateDirectories(xboxFolder))
                {
                    try
                    {
                        // App folders without a Content subfolder are skipped.
                        string contentFolder = Path.Combine(appFolder, "Content");
                        if (!Directory.Exists(contentFolder)) continue;

                        // Default application name from folder
                        string displayName = Path.GetFileName(appFolder);

                        // Resolve App Display Name from AppxManifest.xml if available
                        string manifestPath = Path.Combine(contentFolder, "appxmanifest.xml");
                        if (File.Exists(manifestPath))
                        {
                            // A manifest that cannot be parsed throws, and the per-folder catch
                            // below skips that whole app, not just its name.
                            var xmlDoc = System.Xml.Linq.XDocument.Load(manifestPath);
                            // Manifest elements sit in the root's default namespace, so both
                            // lookups below must be qualified with it or they find nothing.
                            var ns = xmlDoc.Root?.GetDefaultNamespace() ?? System.Xml.Linq.XNamespace.None;
                            var propsNode = xmlDoc.Root?.Element(ns + "Properties");
                            string? xmlDisplayName = propsNode?.Element(ns + "DisplayName")?.Value;

                            // Skip resource references like "ms-resource:..."
                            if (!string.IsNullOrWhiteSpace(xmlDisplayName) && !xmlDisplayName.StartsWith("ms-resource:"))
                            {
                                displayName = xmlDisplayName;
                            }
                        }

                        // Find executables inside the Content folder (crucial: these are organized flat inside Content)
                        var exeCandidates = Directory.EnumerateFiles(contentFolder, "*.exe", SearchOption.TopDirectoryOnly)
                            .Where(f =>
                            {
                                var fileName = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                                return !fileName.Contains("gamelaunchhelper") &&
                                       !fileName.Contains("unins") &&
                                       !fileName.Contains("setup") &&
                                       !fileName.Contains("redist") &&
                                       !fileName.Contains("crash") &&
                                       !fileName.Contains("report") &&
                                       !fileName.Contains("updater") &&
                                       !fileName.Contains("vc_redist") &&
                                       !fileName.Contains("dxsetup") &&
                                       !fileName.Contains("vcredist") &&
                                       !fileName.Contains("dotnet");
                            })
                            .ToList();

                        // An app whose Content folder holds no acceptable exe is not listed.
                        if (exeCandidates.Count == 0) continue;

                        // Pick the main executable (largest by size — Xbox games are processed/installed full-size files)
                        string mainExe = exeCandidates.OrderByDescending(f => new FileInfo(f).Length).First();

                        // Add to results if not duplicated
                        if (!results.ContainsKey(mainExe))
                        {
                            // An executable already found by an earlier scanner keeps that
                            // scanner's display name.
                            results[mainExe] = new InstalledAppInfo
                            {
                                DisplayName = displayName,
                                ExecutablePath = mainExe
                            };
                        }
                    }
                    catch
                    {
                        // Skip failed subdirectories
                    }
                }
            }
        }
        catch
        {
            // Silently skip if Xbox scan fails
        }
    }
}
