using System.Threading.Tasks;

namespace CyroTec.Services;

/// <summary>
/// Abstraction for cloud photo backup providers.
/// Each provider handles upload/download of artiste photos to its remote store.
/// </summary>
public interface ICloudPhotoProvider
{
    /// <summary>Short machine-readable id.</summary>
    string ProviderId { get; }

    /// <summary>Human-readable label.</summary>
    string DisplayName { get; }

    /// <summary>
    /// True when the provider can be used.
    /// </summary>
    bool IsAvailable { get; }

    // ── Photo Operations ─────────────────────────────────────────────────

    Task<bool> UploadPhotoAsync(string artisteName, string localFilePath, bool isAlt = false);
    /// <summary>
    /// Returns a nullable path, so callers must treat null as no main photo having been fetched.
    /// </summary>
    Task<string?> DownloadMainPhotoAsync(string artisteName, string localDestFolder);
    Task<bool> PhotoExistsAsync(string artisteName);
    /// <summary>
    /// The isAlt flag separates alternate photos from the main one, and it must match the flag used
    /// at upload for the same file.
    /// </summary>
    Task<bool> DeletePhotoAsync(string artisteName, string fileName, bool isAlt = false);

    // ── Bulk Sync ────────────────────────────────────────────────────────

    Task<(int uploaded, string error)> SyncAllToCloudAsync();
    /// <summary>
    /// Each bulk sync reports a count together with an error string, so a partial count can arrive
    /// with an error.
    /// </summary>
    Task<(int downloaded, string error)> SyncAllFromCloudAsync();

    // ── Statistics ───────────────────────────────────────────────────────

    /// <summary>
    /// Availability, file count, latest timestamp and status of the remote photos.
    /// </summary>
    (bool available, int fileCount, System.DateTime? lastSync, string status) GetCloudPhotoInfo();

    (bool available, int fileCount, System.DateTime? lastSync, string status) GetLocalPhotoInfo();
}
