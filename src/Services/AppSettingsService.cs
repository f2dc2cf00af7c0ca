using CyroTec.Helpers;
using CyroTec.Models;
using Microsoft.EntityFrameworkCore;

namespace CyroTec.Services;

/// <summary>
/// Service for managing application settings stored in the database
/// </summary>
public class AppSettingsService
{
    private static volatile AppSettingsService? _instance;
    private static readonly object _lock = new();

    public static AppSettingsService Instance
    {
        get
        {
            // Locks on every access, not only on first creation, so the instance is created
            // exactly once.
            lock (_lock)
            {
                _instance ??= new AppSettingsService();
                return _instance;
            }
        }
    }

    // Encryption is handled by the shared PortableEncryption helper.

    // Cache to avoid repeated DB reads for frequently accessed settings
    private Dictionary<string, Dictionary<string, string>>? _cache;
    private readonly object _cacheLock = new();

    private AppSettingsService()
    {
    }

    /// <summary>
    /// Drops the in-memory cache so the next read re-queries the database.
    /// </summary>
    public void ClearCache()
    {
        lock (_cacheLock)
        {
            _cache = null;
        }
    }

    private Dictionary<string, Dictionary<string, string>> GetCache()
    {
        lock (_cacheLock)
        {
            if (_cache != null)
                return _cache;

            _cache = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // A failed or unavailable database leaves an empty cache that stays set, so reads
            // return defaults until ClearCache is called.
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return _cache;
                var settings = context.AppSettings.AsNoTracking().ToList();
                foreach (var s in settings)
                {
                    if (!_cache.TryGetValue(s.Category, out var cat))
                    {
                        cat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        _cache[s.Category] = cat;
                    }
                    // The cache holds plaintext: encrypted rows are decrypted once here, so Get
                    // never decrypts and callers never see ciphertext.
                    cat[s.Key] = s.IsEncrypted ? PortableEncryption.Decrypt(s.Value) : s.Value;
                }
            }
            catch (Exception) { /* Cache stays empty, callers get defaults */ }

            return _cache;
        }
    }

    /// <summary>
    /// Get a single setting value by category and key.
    /// Returns defaultValue if not found.
    /// </summary>
    public string Get(string category, string key, string defaultValue = "")
    {
        lock (_cacheLock)
        {
            var cache = GetCache();
            if (cache.TryGetValue(category, out var cat) && cat.TryGetValue(key, out var value))
                return value;
        }
        return defaultValue;
    }

    /// <summary>
    /// Get a boolean setting. Handles "true"/"1"/"True" string values.
    /// </summary>
    public bool GetBool(string category, string key, bool defaultValue = false)
    {
        var val = Get(category, key);
        if (string.IsNullOrEmpty(val)) return defaultValue;
        // Only "true", "1" and "True" count as true; any other non-empty text, such as "TRUE" or
        // "yes", gives false rather than the default.
        return val == "true" || val == "1" || val == "True";
    }

    /// <summary>
    /// Get an integer setting. Returns defaultValue if not parseable.
    /// </summary>
    public int GetInt(string category, string key, int defaultValue = 0)
    {
        var val = Get(category, key);
        // An empty or missing value fails to parse and gives defaultValue, so an absent key and a
        // malformed one behave alike.
        return int.TryParse(val, out var result) ? result : defaultValue;
    }

    /// <summary>
    /// Set a single setting value.
    /// </summary>
    public void Set(string category, string key, string value)
    {
        UpsertSetting(category, key, value, isEncrypted: false);
    }

    /// <summary>
    /// Set an encrypted setting value (for passwords, tokens).
    /// </summary>
    public void SetEncrypted(string category, string key, string plaintext)
    {
        UpsertSetting(category, key, plaintext, isEncrypted: true);
    }

    /// <summary>
    /// Get all settings for a category as a dictionary.
    /// </summary>
    public Dictionary<string, string> GetCategory(string category)
    {
        lock (_cacheLock)
        {
            var cache = GetCache();
            if (cache.TryGetValue(category, out var cat))
                return new Dictionary<string, string>(cat, StringComparer.OrdinalIgnoreCase);
        }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Write all settings for a category from the given dictionary.
    /// Existing rows for the given keys are updated, missing ones are inserted.
    /// Encrypted values: pass the plaintext and mark the key as encrypted via the encryptedKeys set.
    /// </summary>
    public void SetCategory(string category, Dictionary<string, string> values, HashSet<string>? encryptedKeys = null)
    {
        TrySetCategory(category, values, encryptedKeys);
    }

    /// <summary>SetCategory that tells whether the values were stored.</summary>
    public bool TrySetCategory(string category, Dictionary<string, string> values, HashSet<string>? encryptedKeys = null)
    {
        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return false;
            // Loaded once so each key is matched in memory; matching is case-insensitive, like the
            // cache, so "password" updates an existing "Password" row instead of adding a second
            // one.
            var existing = context.AppSettings.Where(s => s.Category == category).ToList();

            foreach (var kvp in values)
            {
                // A null encryptedKeys makes this false, so every value is stored as plain text.
                var isEncrypted = encryptedKeys?.Contains(kvp.Key) == true;
                var storedValue = isEncrypted ? PortableEncryption.Encrypt(kvp.Value) : kvp.Value;

                var existingSetting = existing.FirstOrDefault(s => s.Key.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));
                if (existingSetting != null)
                {
                    existingSetting.Value = storedValue;
                    existingSetting.IsEncrypted = isEncrypted;
                }
                else
                {
                    context.AppSettings.Add(new AppSetting
                    {
                        Category = category,
                        Key = kvp.Key,
                        Value = storedValue,
                        IsEncrypted = isEncrypted
                    });
                }
            }

            // The cache is updated only after a successful save, so a failed write leaves the
            // cache matching the database.
            context.SaveChanges();

            lock (_cacheLock)
            {
                // Keep the decrypted plaintext in the cache
                var cache = GetCache();
                if (!cache.TryGetValue(category, out var cat))
                {
                    cat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    cache[category] = cat;
                }
                foreach (var kvp in values)
                    cat[kvp.Key] = kvp.Value;
            }
            return true;
        }
        catch (Exception)
        {
            // Settings write failure is non-fatal
            return false;
        }
    }

    private void UpsertSetting(string category, string key, string value, bool isEncrypted)
    {
        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var storedValue = isEncrypted ? PortableEncryption.Encrypt(value) : value;
            // This lookup uses plain equality in the query, unlike SetCategory's case-insensitive
            // match, so a key differing only in case may add a second row.
            var existing = context.AppSettings.FirstOrDefault(s => s.Category == category && s.Key == key);

            if (existing != null)
            {
                existing.Value = storedValue;
                existing.IsEncrypted = isEncrypted;
            }
            else
            {
                context.AppSettings.Add(new AppSetting
                {
                    Category = category,
                    Key = key,
                    Value = storedValue,
                    IsEncrypted = isEncrypted
                });
            }

            context.SaveChanges();

            lock (_cacheLock)
            {
                var cache = GetCache();
                if (!cache.TryGetValue(category, out var cat))
                {
                    cat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    cache[category] = cat;
                }
                // Stores the plaintext argument rather than storedValue, matching what GetCache
                // puts in the cache after decrypting.
                cat[key] = value; // Cache holds plaintext
            }
        }
        catch { }
    }

    /// <summary>
    /// One-time migration: reads smtp.ini, twilio.ini, google.ini, agent.ini
    /// and writes their values to the database for categories that have no rows yet.
    /// Renames the INI file to .ini.migrated afterwards.
    /// </summary>
    public void MigrateFromIniFiles()
    {
        // Each step checks its own file and category, so running this again after a partial
        // migration picks up only what is still pending.
        MigrateSmtp();
        MigrateTwilio();
        MigrateGoogle();
        MigrateAgent();
    }

    private void MigrateSmtp()
    {
        var path = AppPaths.SmtpConfigPath;
        if (!File.Exists(path)) return;
        // Rows already in the category win over the file: the file is left unrenamed and is
        // checked again on every run.
        if (CategoryHasRows("Smtp")) return;

        var ini = IniConfigHelper.Read(path);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The password is passed to SetCategory as plaintext and re-encrypted there, giving one
        // encryption layer in the database.
        var encryptedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Password" };

        foreach (var kvp in ini)
        {
            var val = kvp.Value;
            // Password is encrypted on disk, decrypt it for storage
            if (kvp.Key.Equals("Password", StringComparison.OrdinalIgnoreCase))
                val = PortableEncryption.Decrypt(val);
            values[kvp.Key] = val;
        }

        // The file is renamed only when its values were stored, so a failed write leaves it for
        // the next run.
        if (TrySetCategory("Smtp", values, encryptedKeys))
            RenameToMigrated(path);
    }

    private void MigrateTwilio()
    {
        var path = AppPaths.TwilioConfigPath;
        if (!File.Exists(path)) return;
        if (CategoryHasRows("Twilio")) return;

        var ini = IniConfigHelper.Read(path);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var encryptedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "AuthToken" };

        foreach (var kvp in ini)
        {
            var val = kvp.Value;
            if (kvp.Key.Equals("AuthToken", StringComparison.OrdinalIgnoreCase))
                val = PortableEncryption.Decrypt(val);
            values[kvp.Key] = val;
        }

        if (TrySetCategory("Twilio", values, encryptedKeys))
            RenameToMigrated(path);
    }

    private void MigrateGoogle()
    {
        var path = AppPaths.GoogleConfigPath;
        if (!File.Exists(path)) return;
        if (CategoryHasRows("Google")) return;

        var ini = IniConfigHelper.Read(path);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in ini)
            values[kvp.Key] = kvp.Value;

        if (TrySetCategory("Google", values))
            RenameToMigrated(path);
    }

    private void MigrateAgent()
    {
        var path = AppPaths.AgentConfigPath;
        if (!File.Exists(path)) return;
        if (CategoryHasRows("Agent")) return;

        var ini = IniConfigHelper.Read(path);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in ini)
            values[kvp.Key] = kvp.Value;

        if (TrySetCategory("Agent", values))
            RenameToMigrated(path);
    }

    private bool CategoryHasRows(string category)
    {
        try
        {
            using var context = DatabaseService.Instance.GetContext();
            // Returning true means "treat as already migrated", so a missing database never causes
            // a migration that would overwrite rows it could not see.
            if (context == null) return true; // If we can't check, skip migration to be safe
            return context.AppSettings.Any(s => s.Category == category);
        }
        catch { return true; } // Don't migrate if we can't check
    }

    private static void RenameToMigrated(string path)
    {
        try
        {
            var migratedPath = path + ".migrated";
            // overwrite lets a leftover .migrated file from an earlier run be replaced rather than
            // blocking the rename.
            File.Move(path, migratedPath, overwrite: true);
        }
        catch (Exception) { /* Non-fatal */ }
    }
}
