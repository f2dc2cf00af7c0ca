using System.Diagnostics;

namespace CyroTec.Helpers;

/// <summary>Writes errors to the debug output, as the rest of the app does.</summary>
public static class Logger
{
    public static void Error(string context, Exception ex)
        => Debug.WriteLine($"[{context}] {ex}");
}
