using CyroTec.Helpers;

namespace CyroTec.Tests;

public class AppPathsTests
{
    [Fact]
    public void Folders_are_under_the_test_runs_own_data_folder()
    {
        Assert.StartsWith(TestEnvironment.Root, AppPaths.DataFolder);
        Assert.Equal(Path.Combine(AppPaths.DataFolder, "events.db"), AppPaths.DatabasePath);
        Assert.False(AppPaths.IsOneDriveAvailable);
    }

    [Theory]
    [InlineData("AC/DC", "ACDC")]
    [InlineData("..\\..\\etc", "etc")]
    [InlineData("  The Band  ", "The Band")]
    [InlineData("", "_")]
    [InlineData("/", "_")]
    public void Sanitised_names_stay_one_folder_segment(string name, string expected)
    {
        Assert.Equal(expected, AppPaths.SanitizeName(name));
    }

    [Fact]
    public void Photo_lookup_prefers_jpg_and_lists_alts_in_order()
    {
        var folder = AppPaths.GetBandPhotoFolder("Photo Test Band");
        File.WriteAllText(Path.Combine(folder, "a.png"), "x");
        File.WriteAllText(Path.Combine(folder, "b.jpg"), "x");
        var alts = AppPaths.GetBandPhotoAltsFolder("Photo Test Band");
        File.WriteAllText(Path.Combine(alts, "B.png"), "x");
        File.WriteAllText(Path.Combine(alts, "a.jpg"), "x");
        File.WriteAllText(Path.Combine(alts, "notes.txt"), "x");

        Assert.Equal("b.jpg", Path.GetFileName(AppPaths.GetBandPhotoPath("Photo Test Band")));
        Assert.Equal(new[] { "a.jpg", "B.png" }, AppPaths.GetBandAltPhotoPaths("Photo Test Band").Select(Path.GetFileName));
        Assert.Null(AppPaths.GetBandPhotoPath("Nobody"));
    }
}
