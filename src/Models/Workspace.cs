namespace CyroTec.Models;

/// <summary>A named set of navigation items the user works with.</summary>
public class Workspace
{
    public string Name { get; set; } = string.Empty;
    public List<string> VisibleTags { get; set; } = new();
    public bool IsPreset { get; set; }
}

/// <summary>The saved workspaces and the active one (workspaces.json).</summary>
public class WorkspaceConfig
{
    public string ActiveWorkspaceName { get; set; } = string.Empty;
    public List<Workspace> Workspaces { get; set; } = new();
}
