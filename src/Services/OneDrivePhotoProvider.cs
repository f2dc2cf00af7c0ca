/*
 * Copies artiste photos between the local artiste photos folder and a OneDrive folder on disk,
 * using plain file copies rather than any network API. Single-photo calls map an artiste name to a
 * subfolder under AppPaths.OneDrivePhotosFolder, with an "Alts" child for alternate photos. Bulk
 * sync and restore both go through one recursive mirror that copies a file only when the target is
 * missing or older. Public operations check IsAvailable first and turn exceptions into false, null
 * or an error string instead of throwing.
 */
using CyroTec.Helpers;

namespace CyroTec.Services;

/// <summary>
/// OneDrive photo provider.
/// 
/// Sync: mirrors the local artiste photos folder → the OneDrive photos folder.
/// Restore: mirrors the OneDrive photos folder → the local artiste photos folder.
/// 
/// Uses newer-file-wins (by last write timestamp).
/// </summary>
public class OneDrivePhotoProvider : ICloudPhotoProvider
{
    /// <summary>
    /// The set is case-insensitive, so ".JPG" also matches. It serves as search patterns in
    /// FindFirstImage and as a filter in GetFolderInfo.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"
    };

    public string ProviderId => "OneDrive";
    public string DisplayName => "OneDrive";

    /// <summary>
    /// Both conditions are required, so methods that check IsAvailable first can use
    /// OneDrivePhotosFolder with the null-forgiving operator.
    /// </summary>
    public bool IsAvailable => AppPaths.IsOneDriveAvailable && AppPaths.OneDrivePhotosFolder != null;

    // ---- Upload (sync to cloud) ----

    public async Task<bool> UploadPhotoAsync(string artisteName, string localFilePath, bool isAlt = false)
    {
        // A missing source file gives false before any cloud folder is created.
        if (!IsAvailable || !File.Exists(localFilePath)) return false;

        try
        {
            var cloudDir = GetCloudFolder(artisteName, isAlt);
            // This creates the artiste folder and its Alts child if needed, and does nothing if
            // they already exist.
            Directory.CreateDirectory(cloudDir);
            var destPath = Path.Combine(cloudDir, Path.GetFileName(localFilePath));
            // Because of overwrite: true, a same-named cloud file is always replaced regardless of
            // timestamps, unlike in MirrorDirectory.
            await Task.Run(() => File.Copy(localFilePath, destPath, overwrite: true));
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PhotoSync] Upload failed for {artisteName}: {ex.Message}");
            return false;
        }
    }

    // ---- Download (restore from cloud) ----

    public async Task<string?> DownloadMainPhotoAsync(string artisteName, string localDestFolder)
    {
        if (!IsAvailable) return null;

        try
        {
            var cloudDir = GetCloudFolder(artisteName, isAlt: false);
            if (!Directory.Exists(cloudDir)) return null;

            // Only the main artiste folder is searched and FindFirstImage does not recurse, so
            // photos in Alts are never returned here.
            var cloudPhoto = FindFirstImage(cloudDir);
            if (cloudPhoto == null) return null;

            Directory.CreateDirectory(localDestFolder);
            var destPath = Path.Combine(localDestFolder, Path.GetFileName(cloudPhoto));
            await Task.Run(() => File.Copy(cloudPhoto, destPath, overwrite: true));
            return destPath;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PhotoSync] Download failed for {artisteName}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The check runs synchronously on the caller's thread, and its result is wrapped in an
    /// already-completed task.
    /// </summary>
    public Task<bool> PhotoExistsAsync(string artisteName)
    {
        if (!IsAvailable) return Task.FromResult(false);

        var cloudDir = GetCloudFolder(artisteName, isAlt: false);
        if (!Directory.Exists(cloudDir)) return Task.FromResult(false);

        return Task.FromResult(FindFirstImage(cloudDir) != null);
    }

    public async Task<bool> DeletePhotoAsync(string artisteName, string fileName, bool isAlt = false)
    {
        if (!IsAvailable) return false;

        try
        {
            var cloudDir = GetCloudFolder(artisteName, isAlt);
            var filePath = Path.Combine(cloudDir, fileName);
            // A file that is already absent still returns true, so repeating a delete reports
            // success.
            if (File.Exists(filePath))
            {
                await Task.Run(() => File.Delete(filePath));
            }
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[PhotoSync] Delete failed for {artisteName}/{fileName}: {ex.Message}");
            return false;
        }
    }

    public async Task<(int uploaded, string error)> SyncAllToCloudAsync()
    {
        if (!IsAvailable) return (0, "OneDrive folder not detected.");

        try
        {
            var source = AppPaths.ArtistePhotosFolder;
            var dest = AppPaths.OneDrivePhotosFolder!;
            // This returns 0 without error if the local photos folder does not exist.
            var synced = await Task.Run(() => MirrorDirectory(source, dest));
            return (synced, "");
        }
        catch (Exception ex)
        {
            return (0, $"Photo sync failed: {ex.Message}");
        }
    }

    public async Task<(int downloaded, string error)> SyncAllFromCloudAsync()
    {
        if (!IsAvailable) return (0, "OneDrive folder not detected.");
        // IsAvailable only proves the path is non-null, so existence is checked here to give a
        // more specific message.
        if (!Directory.Exists(AppPaths.OneDrivePhotosFolder))
            return (0, "No photos found in OneDrive.");

        try
        {
            var source = AppPaths.OneDrivePhotosFolder;
            var dest = AppPaths.ArtistePhotosFolder;
            var restored = await Task.Run(() => MirrorDirectory(source, dest));
            return (restored, "");
        }
        catch (Exception ex)
        {
            return (0, $"Photo restore failed: {ex.Message}");
        }
    }

    public (bool available, int fileCount, DateTime? lastSync, string status) GetCloudPhotoInfo()
        => GetFolderInfo(AppPaths.OneDrivePhotosFolder);

    public (bool available, int fileCount, DateTime? lastSync, string status) GetLocalPhotoInfo()
        => GetFolderInfo(AppPaths.ArtistePhotosFolder);

    // ---- Private helpers ----

    private static string GetCloudFolder(string artisteName, bool isAlt)
    {
        // Upload, download, exists and delete all build the path this way, so they only meet in
        // the same folder when SanitizeName gives the same result for the same artiste name.
        var artisteDir = Path.Combine(
            AppPaths.OneDrivePhotosFolder!,
            AppPaths.SanitizeName(artisteName));
        return isAlt ? Path.Combine(artisteDir, "Alts") : artisteDir;
    }

    private static string? FindFirstImage(string folder)
    {
        if (!Directory.Exists(folder)) return null;

        // Extensions are tried in the set's enumeration order, and the first match wins. A folder
        // holding both a .png and a .jpg can therefore return either, depending on that order.
        foreach (var ext in ImageExtensions)
        {
            var files = Directory.GetFiles(folder, $"*{ext}");
            if (files.Length > 0) return files[0];
        }

        return null;
    }

    /// <summary>
    /// Mirrors source directory to destination. Only copies files that are newer or don't exist.
    /// Returns the number of files copied.
    /// </summary>
    private static int MirrorDirectory(string sourceDir, string destDir)
    {
        if (!Directory.Exists(sourceDir)) return 0;
        Directory.CreateDirectory(destDir);
        int copied = 0;

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var dest = Path.Combine(destDir, Path.GetFileName(file));
            // For example, a source written at 10:05 UTC over a target from 10:00 is copied, but
            // equal times are skipped. Files deleted on one side are never removed from the other.
            if (!File.Exists(dest) ||
                File.GetLastWriteTimeUtc(file) > File.GetLastWriteTimeUtc(dest))
            {
                File.Copy(file, dest, overwrite: true);
                copied++;
            }
        }

        // Subfolders such as per-artiste and Alts folders are mirrored recursively, and their copy
        // counts are added to the total.
        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var dest = Path.Combine(destDir, Path.GetFileName(dir));
            copied += MirrorDirectory(dir, dest);
        }

        return copied;
    }

    private static (bool available, int fileCount, DateTime? lastSync, string status) GetFolderInfo(string? folder)
    {
        if (folder == null || !Directory.Exists(folder))
            return (false, 0, null, "No files");

        try
        {
            // Unlike FindFirstImage, this search is recursive, so the count includes alternate
            // photos.
            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => ImageExtensions.Contains(Path.GetExtension(f)))
                .ToList();

            // A folder holding only non-image files is reported as unavailable.
            if (files.Count == 0)
                return (false, 0, null, "No photos");

            DateTime? newest = null;
            foreach (var file in files)
            {
                // Local time is used here, not UTC as in MirrorDirectory, because the value is
                // shown to the user and returned as lastSync.
                var modified = File.GetLastWriteTime(file);
                if (newest == null || modified > newest) newest = modified;
            }

            // The newest time is formatted as day, abbreviated month, year and 24-hour time after
            // the photo count.
            var summary = $"{files.Count} photo(s)" +
                (newest != null ? $", newest: {newest.Value:dd MMM yyyy HH:mm}" : "");
            return (true, files.Count, newest, summary);
        }
        catch
        {
            return (false, 0, null, "Error reading folder");
        }
    }
}
