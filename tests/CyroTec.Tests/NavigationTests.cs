using System.Xml.Linq;
using CyroTec.Services;

namespace CyroTec.Tests;

public class NavigationTests
{
    private static string SourceFile(string relative)
    {
        // Walks up from the test binary folder to the folder holding src/CyroTec.csproj. If none
        // is found, dir is null and the next line throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "CyroTec.csproj"))) dir = dir.Parent;
        return Path.Combine(dir!.FullName, "src", relative);
    }

    /// <summary>
    /// Elements with no Tag attribute are dropped.
    /// </summary>
    private static IEnumerable<string> Tags(string xamlFile, Func<XElement, bool> which) =>
        XDocument.Load(SourceFile(xamlFile)).Descendants().Where(which)
            .Select(e => (string?)e.Attribute("Tag")).OfType<string>();

    [Fact]
    public void Every_navigation_item_is_a_workspace_item_and_opens_a_page()
    {
        var navTags = Tags("MainWindow.xaml", e => e.Name.LocalName == "NavigationViewItem").ToList();
        var workspaceTags = WorkspaceService.AllNavItems.Select(n => n.tag).ToList();

        // Sorting both lists ignores order, but a missing, extra or duplicated tag still fails.
        Assert.Equal(workspaceTags.OrderBy(t => t), navTags.OrderBy(t => t));
        Assert.All(navTags, tag => Assert.NotNull(MainWindow.PageTypeForTag(tag)));
    }

    [Fact]
    public void Every_nav_pill_on_a_page_opens_a_page()
    {
        var pillTags = Directory.GetFiles(SourceFile("Pages"), "*.xaml")
            .SelectMany(f => Tags(Path.Combine("Pages", Path.GetFileName(f)),
                e => (string?)e.Attribute("Click") == "NavPill_Click"))
            .Distinct().ToList();

        // Without this check, finding no pills would let Assert.All pass on an empty list.
        Assert.NotEmpty(pillTags);
        Assert.All(pillTags, tag => Assert.NotNull(MainWindow.PageTypeForTag(tag)));
    }
}
