/*
 * Resolves the machine-wide data directory under the common application data folder and, on the
 * first call to EnsureDataDirectory, creates it, replaces its permissions and copies settings and
 * profiles over from the per-user legacy folder. EnsureDataDirectory runs these steps in order
 * under one lock. The permission step and the migration step each sit in their own try, so a
 * failure in one is logged and does not stop the other. Log files stay under the per-user folder
 * and are not moved.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Serilog;

namespace SimSwitch.Core;

public static class AppPaths
{
    /// <summary>
    /// Guards both _ensured and the whole bootstrap, so two concurrent first callers cannot both
    /// apply permissions or both run the migration.
    /// </summary>
    private static readonly object EnsureLock = new();

    // All persistent app data (settings, profiles, active-profile) lives under
    // C:\ProgramData\SimSwitch. The old %APPDATA%\SimSwitch location is only read once,
    // to migrate existing installs (see EnsureDataDirectory).
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SimSwitch");

    // Legacy per-user data directory (pre-ProgramData). Only used for one-time migration.
    public static string LegacyDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SimSwitch");

    // Logs intentionally live alongside the legacy settings location so existing log paths/users don't break.
    public static string LogDirectory { get; } = Path.Combine(LegacyDataDirectory, "Logs");

    /// <summary>
    /// These names serve two purposes: they decide whether a directory already holds data, and they
    /// pick which files get copied during migration.
    /// </summary>
    public const string SettingsFileName = "settings.json";
    public const string ActiveProfileFileName = "active-profile.json";
    public const string ProfilesFolderName = "Profiles";

    /// <summary>
    /// Set only after both steps finish. If CreateDirectory throws, the exception leaves the lock
    /// with this still false, so the next call retries from the start.
    /// </summary>
    private static bool _ensured;

    /// <summary>
    /// One-time bootstrap for the shared data directory. Safe to call repeatedly
    /// (subsequent calls are no-ops) and safe under concurrent callers.
    /// </summary>
    public static void EnsureDataDirectory()
    {
        lock (EnsureLock)
        {
            if (_ensured)
            {
                return;
            }

            var logger = Log.ForContext(typeof(AppPaths));

            // Left outside any try on purpose. If the directory cannot be created, the caller gets
            // the exception, because the later steps would fail without it anyway.
            Directory.CreateDirectory(DataDirectory);

            try
            {
                ApplyDataDirectoryAcl();
                logger.Information("Data directory ACL applied: {Dir}", DataDirectory);
            }
            catch (Exception ex)
            {
                // On failure the directory keeps whatever permissions it already had, and
                // migration still runs.
                logger.Warning(ex, "Failed to apply ACL to data directory {Dir}", DataDirectory);
            }

            try
            {
                MigrateLegacyData(logger);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to migrate settings/profiles from {Legacy} to {Dir}",
                    LegacyDataDirectory, DataDirectory);
            }

            // Reached even when the permission or migration step failed, so neither step is
            // retried again in this process.
            _ensured = true;
        }
    }

    // Protected DACL, inheritance broken:
    //  Administrators + SYSTEM:  Full  (CI|OI)
    //  Users (SID S-1-5-32-545):  ReadAndExecute (CI|OI)
    private static void ApplyDataDirectoryAcl()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        const InheritanceFlags containerObject =
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        var security = new DirectorySecurity();
        security.SetOwner(adminSid);
        // Protected with preserveInheritance false, so every entry inherited from the parent
        // folder is dropped. Only the three rules added below apply to the root.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(
            adminSid, FileSystemRights.FullControl,
            containerObject, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            systemSid, FileSystemRights.FullControl,
            containerObject, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            usersSid, FileSystemRights.ReadAndExecute,
            containerObject, PropagationFlags.None, AccessControlType.Allow));

        var root = new DirectoryInfo(DataDirectory);
        // The root is written before its children, so entries that inherit below take the new
        // rules.
        root.SetAccessControl(security);

        // Walks every existing file and folder at any depth. Each one gets the Administrators
        // owner and has its protection turned off, so it inherits from the root.
        foreach (var entry in root.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            if (entry is DirectoryInfo childDir)
            {
                var childSecurity = new DirectorySecurity();
                childSecurity.SetOwner(adminSid);
                // Non-protected: inherit from the protected root above for children.
                childSecurity.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
                childDir.SetAccessControl(childSecurity);
            }
            else if (entry is FileInfo childFile)
            {
                var childSecurity = new FileSecurity();
                childSecurity.SetOwner(adminSid);
                childSecurity.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
                childFile.SetAccessControl(childSecurity);
            }
        }
    }

    /// <summary>
    /// Copy-only migration. It is skipped when the new directory already has settings.json or any
    /// top-level *.json profile, so a populated directory is never mixed with legacy data. Example:
    /// the new directory is empty and the legacy one holds settings.json plus Profiles/a.json and
    /// Profiles/b.json; the result is three files copied, four if active-profile.json also exists.
    /// </summary>
    private static void MigrateLegacyData(ILogger logger)
    {
        var destinationProfilesDir = Path.Combine(DataDirectory, ProfilesFolderName);

        // Only the settings file and profile JSON count as data. An active-profile.json on its own
        // does not block migration.
        var destinationAlreadyHasData =
            File.Exists(Path.Combine(DataDirectory, SettingsFileName)) ||
            (Directory.Exists(destinationProfilesDir) &&
             Directory.EnumerateFiles(destinationProfilesDir, "*.json").Any());

        if (destinationAlreadyHasData)
        {
            logger.Debug("Data directory already populated; skipping legacy migration");
            return;
        }

        if (!Directory.Exists(LegacyDataDirectory))
        {
            logger.Debug("No legacy data directory at {Legacy}; nothing to migrate", LegacyDataDirectory);
            return;
        }

        var legacyProfilesDir = Path.Combine(LegacyDataDirectory, ProfilesFolderName);
        // Uses the same test on the legacy side. A legacy folder holding only Logs or only
        // active-profile.json counts as having nothing to migrate.
        var legacyHasData =
            File.Exists(Path.Combine(LegacyDataDirectory, SettingsFileName)) ||
            (Directory.Exists(legacyProfilesDir) &&
             Directory.EnumerateFiles(legacyProfilesDir, "*.json").Any());

        if (!legacyHasData)
        {
            logger.Debug("Legacy data directory has no settings/profiles; nothing to migrate");
            return;
        }

        logger.Information("Migrating settings and profiles from {Legacy} to {Dir} (copy only; originals kept)",
            LegacyDataDirectory, DataDirectory);

        // Counts only successful copies, for the final log line.
        var filesCopied = 0;

        // Root-level data files only; Logs intentionally stays at the legacy location.
        foreach (var fileName in new[] { SettingsFileName, ActiveProfileFileName })
        {
            var source = Path.Combine(LegacyDataDirectory, fileName);
            // Both the existence check and overwrite:false keep an existing destination file from
            // ever being replaced. A failed copy is logged and the loop moves on to the next file.
            if (File.Exists(source) && !File.Exists(Path.Combine(DataDirectory, fileName)))
            {
                try
                {
                    File.Copy(source, Path.Combine(DataDirectory, fileName), overwrite: false);
                    filesCopied++;
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "Failed to migrate {File}", source);
                }
            }
        }

        // Copies only top-level *.json files. Subfolders and other file types in Profiles are not
        // migrated.
        if (Directory.Exists(legacyProfilesDir))
        {
            Directory.CreateDirectory(destinationProfilesDir);
            foreach (var profileFile in Directory.EnumerateFiles(legacyProfilesDir, "*.json"))
            {
                var destFile = Path.Combine(destinationProfilesDir, Path.GetFileName(profileFile));
                if (!File.Exists(destFile))
                {
                    try
                    {
                        File.Copy(profileFile, destFile, overwrite: false);
                        filesCopied++;
                    }
                    catch (Exception ex)
                    {
                        logger.Warning(ex, "Failed to migrate profile file {File}", profileFile);
                    }
                }
            }
        }

        logger.Information("Legacy migration complete: {Count} file(s) copied", filesCopied);
    }
}
