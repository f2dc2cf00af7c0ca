/*
 * Copies the app's database, its document folders and its photo folder between the local paths and
 * the OneDrive paths given by AppPaths, in both directions, and reports file and folder status for
 * display. Each public sync or restore method first checks that OneDrive is available and that the
 * path it needs is set. It then runs the blocking file work inside Task.Run and turns any
 * exception from that work into a failed SyncResult instead of letting it propagate. All folder
 * transfers go through MirrorDirectory, which recurses into subfolders and uses ShouldCopy's
 * last-write-time test, so it adds and overwrites files but never deletes any. The Get…Info
 * methods only read metadata, and FormatSize turns byte counts into readable sizes.
 */
using CyroTec.Helpers;

namespace CyroTec.Services;

/// <summary>
/// Backs up and restores the app's data to/from a OneDrive-synced folder.
/// </summary>
public static class OneDriveSyncService
{
    // ── Database ─────────────────────────────────────────────────────

    /// <summary>Copies the local events.db to OneDrive. Overwrites if already there.</summary>
    public static async Task<SyncResult> SyncDatabaseToOneDriveAsync()
    {
        // The null test matters because OneDriveSyncFolder is passed straight to
        // Directory.CreateDirectory below.
        if (!AppPaths.IsOneDriveAvailable || AppPaths.OneDriveSyncFolder == null)
            return new SyncResult(false, 0, "OneDrive folder not detected.");

        // This check sits outside the try so that a missing source gives its own message instead
        // of the text of a copy exception.
        if (!File.Exists(AppPaths.DatabasePath))
            return new SyncResult(false, 0, "Local database not found.");

        try
        {
            Directory.CreateDirectory(AppPaths.OneDriveSyncFolder);
            // overwrite: true replaces any earlier copy, so the OneDrive folder holds only the
            // latest database.
            await Task.Run(() => File.Copy(AppPaths.DatabasePath, AppPaths.OneDriveDatabasePath, overwrite: true));

            // The size is read from the copied file, so the message reports what actually landed
            // in OneDrive.
            var fileInfo = new FileInfo(AppPaths.OneDriveDatabasePath);
            return new SyncResult(true, 1,
                $"Database synced to OneDrive ({FormatSize(fileInfo.Length)}).");
        }
        catch (Exception ex)
        {
            return new SyncResult(false, 0, $"Database sync failed: {ex.Message}");
        }
    }

