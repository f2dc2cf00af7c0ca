using CyroTec.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CyroTec.Services;

/// <summary>
/// Local-first photo service with a cloud provider as a fallback.
///
/// Design: the local filesystem is checked first.
///   - Read:   check local first → then the path cache → then download from the active provider
///   - Mirror: upload a locally saved photo to the active provider
///   - Delete: delete the photo from the active provider
///
/// Cache: Local files are never deleted by the service. The LRU cache stores
/// downloaded paths for fast lookups. ClearCache only empties that in-memory cache.
/// </summary>
public class PhotoStorageService
{
    private static readonly object _lock = new();
    private static volatile PhotoStorageService? _instance;
    public static PhotoStorageService Instance
    {
        // The lock makes first access create exactly one instance even when several threads race;
        // every later read still takes the lock.
        get { lock (_lock) return _instance ??= new PhotoStorageService(); }
    }

    // ── Vendor abstraction ──
    private readonly Dictionary<string, ICloudPhotoProvider> _providers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays null when the configured provider is unknown or unavailable, and every cloud operation
    /// then becomes a no-op.
    /// </summary>
    private ICloudPhotoProvider? _activeProvider;
    public ICloudPhotoProvider? ActiveProvider => _activeProvider;

    // ── Bounded LRU cache ──
    // Max entries before the least recently used entry is evicted.
    private const int MaxCacheEntries = 200;
    private readonly object _cacheLock = new();
    /// <summary>
    /// Holds the same keys as _pathCache; both are only changed together under _cacheLock, so the
    /// two never disagree.
    /// </summary>
    private readonly LinkedList<string> _lruOrder = new();           // key order (most recent at front)
    private readonly Dictionary<string, string> _pathCache = new(StringComparer.OrdinalIgnoreCase);

    private PhotoStorageService()
    {
        RegisterBuiltInProviders();
        LoadActiveProvider();
    }

    // ── Provider Registration ──

    private void RegisterBuiltInProviders()
    {
        // The registry is keyed by ProviderId, so a provider registered later with the same id
        // replaces this one.
        var oneDriveProvider = new OneDrivePhotoProvider();
        _providers[oneDriveProvider.ProviderId] = oneDriveProvider;
    }

    private void LoadActiveProvider()
    {
        // Falls back to "OneDrive" when no provider has been saved; the lookup ignores case.
        var providerId = AppSettingsService.Instance.Get("CloudPhotos", "Provider", "OneDrive");
        if (_providers.TryGetValue(providerId, out var provider) && provider.IsAvailable)
            _activeProvider = provider;
    }

    public IReadOnlyList<(string Id, string DisplayName, bool IsAvailable)> GetAvailableProviders()
        => _providers.Values.Select(p => (p.ProviderId, p.DisplayName, p.IsAvailable)).ToList();

    public void SetActiveProvider(string providerId)
    {
        if (_providers.TryGetValue(providerId, out var provider))
        {
            // The choice is saved even when the provider is unavailable now, so LoadActiveProvider
            // can pick it up on a later start.
            _activeProvider = provider.IsAvailable ? provider : null;
            AppSettingsService.Instance.Set("CloudPhotos", "Provider", providerId);
        }
    }

    // ── Cache Management ──

    /// <summary>Look up a cached path and mark it most recently used. Stale entries are dropped.</summary>
    private string? GetCached(string key)
    {
        lock (_cacheLock)
        {
            // A cached path whose file has since been deleted counts as a miss, so the caller
            // falls through to a fresh download.
            if (_pathCache.TryGetValue(key, out var cached) && File.Exists(cached))
            {
                // Move to front (most recently used)
                _lruOrder.Remove(key);
                _lruOrder.AddFirst(key);
                return cached;
            }
            // Remove stale LRU entry
            if (_pathCache.ContainsKey(key))
            {
                _pathCache.Remove(key);
                _lruOrder.Remove(key);
            }
        }
        return null;
    }

    private void CacheResult(string key, string path)
    {
        lock (_cacheLock)
        {
            // Re-caching an existing key only moves it to the front, so the count does not grow
            // and nothing is evicted.
            if (_pathCache.ContainsKey(key))
            {
                _lruOrder.Remove(key);
            }
            else if (_pathCache.Count >= MaxCacheEntries)
            {
                // Evict LRU (last node in order list)
                var lru = _lruOrder.Last!.Value;
                // Safe to read Last here because the count is at least 200, so the list cannot be
                // empty.
                _lruOrder.RemoveLast();
                _pathCache.Remove(lru);
            }
            _lruOrder.AddFirst(key);
            _pathCache[key] = path;
        }
    }

