using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CyroTec.Tests;

/// <summary>
/// Points the app's folders (AppPaths reads the user's local data, documents and OneDrive folders)
/// at a fresh folder of the test run's own, before any app class is touched.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "cyrotec-tests-" + Guid.NewGuid().ToString("N"));
        // The folders must exist: Environment.GetFolderPath answers "" for a missing one.
        foreach (var folder in new[] { "local", "roaming", "config", "Documents", "Desktop" })
            Directory.CreateDirectory(Path.Combine(Root, folder));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("USERPROFILE", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "roaming"));
        Environment.SetEnvironmentVariable("OneDriveConsumer", null);
        Environment.SetEnvironmentVariable("OneDrive", null);
    }
}
