using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace CyroTec.Services;

/// <summary>
/// Generates a stable, hardware-derived machine ID from processor, board and OS serial numbers.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>
    /// Computed once per process; later calls return this value without querying WMI again.
    /// </summary>
    private static string? _cachedId;

    /// <summary>
    /// Returns a human-readable machine identifier (e.g. "A1B2-C3D4-E5F6-0789").
    /// Based on CPU serial + motherboard serial + OS serial number, then SHA-256 hashed and formatted.
    /// </summary>
    public static string GetMachineId()
    {
        if (_cachedId != null) return _cachedId;

        // The three values are joined with no separator, and any one that cannot be read
        // contributes an empty string, so the ID still forms.
        var parts = new StringBuilder();
        parts.Append(GetWmiValue("Win32_Processor", "ProcessorId"));
        parts.Append(GetWmiValue("Win32_BaseBoard", "SerialNumber"));
        parts.Append(GetWmiValue("Win32_OperatingSystem", "SerialNumber"));

        // Only the first 8 of the 32 hash bytes are used, giving 16 hex digits in four groups.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(parts.ToString()));

        // Format as 4 groups of 4 hex chars
        _cachedId = $"{hash[0]:X2}{hash[1]:X2}-{hash[2]:X2}{hash[3]:X2}-" +
                    $"{hash[4]:X2}{hash[5]:X2}-{hash[6]:X2}{hash[7]:X2}";

        return _cachedId;
    }

    /// <summary>Returns the machine name (Environment.MachineName).</summary>
    public static string GetMachineName() => Environment.MachineName;

    private static string GetWmiValue(string wmiClass, string property)
    {
        try
        {
            // Only the first returned instance is read; on a machine with several processors only
            // one ProcessorId counts.
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (var obj in searcher.Get())
                return obj[property]?.ToString() ?? "";
        }
        catch { }
        return "";
    }
}