    /// <summary>Copies the database from OneDrive back to local. Overwrites local.</summary>
    public static async Task<SyncResult> RestoreDatabaseFromOneDriveAsync()
    {
        // This tests OneDriveDatabasePath rather than the sync folder, because that file is the
        // one read below.
        if (!AppPaths.IsOneDriveAvailable || AppPaths.OneDriveDatabasePath == null)
            return new SyncResult(false, 0, "OneDrive folder not detected.");

        if (!File.Exists(AppPaths.OneDriveDatabasePath))
            return new SyncResult(false, 0, "No database found in OneDrive.");

        try
        {
            // Back up local DB before overwriting.
            if (File.Exists(AppPaths.DatabasePath))
            {
                Directory.CreateDirectory(AppPaths.BackupsFolder);
                // The name carries local time to the second, so successive restores keep separate
                // backups, though two restores within the same second share a name and the later
                // one overwrites the earlier.
                var localBackup = Path.Combine(
                    AppPaths.BackupsFolder,
                    $"events_pre_onedrive_{DateTime.Now:yyyy-MM-dd_HHmmss}.db");
                // The backup must finish before the restore copy runs; if it throws, the catch
                // returns a failure and the local database is left as it was.
                await Task.Run(() => File.Copy(AppPaths.DatabasePath, localBackup, overwrite: true));
            }

            // This is a plain overwrite with no timestamp check, so an older OneDrive copy
            // replaces a newer local one.
            await Task.Run(() => File.Copy(AppPaths.OneDriveDatabasePath, AppPaths.DatabasePath, overwrite: true));
            return new SyncResult(true, 1,
                "Database restored from OneDrive. Please restart the app for full effect.");
        }
        catch (Exception ex)
        {
            return new SyncResult(false, 0, $"Database restore failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A missing file yields DateTime.MinValue and "—" instead of null, so callers can always fill
    /// a display row; IsOneDriveAvailable is not consulted here.
    /// </summary>
    public static FileInfoResult GetOneDriveDatabaseInfo()
    {
        if (AppPaths.OneDriveDatabasePath == null || !File.Exists(AppPaths.OneDriveDatabasePath))
            return new FileInfoResult(Exists: false, SizeBytes: 0, LastModified: DateTime.MinValue, DisplaySize: "—");

        var fi = new FileInfo(AppPaths.OneDriveDatabasePath);
        return new FileInfoResult(Exists: true, SizeBytes: fi.Length, LastModified: fi.LastWriteTime, DisplaySize: FormatSize(fi.Length));
    }

    public static FileInfoResult GetLocalDatabaseInfo()
    {
        if (!File.Exists(AppPaths.DatabasePath))
            return new FileInfoResult(Exists: false, SizeBytes: 0, LastModified: DateTime.MinValue, DisplaySize: "—");

        var fi = new FileInfo(AppPaths.DatabasePath);
        return new FileInfoResult(Exists: true, SizeBytes: fi.Length, LastModified: fi.LastWriteTime, DisplaySize: FormatSize(fi.Length));
    }

    // ── Documents (Documents + Invoices + Exports) ───────────────────

    /// <summary>Mirrors Documents, Invoices and Exports folders to OneDrive. Only copies files that are newer.</summary>
    public static async Task<SyncResult> SyncDocumentsToOneDriveAsync()
    {
        if (!AppPaths.IsOneDriveAvailable || AppPaths.OneDriveSyncFolder == null)
            return new SyncResult(false, 0, "OneDrive folder not detected.");

        try
        {
            // The three mirrors run one after another, and if a later one throws, files already
            // copied stay copied but the result reports failure with a count of 0.
            int total = 0;
            total += await Task.Run(() => MirrorDirectory(AppPaths.DocumentsFolder, AppPaths.OneDriveDocumentsFolder));
            total += await Task.Run(() => MirrorDirectory(AppPaths.InvoicesFolder, AppPaths.OneDriveInvoicesFolder));
            total += await Task.Run(() => MirrorDirectory(AppPaths.ExportsFolder, AppPaths.OneDriveExportsFolder));

            // Success with a total of 0 can mean nothing was newer or that the local folders are
            // absent, because MirrorDirectory returns 0 for a missing source.
            return new SyncResult(true, total,
                total == 0
                    ? "Documents are already up to date in OneDrive."
                    : $"{total} file(s) synced to OneDrive.");
        }
        catch (Exception ex)
        {
            return new SyncResult(false, 0, $"Documents sync failed: {ex.Message}");
        }
    }

    /// <summary>Pulls Documents, Invoices and Exports back from OneDrive. Only copies files that are newer.</summary>
    public static async Task<SyncResult> RestoreDocumentsFromOneDriveAsync()
    {
        if (!AppPaths.IsOneDriveAvailable || AppPaths.OneDriveSyncFolder == null)
            return new SyncResult(false, 0, "OneDrive folder not detected.");

        try
        {
            int total = 0;
            // A missing OneDrive subfolder is skipped, so an empty OneDrive still gives success
            // with 0 files.
            if (AppPaths.OneDriveDocumentsFolder != null && Directory.Exists(AppPaths.OneDriveDocumentsFolder))
                total += await Task.Run(() => MirrorDirectory(AppPaths.OneDriveDocumentsFolder, AppPaths.DocumentsFolder));
            if (AppPaths.OneDriveInvoicesFolder != null && Directory.Exists(AppPaths.OneDriveInvoicesFolder))
                total += await Task.Run(() => MirrorDirectory(AppPaths.OneDriveInvoicesFolder, AppPaths.InvoicesFolder));
            if (AppPaths.OneDriveExportsFolder != null && Directory.Exists(AppPaths.OneDriveExportsFolder))
                total += await Task.Run(() => MirrorDirectory(AppPaths.OneDriveExportsFolder, AppPaths.ExportsFolder));

            return new SyncResult(true, total,
                total == 0
                    ? "Local documents are already up to date."
                    : $"{total} file(s) pulled from OneDrive.");
        }
        catch (Exception ex)
        {
            return new SyncResult(false, 0, $"Documents restore failed: {ex.Message}");
        }
    }

    /// <summary>
    /// All three folders are merged into one count and one newest time.
    /// </summary>
    public static FolderInfoResult GetOneDriveDocumentsInfo()
        => GetFolderInfo(AppPaths.OneDriveDocumentsFolder, AppPaths.OneDriveInvoicesFolder, AppPaths.OneDriveExportsFolder);

    public static FolderInfoResult GetLocalDocumentsInfo()
        => GetFolderInfo(AppPaths.DocumentsFolder, AppPaths.InvoicesFolder, AppPaths.ExportsFolder);

    // ── Photos (Artiste Photos) ──────────────────────────────────────

    public static async Task<SyncResult> SyncPhotosToOneDriveAsync()
    {
        if (!AppPaths.IsOneDriveAvailable || AppPaths.OneDrivePhotosFolder == null)
            return new SyncResult(false, 0, "OneDrive folder not detected.");

        try
        {
            int copied = await Task.Run(() => MirrorDirectory(AppPaths.ArtistePhotosFolder, AppPaths.OneDrivePhotosFolder));
            return new SyncResult(true, copied,
                copied == 0
                    ? "Photos are already up to date in OneDrive."
                    : $"{copied} photo(s) synced to OneDrive.");
        }
        catch (Exception ex)
        {
            return new SyncResult(false, 0, $"Photo sync failed: {ex.Message}");
        }
    }

    public static async Task<SyncResult> RestorePhotosFromOneDriveAsync()
    {
        if (!AppPaths.IsOneDriveAvailable || AppPaths.OneDrivePhotosFolder == null)
            return new SyncResult(false, 0, "OneDrive folder not detected.");

        // Unlike the documents restore, a missing OneDrive photo folder is reported as a failure
        // rather than as success with 0.
        if (!Directory.Exists(AppPaths.OneDrivePhotosFolder))
            return new SyncResult(false, 0, "No photos found in OneDrive.");

        try
        {
            int copied = await Task.Run(() => MirrorDirectory(AppPaths.OneDrivePhotosFolder, AppPaths.ArtistePhotosFolder));
            return new SyncResult(true, copied,
                copied == 0
                    ? "Local photos are already up to date."
                    : $"{copied} photo(s) pulled from OneDrive.");
        }
        catch (Exception ex)
        {
            return new SyncResult(false, 0, $"Photo restore failed: {ex.Message}");
        }
    }

    public static FolderInfoResult GetOneDrivePhotosInfo()
        => GetFolderInfo(AppPaths.OneDrivePhotosFolder);

    public static FolderInfoResult GetLocalPhotosInfo()
        => GetFolderInfo(AppPaths.ArtistePhotosFolder);

    // ── Shared helpers ───────────────────────────────────────────────

    /// <summary>
    /// Recursively mirrors source to destination, copying only files that are newer
    /// (or don't exist in destination). Returns the number of files copied.
    /// </summary>
    private static int MirrorDirectory(string? sourceDir, string destDir)
    {
        // A missing source counts as nothing to copy instead of an error.
        if (sourceDir == null || !Directory.Exists(sourceDir))
            return 0;

        // Directory.CreateDirectory builds the whole chain and does nothing when the folder
        // already exists.
        Directory.CreateDirectory(destDir);
        int copied = 0;

        foreach (var srcFile in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(srcFile));
            // The comparison is per file, so only changed or new files cost a copy.
            if (ShouldCopy(srcFile, destFile))
            {
                File.Copy(srcFile, destFile, overwrite: true);
                copied++;
            }
        }

        // Each subfolder level is mirrored into a same-named folder and its count is added in; two
        // top-level copies plus three in a subfolder return 5.
        foreach (var srcSubDir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destDir, Path.GetFileName(srcSubDir));
            copied += MirrorDirectory(srcSubDir, destSubDir);
        }

        return copied;
    }

    private static bool ShouldCopy(string srcFile, string destFile)
    {
        // A file absent from the destination is always copied, whatever its age.
        if (!File.Exists(destFile)) return true;
        // The test is strictly greater and in UTC, so equal times are skipped and a destination
        // file that is newer than its source is never rolled back, in either direction.
        return File.GetLastWriteTimeUtc(srcFile) > File.GetLastWriteTimeUtc(destFile);
    }

    private static FolderInfoResult GetFolderInfo(params string?[] folders)
    {
        int fileCount = 0;
        // This stays null until a file time has been read, which the summary below depends on.
        DateTime? newestFile = null;

        foreach (var folder in folders)
        {
            if (folder == null || !Directory.Exists(folder)) continue;
            try
            {
                // Files are counted before their times are read, so an error while reading times
                // keeps that folder's count but only part of its newest-time scan.
                var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                fileCount += files.Length;
                foreach (var f in files)
                {
                    // Local time is used here because the value is only displayed, unlike the UTC
                    // comparison in ShouldCopy.
                    var modified = File.GetLastWriteTime(f);
                    if (newestFile == null || modified > newestFile)
                        newestFile = modified;
                }
            }
            catch { /* skip unreadable folders */ }
        }

        // Existing but empty folders also report Exists false.
        if (fileCount == 0)
            return new FolderInfoResult(Exists: false, FileCount: 0, NewestFile: null, Summary: "No files");

        // newestFile can still be null with a nonzero count if reading the first timestamp threw,
        // hence this branch.
        var summary = newestFile.HasValue
            ? $"{fileCount} file(s), newest: {newestFile.Value:dd MMM yyyy HH:mm}"
            : $"{fileCount} file(s)";
        return new FolderInfoResult(Exists: true, FileCount: fileCount, NewestFile: newestFile, Summary: summary);
    }

    private static string FormatSize(long bytes)
    {
        // 1536 bytes gives 1536 / 1024.0 = 1.5, shown as "1.5 KB" with culture-dependent
        // separators; 1048576 bytes gives "1.0 MB".
        if (bytes < 1024)            return $"{bytes} B";
        if (bytes < 1024 * 1024)     return $"{bytes / 1024.0:N1} KB";
        return $"{bytes / (1024.0 * 1024.0):N1} MB";
    }

    /// <summary>
    /// FilesCopied is 0 for every failure, and it is 1 for a successful database copy.
    /// </summary>
    public record SyncResult(bool Success, int FilesCopied, string Message);
    public record FileInfoResult(bool Exists, long SizeBytes, DateTime LastModified, string DisplaySize);
    public record FolderInfoResult(bool Exists, int FileCount, DateTime? NewestFile, string Summary);
}