    /// <summary>
    /// Clear the in-memory LRU path cache. Local files are NEVER deleted.
    ///
    /// After clearing, the next access to a photo will re-check the local
    /// filesystem first, then fall back to the active provider only if the file is missing.
    /// </summary>
    public void ClearCache()
    {
        lock (_cacheLock)
        {
            _lruOrder.Clear();
            _pathCache.Clear();
        }
    }

    /// <summary>
    /// Find a photo for a band. Tries local filesystem first, then pulls from active cloud provider.
    /// Downloaded paths are cached so subsequent accesses are instant.
    /// </summary>
    public string? ResolvePhotoPath(string artisteName)
    {
        var localPath = AppPaths.GetBandPhotoPath(artisteName);
        // Local files always win, so a cached or cloud copy is never used while a local photo
        // exists.
        if (localPath != null) return localPath;

        // The "main:" prefix keeps main-photo keys apart from any other kind of entry under the
        // same sanitized name.
        var cacheKey = $"main:{AppPaths.SanitizeName(artisteName)}";
        if (GetCached(cacheKey) is { } cached) return cached;

        if (_activeProvider == null || !_activeProvider.IsAvailable) return null;

        try
        {
            var destFolder = AppPaths.GetBandPhotoFolder(artisteName);
            // Task.Run keeps the provider's continuations off the caller's context, so blocking on
            // the result from the UI thread cannot deadlock; the UI thread still waits for the
            // download.
            var downloadedPath = Task.Run(() => _activeProvider.DownloadMainPhotoAsync(artisteName, destFolder)).GetAwaiter().GetResult();
            // A null result is not cached, so the next call tries the provider again.
            if (downloadedPath != null) { CacheResult(cacheKey, downloadedPath); return downloadedPath; }
        }
        catch (Exception) { /* active provider unavailable */ }

        return null;
    }

    /// <summary>
    /// Async version — prefer this in async contexts to avoid blocking the UI thread.
    ///
    /// Resolution order:
    /// 1. Check local filesystem
    /// 2. Check cache for previously downloaded paths
    /// 3. Fall back to the active provider
    /// </summary>
    public async Task<string?> ResolvePhotoPathAsync(string artisteName)
    {
        // Fastest path: local file exists (instant)
        var localPath = AppPaths.GetBandPhotoPath(artisteName);
        if (localPath != null) return localPath;

        // Second: check cache for previously downloaded paths
        var cacheKey = $"main:{AppPaths.SanitizeName(artisteName)}";
        if (GetCached(cacheKey) is { } cached) return cached;

        // Third: fall back to active provider
        if (_activeProvider == null || !_activeProvider.IsAvailable) return null;

        try
        {
            var destFolder = AppPaths.GetBandPhotoFolder(artisteName);
            // Both resolve methods share the cache, so a download made by either is found by the
            // other.
            var downloadedPath = await _activeProvider.DownloadMainPhotoAsync(artisteName, destFolder);
            if (downloadedPath != null) { CacheResult(cacheKey, downloadedPath); return downloadedPath; }
        }
        catch (Exception) { /* active provider unavailable */ }

        return null;
    }

    /// <summary>
    /// Mirror a saved photo to the active cloud provider.
    /// Called after successful native file save.
    /// </summary>
    public async Task MirrorPhotoToCloudAsync(string artisteName, string localFilePath, bool isAlt)
    {
        if (_activeProvider == null || !_activeProvider.IsAvailable) return;
        // A failed upload is swallowed; the local file stays authoritative and no retry is made.
        try { await _activeProvider.UploadPhotoAsync(artisteName, localFilePath, isAlt); }
        catch (Exception) { /* non-critical — local save already done */ }
    }

    /// <summary>
    /// Delete photo from the active cloud provider.
    /// Called when local photo is deleted.
    /// </summary>
    public async Task DeletePhotoFromCloudAsync(string artisteName, string fileName, bool isAlt)
    {
        if (_activeProvider == null || !_activeProvider.IsAvailable) return;
        try { await _activeProvider.DeletePhotoAsync(artisteName, fileName, isAlt); }
        catch (Exception) { /* non-critical — local delete already done */ }
    }
}
