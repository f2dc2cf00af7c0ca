/*
 * Builds every file and folder location the app uses and runs the startup steps that act on those
 * locations. The fixed paths are computed once, when the type is first used, under local app data,
 * the user's Documents folder or the app's base directory. The OneDrive paths all derive from a
 * root that can change at runtime, and each one is null while that root is null.
 * ApplyPendingRestoreIfAny must run before the database is opened, because it copies over the
 * database file that WritePendingRestore named. Folder getters for bands, venues and photos create
 * their folders when called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyroTec.Helpers;

public static class AppPaths
{
    /// <summary>
    /// This name is the last segment of DataFolder and InvoicesFolder, and of OneDriveSyncFolder,
    /// which every OneDrive path builds on.
    /// </summary>
    private const string AppFolderName = "nortatra";

    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppFolderName);

    /// <summary>
    /// Invoices go under the user's Documents folder, not DataFolder, so the Backups, Documents and
    /// other subfolders of DataFolder do not contain them.
    /// </summary>
    public static string InvoicesFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        AppFolderName, 
        "Invoices");

    public static string BackupsFolder { get; } = Path.Combine(DataFolder, "Backups");
    public static string DocumentsFolder { get; } = Path.Combine(DataFolder, "Documents");
    public static string ArtisteDocumentsFolder { get; } = Path.Combine(DataFolder, "Documents", "Artistes");
    public static string VenueDocumentsFolder { get; } = Path.Combine(DataFolder, "Documents", "Venues");
    /// <summary>
    /// Photos are stored under the app's base directory rather than the per-user DataFolder, so
    /// every photo helper below reads and writes beside the executable.
    /// </summary>
    public static string ArtistePhotosFolder { get; } = Path.Combine(AppContext.BaseDirectory, "Assets", "Artiste photos");
    public static string PostersFolder { get; } = Path.Combine(DataFolder, "Posters");
    public static string ExportsFolder { get; } = Path.Combine(DataFolder, "Exports");
    public static string GoogleTokensFolder { get; } = Path.Combine(DataFolder, "google-tokens");
    public static string BrandingFolder { get; } = Path.Combine(DataFolder, "Branding");
    public static string DatabasePath { get; } = Path.Combine(DataFolder, "events.db");
    public static string DatabaseFolder => DataFolder;
    public static string PendingRestorePath { get; } = Path.Combine(DataFolder, "restore_pending.txt");
    public static string SmtpConfigPath { get; } = Path.Combine(DataFolder, "smtp.cfg");
    public static string ThemeConfigPath { get; } = Path.Combine(DataFolder, "theme.cfg");
    public static string GoogleConfigPath { get; } = Path.Combine(DataFolder, "google.cfg");
    public static string TwilioConfigPath { get; } = Path.Combine(DataFolder, "twilio.cfg");
    public static string WorkspacesConfigPath { get; } = Path.Combine(DataFolder, "workspaces.json");
    public static string AgentConfigPath { get; } = Path.Combine(DataFolder, "agent.cfg");
    public static string EncryptionKeyPath { get; } = Path.Combine(DataFolder, "encryption.key");

    /// <summary>
    /// MigrateFromLegacyIfNeeded reads this roaming-profile folder, which sits apart from the local
    /// DataFolder.
    /// </summary>
    public static string LegacyDataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyroTec");

    /// <summary>Root OneDrive folder (e.g. C:\Users\...\OneDrive). Null if OneDrive is not installed. Mutable at runtime.</summary>
    public static string? OneDriveFolder { get; private set; } = DetectOneDriveFolder();

    public const string OneDriveUnavailableMessage = "OneDrive folder not detected.";

    /// <summary>
    /// This reads the current OneDriveFolder, so a change made through SetOneDriveFolder shows here
    /// at once.
    /// </summary>
    public static bool IsOneDriveAvailable => OneDriveFolder != null;

    /// <summary>OneDrive\nortatra — Word documents and other sync folders (e.g. Invoices) live here.</summary>
    public static string? OneDriveSyncFolder =>
        OneDriveFolder == null ? null : Path.Combine(OneDriveFolder, AppFolderName);

    /// <summary>events.db path that syncs via OneDrive. Null if OneDrive is not installed.</summary>
    public static string? OneDriveDatabasePath =>
        OneDriveSyncFolder == null ? null : Path.Combine(OneDriveSyncFolder, "events.db");

    /// <summary>OneDrive\nortatra\Documents — contract Word files kept in sync.</summary>
    public static string? OneDriveDocumentsFolder =>
        OneDriveSyncFolder == null ? null : Path.Combine(OneDriveSyncFolder, "Documents");

    /// <summary>OneDrive\nortatra\Invoices — next to events.db/Documents, synced across devices.</summary>
    public static string? OneDriveInvoicesFolder =>
        OneDriveSyncFolder == null ? null : Path.Combine(OneDriveSyncFolder, "Invoices");

    /// <summary>OneDrive\nortatra\Exports</summary>
    public static string? OneDriveExportsFolder =>
        OneDriveSyncFolder == null ? null : Path.Combine(OneDriveSyncFolder, "Exports");

    /// <summary>OneDrive\nortatra\Photos</summary>
    public static string? OneDrivePhotosFolder =>
        OneDriveSyncFolder == null ? null : Path.Combine(OneDriveSyncFolder, "Photos");

    /// <summary>Override the detected OneDrive root path at runtime (e.g. from Settings).</summary>
    public static void SetOneDriveFolder(string? path)
    {
        // A path that does not exist is stored as null, which turns off every OneDrive path
        // instead of pointing them at a missing folder.
        OneDriveFolder = path != null && System.IO.Directory.Exists(path) ? path : null;
    }

    private static string? DetectOneDriveFolder()
    {
        // The lookup order is the OneDriveConsumer variable, then the OneDrive variable, then
        // UserProfile\OneDrive, and each candidate is used only if it exists as a directory.
        var env = Environment.GetEnvironmentVariable("OneDriveConsumer");
        if (!string.IsNullOrEmpty(env) && Directory.Exists(env)) return env;

        env = Environment.GetEnvironmentVariable("OneDrive");
        if (!string.IsNullOrEmpty(env) && Directory.Exists(env)) return env;

        var fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive");
        return Directory.Exists(fallback) ? fallback : null;
    }

    /// <summary>
    /// CreateDirectory does nothing for folders that already exist, so this can run at every start.
    /// The photo folders and OneDrive folders are not created here.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(DataFolder);
        Directory.CreateDirectory(BackupsFolder);
        Directory.CreateDirectory(DocumentsFolder);
        Directory.CreateDirectory(ArtisteDocumentsFolder);
        Directory.CreateDirectory(VenueDocumentsFolder);
        Directory.CreateDirectory(ExportsFolder);
        Directory.CreateDirectory(GoogleTokensFolder);
        Directory.CreateDirectory(InvoicesFolder);
        Directory.CreateDirectory(PostersFolder);
        Directory.CreateDirectory(BrandingFolder);
    }

    /// <summary>Per-band document folder: Documents/Artistes/{bandId}/</summary>
    public static string GetBandDocumentsFolder(int bandId)
    {
        // The folder is named by the numeric id, so bandId 42 gives Documents\Artistes\42. It is
        // created on every call, and an existing folder is left unchanged.
        var dir = Path.Combine(ArtisteDocumentsFolder, bandId.ToString());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Per-venue document folder: Documents/Venues/{venueId}/</summary>
    public static string GetVenueDocumentsFolder(int venueId)
    {
        var dir = Path.Combine(VenueDocumentsFolder, venueId.ToString());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Per-band photo folder in Assets (e.g. Assets/Artiste photos/{artisteName}/). Creates it if needed.</summary>
    public static string GetBandPhotoFolder(string artisteName)
    {
        // Sanitizing turns "AC/DC" into "ACDC", so one name maps to a single folder directly under
        // ArtistePhotosFolder.
        var safeName = SanitizeName(artisteName);
        var dir = Path.Combine(ArtistePhotosFolder, safeName);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>First image in the band photo folder (for slide view main photo).</summary>
    public static string? GetBandPhotoPath(string artisteName)
    {
        // Unlike GetBandPhotoFolder, this lookup creates nothing, so asking for a missing band
        // leaves no empty folder behind.
        var folder = Path.Combine(ArtistePhotosFolder, SanitizeName(artisteName));
        if (!Directory.Exists(folder)) return null;
        // The array order sets the priority: a .png is returned only when the folder holds no
        // .jpg. The search does not look inside the Alts subfolder.
        var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
        foreach (var ext in imageExtensions)
        {
            var path = Directory.GetFiles(folder, "*" + ext).FirstOrDefault();
            if (path != null) return path;
        }
        return null;
    }

    /// <summary>Alts subfolder within a band's photo folder (e.g. Assets/Artiste photos/{artisteName}/Alts/).</summary>
    public static string GetBandPhotoAltsFolder(string artisteName)
    {
        var dir = Path.Combine(ArtistePhotosFolder, SanitizeName(artisteName), "Alts");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Alt photos in the band's Alts subfolder (for slide view thumbnails).</summary>
    public static List<string> GetBandAltPhotoPaths(string artisteName)
    {
        var altsFolder = Path.Combine(ArtistePhotosFolder, SanitizeName(artisteName), "Alts");
        // A band with no Alts folder gets an empty list instead of an error.
        if (!Directory.Exists(altsFolder)) return [];
        // The extension test ignores case, so "Shot.JPG" passes. Sorting ignores case too, so
        // "a.jpg" comes before "B.png".
        var imageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
        return Directory.GetFiles(altsFolder)
            .Where(f => imageExtensions.Contains(Path.GetExtension(f)))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Records a database copy to put in place of targetDbPath at the next start.</summary>
    public static void WritePendingRestore(string pendingDbPath, string targetDbPath)
    {
        // The marker holds two lines, source copy first and target second.
        // ApplyPendingRestoreIfAny reads them back in that order.
        File.WriteAllLines(PendingRestorePath, new[] { pendingDbPath, targetDbPath });
    }

    /// <summary>
    /// Puts a recorded restore in place; called at start, before the database is opened.
    /// </summary>
    public static void ApplyPendingRestoreIfAny()
    {
        if (!File.Exists(PendingRestorePath)) return;
        var lines = File.ReadAllLines(PendingRestorePath);
        // A marker with fewer than two lines or a missing source copy is not applied. The marker
        // is still deleted below, so it is not retried at every start.
        if (lines.Length >= 2 && File.Exists(lines[0]))
        {
            File.Copy(lines[0], lines[1], overwrite: true);
            // The old database's write-ahead log must not be replayed onto the restored file.
            File.Delete(lines[1] + "-wal");
            File.Delete(lines[1] + "-shm");
            // The pending copy is removed only after it has been copied onto the target.
            File.Delete(lines[0]);
        }
        // The marker is removed in every case, so a restore is applied at most once.
        File.Delete(PendingRestorePath);
    }

    /// <summary>
    /// The migration copies the legacy data once and never overwrites existing files. Any exception
    /// stops it quietly, which can leave a partial copy.
    /// </summary>
    public static void MigrateFromLegacyIfNeeded()
    {
        try
        {
            if (!AppFolderName.Equals("pelrotra", StringComparison.OrdinalIgnoreCase)) return;

            var oldDb = Path.Combine(LegacyDataFolder, "events.db");
            // Migration is skipped when there is no legacy database or when a current database
            // already exists, so current data is never replaced.
            if (!File.Exists(oldDb) || File.Exists(DatabasePath)) return;

            foreach (var file in Directory.GetFiles(LegacyDataFolder))
            {
                // Top-level files are copied only when the destination has no file of that name.
                var dest = Path.Combine(DataFolder, Path.GetFileName(file));
                if (!File.Exists(dest))
                    File.Copy(file, dest);
            }

            // Each legacy subfolder is merged into a folder of the same name under DataFolder.
            foreach (var src in Directory.GetDirectories(LegacyDataFolder))
            {
                var name = Path.GetFileName(src);
                var dest = Path.Combine(DataFolder, name);
                CopyDirectoryRecursive(src, dest);
            }
        }
        catch (Exception)
        {
            // Best effort — app still runs on fresh data folder
        }
    }

    /// <summary>
    /// This puts a desktop link to BackupsFolder. A failure here does not stop startup.
    /// </summary>
    public static void CreateDesktopShortcutsIfNeeded()
    {
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            CreateShortcut(
                Path.Combine(desktop, "NAM Backups.lnk"),
                BackupsFolder,
                "Events Management Database — Backups folder");
        }
        catch (Exception)
        {
            // Shortcut creation optional
        }
    }

    /// <summary>
    /// For example, "  AC/DC " is trimmed to "AC/DC", and removing "/" gives "ACDC". A name such as
    /// "///" is emptied, so it becomes "_".
    /// </summary>
    internal static string SanitizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "_";
        var sanitized = name.Trim()
            .Replace("/", "")
            .Replace("\\", "")
            .Replace("..", "");
        foreach (var c in Path.GetInvalidFileNameChars())
            sanitized = sanitized.Replace(c.ToString(), "");
        return string.IsNullOrWhiteSpace(sanitized) ? "_" : sanitized;
    }

    /// <summary>
    /// The copy merges rather than replaces: it creates missing folders, skips files that already
    /// exist and recurses into each subfolder.
    /// </summary>
    private static void CopyDirectoryRecursive(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var dest = Path.Combine(destDir, Path.GetFileName(file));
            if (!File.Exists(dest))
                File.Copy(file, dest);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var name = Path.GetFileName(dir);
            CopyDirectoryRecursive(dir, Path.Combine(destDir, name));
        }
    }

    /// <summary>
    /// An existing shortcut is left alone. When the WScript.Shell COM class is unavailable, the
    /// method returns without creating anything.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetFolder, string description)
    {
        if (File.Exists(shortcutPath))
            return;

        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type == null) return;

        dynamic? shell = null;
        try
        {
            // The shell object is created through late binding with dynamic. The finally block
            // releases it, whether or not the shortcut is saved.
            shell = Activator.CreateInstance(type);
            if (shell == null)
                return;

            dynamic link = shell.CreateShortcut(shortcutPath);
            link.TargetPath = targetFolder;
            link.Description = description;
            link.Save();
        }
        finally
        {
            if (shell != null)
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

}
