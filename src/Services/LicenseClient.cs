/*
 * Activates, validates and deactivates a product license against a remote server, keeping the
 * outcome in public properties and in a small JSON file on disk. ActivateAsync posts the key with
 * this machine's fingerprint and, on success, caches the key, customer name and a UTC timestamp.
 * ValidateOnStartupAsync reads that cache and re-checks the key with the server, then refreshes or
 * deletes the cache. When the server is unreachable it falls back to the cached timestamp.
 * DeactivateAsync clears the properties and the file, and all calls share the HttpClient and
 * machine id created on first access to Instance.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CyroTec.Helpers;

namespace CyroTec.Services;

/// <summary>
/// Client for the license activation server.
/// Single instance — share via LicenseClient.Instance.
/// </summary>
public class LicenseClient
{
    private const string ServerUrl = "https://license-server.example";
    private const string ProductSlug = "nam";
    internal const string ApiKey = "YOUR_API_KEY";

    // Grace period — days an app runs offline before requiring re-validation
    private const int GracePeriodDays = 7;

    /// <summary>
    /// SaveCache creates this folder if it is missing.
    /// </summary>
    private static readonly string CachePath = Path.Combine(AppPaths.DataFolder, "activation.json");

    private readonly HttpClient _http;
    private static LicenseClient? _instance;

    /// <summary>
    /// Created on first access; the private constructor means callers reach this object only
    /// through this property.
    /// </summary>
    public static LicenseClient Instance => _instance ??= new LicenseClient();

    public bool IsActivated { get; private set; }
    public string CustomerName { get; private set; } = string.Empty;
    public string StatusMessage { get; private set; } = "Not activated";
    public string MachineId { get; private set; }
    public string? StoredLicenseKey { get; private set; }

    private LicenseClient()
    {
        // Requests over 15 seconds are cancelled, and during startup validation that
        // TaskCanceledException leads into the offline grace-period branch.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Set once as a default header so every activate, validate and deactivate request carries
        // it.
        _http.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
        MachineId = MachineFingerprint.GetMachineId();
    }

    // ── Public API ──

    /// <summary>
    /// Called from the activation window. Returns true on success.
    /// </summary>
    public async Task<bool> ActivateAsync(string licenseKey)
    {
        try
        {
            var body = new
            {
                licenseKey,
                productSlug = ProductSlug,
                machineId = MachineId,
                machineName = MachineFingerprint.GetMachineName()
            };

            // The HTTP status code is not checked, so the outcome depends only on the JSON body,
            // and a non-JSON body throws into the general catch.
            var response = await _http.PostAsJsonAsync($"{ServerUrl}/api/v1/activate", body);
            var result = await response.Content.ReadFromJsonAsync<ServerResponse>();

            // A null body counts as failure, as does Success being false.
            if (result?.Success == true)
            {
                IsActivated = true;
                CustomerName = result.CustomerName ?? "";
                // For example, 2 of 3 seats used gives "Licensed to: Name (2/3 machines)".
                StatusMessage = $"Licensed to: {CustomerName} ({result.MachinesUsed}/{result.MachinesAllowed} machines)";
                StoredLicenseKey = licenseKey;
                SaveCache(licenseKey, result);
                return true;
            }

            IsActivated = false;
            StatusMessage = result?.Message ?? "Activation failed.";
            return false;
        }
        catch (HttpRequestException)
        {
            IsActivated = false;
            StatusMessage = "Cannot reach activation server. Check your internet connection.";
            return false;
        }
        catch (Exception ex)
        {
            IsActivated = false;
            StatusMessage = "Activation error: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Called on app startup. Uses cached key if available and validates silently.
    /// </summary>
    public async Task ValidateOnStartupAsync()
    {
        // A missing file and an unreadable file both give null, which leaves the client
        // unactivated without any network call.
        var cache = LoadCache();
        if (cache is null)
        {
            IsActivated = false;
            StatusMessage = "Not activated";
            return;
        }

        // Set before the request so DeactivateAsync still has the key after a rejected or offline
        // validation.
        StoredLicenseKey = cache.LicenseKey;

        // Only network, timeout and JSON errors are handled below; any other exception reaches the
        // caller.
        try
        {
            var body = new { licenseKey = cache.LicenseKey, productSlug = ProductSlug, machineId = MachineId };
            var response = await _http.PostAsJsonAsync($"{ServerUrl}/api/v1/validate", body);
            var result = await response.Content.ReadFromJsonAsync<ServerResponse>();

            if (result?.Success == true)
            {
                IsActivated = true;
                // Falls back to the cached name when the server omits one.
                CustomerName = result.CustomerName ?? cache.CustomerName;
                StatusMessage = "Licensed to: " + CustomerName;
                // Rewriting the cache resets CachedAt, which restarts the offline grace window.
                SaveCache(cache.LicenseKey, result);
            }
            else
            {
                IsActivated = false;
                StatusMessage = result?.Message ?? "License validation failed.";
                // Once the server rejects the key, the cache is removed and the next startup
                // reports not activated.
                DeleteCache();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Server unreachable — check grace period
            var daysSinceCheck = (DateTime.UtcNow - cache.CachedAt).TotalDays;
            // Fractional days count, so 6.9 days passes and 7.5 does not.
            if (daysSinceCheck <= GracePeriodDays)
            {
                IsActivated = true;
                CustomerName = cache.CustomerName;
                StatusMessage = $"Licensed to: {CustomerName} (offline — last verified {cache.CachedAt:yyyy-MM-dd})";
            }
            else
            {
                IsActivated = false;
                StatusMessage = $"Offline grace period expired. Connect to the internet to re-validate.";
            }
        }
    }

    /// <summary>
    /// Deactivate this machine and delete local cache.
    /// </summary>
    public async Task<bool> DeactivateAsync()
    {
        // Returns false without a request when no key came from activation or the cache.
        if (string.IsNullOrEmpty(StoredLicenseKey))
            return false;

        try
        {
            var body = new { licenseKey = StoredLicenseKey, productSlug = ProductSlug, machineId = MachineId };
            var response = await _http.PostAsJsonAsync($"{ServerUrl}/api/v1/deactivate", body);
            var result = await response.Content.ReadFromJsonAsync<ServerResponse>();

            // Local state is cleared whatever the server replied, as long as the request and body
            // read did not throw.
            IsActivated = false;
            CustomerName = string.Empty;
            StatusMessage = result?.Message ?? "Deactivated.";
            StoredLicenseKey = null;
            DeleteCache();
            return true;
        }
        catch (Exception ex)
        {
            // On failure the activation state and the cache file stay as they were.
            StatusMessage = "Deactivation error: " + ex.Message;
            return false;
        }
    }

    // ── Cache (local file) ──

    private void SaveCache(string licenseKey, ServerResponse result)
    {
        var cache = new CachedActivation
        {
            LicenseKey = licenseKey,
            CustomerName = result.CustomerName ?? "",
            CachedAt = DateTime.UtcNow
        };

        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        File.WriteAllText(CachePath, JsonSerializer.Serialize(cache));
    }

    private CachedActivation? LoadCache()
    {
        if (!File.Exists(CachePath))
            return null;

        try
        {
            var json = File.ReadAllText(CachePath);
            // Malformed JSON is caught below and returns null, and a JSON null literal also
            // deserializes to null.
            return JsonSerializer.Deserialize<CachedActivation>(json);
        }
        catch
        {
            return null;
        }
    }

    private void DeleteCache()
    {
        // Does nothing when the file is already gone.
        if (File.Exists(CachePath))
            File.Delete(CachePath);
    }

    // ── Types ──

    private class ServerResponse
    {
        /// <summary>
        /// Numeric fields missing from the server's JSON stay 0.
        /// </summary>
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("customerName")] public string? CustomerName { get; set; }
        [JsonPropertyName("machinesUsed")] public int MachinesUsed { get; set; }
        [JsonPropertyName("machinesAllowed")] public int MachinesAllowed { get; set; }
    }

    /// <summary>
    /// Written with default serializer options, so the JSON uses these property names as declared.
    /// </summary>
    private class CachedActivation
    {
        public string LicenseKey { get; set; } = "";
        public string CustomerName { get; set; } = "";
        /// <summary>
        /// Stored in UTC and compared against DateTime.UtcNow for the grace period.
        /// </summary>
        public DateTime CachedAt { get; set; }
    }
}
