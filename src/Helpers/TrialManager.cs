using System.Globalization;

namespace CyroTec.Helpers;

/// <summary>
/// The trial period: counted from the first start, which is kept in the data folder.
/// </summary>
public static class TrialManager
{
    public const int TrialDays = 30;

    public static string TrialFilePath => Path.Combine(AppPaths.DataFolder, "trial.dat");

    /// <summary>
    /// Expired once the trial length has passed since the stored start, or when the clock stands
    /// before that start.
    /// </summary>
    public static (bool expired, int daysRemaining, DateTime trialStart) IsTrialExpired()
    {
        var today = DateTime.UtcNow.Date;
        DateTime start;
        if (!File.Exists(TrialFilePath)
            || !DateTime.TryParse(File.ReadAllText(TrialFilePath).Trim(), CultureInfo.InvariantCulture,
                                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out start))
        {
            start = today;
            Directory.CreateDirectory(AppPaths.DataFolder);
            File.WriteAllText(TrialFilePath, start.ToString("o", CultureInfo.InvariantCulture));
        }

        var daysRemaining = Math.Max(0, TrialDays - (today - start.Date).Days);
        var expired = daysRemaining == 0 || today < start.Date;
        return (expired, expired ? 0 : daysRemaining, start);
    }
}
