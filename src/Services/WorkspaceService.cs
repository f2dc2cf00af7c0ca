/*
 * Keeps one in-memory workspace configuration, made of named lists of navigation tags plus an
 * active workspace name, and mirrors it to a JSON file. Load reads the file or falls back to three
 * preset workspaces. Each add, rename, delete, tag update or change of active workspace edits the
 * shared config and then calls Save. A built-in "All Features" workspace holding every tag is
 * built on request and never stored in the list. Load is meant to run first, since until then the
 * config is a freshly constructed WorkspaceConfig.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CyroTec.Models;
using CyroTec.Helpers;

namespace CyroTec.Services;

/// <summary>
/// Singleton service for loading/saving/managing workspace configs.
/// Thread-safe via lock.
/// </summary>
public class WorkspaceService
{
    private static readonly object _lock = new();
    private static WorkspaceService? _instance;

    public static WorkspaceService Instance
    {
        get
        {
            // The lock makes sure only one instance is created even if several threads read
            // Instance at the same time; it covers only this getter, not the config methods.
            lock (_lock)
            {
                _instance ??= new WorkspaceService();
                return _instance;
            }
        }
    }

    /// <summary>
    /// Shared by every method below and replaced as a whole by Load.
    /// </summary>
    private WorkspaceConfig _config = new();

    /// <summary>
    /// Case-insensitive matching lets a hand-edited file with different property casing still bind
    /// on read; indented output keeps the saved file readable.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Master list of all available nav items: (Tag, DisplayName, ParentTag or null)</summary>
    public static readonly (string tag, string displayName, string? parentTag)[] AllNavItems =
    {
        ("Dashboard",               "Dashboard",            null),
        ("Bands",                   "Artistes",             null),
        ("Venues",                  "Venues",               null),
        ("Diary",                   "Diary",                null),
        ("Bookings",                "Bookings",             null),
        ("BookingsCurrent",         "Current",              "Bookings"),
        ("BookingsAvailability",    "Availability",         "Bookings"),
        ("BookingsPast",            "Past",                 "Bookings"),
        ("BookingsOverdue",         "Overdue",              "Bookings"),
        ("BookingsCancelled",       "Cancelled",            "Bookings"),
        ("BookingsAnalyser",        "Analyser",             "Bookings"),
        ("Documents",               "Documents",            null),
        ("Finance",                 "Finance",              null),
        ("FinanceInvoices",         "Invoicing",            "Finance"),
        ("FinanceArtisteFees",      "Artiste Fees",         "Finance"),
        ("FinanceAgentCommission",  "Agent Commission",     "Finance"),
        ("FinanceSubAgentCommission","Sub-Agent Commission","Finance"),
        ("FinanceCosts",            "Costs",                "Finance"),
        ("FinanceReports",          "Reports",              "Finance"),
        ("FinanceJournals",         "Journals",             "Finance"),
        ("SubAgents",               "Sub-Agents",           null),
        ("MailingList",             "Mailing List",         null),
        ("Messages",                "Messages",             null),
        ("Backup",                  "Backup & Export",      null),
    };

    /// <summary>
    /// Same order as AllNavItems, parents and children alike; copied whenever an "All Features"
    /// workspace is built.
    /// </summary>
    public static readonly List<string> AllTags = AllNavItems.Select(n => n.tag).ToList();

    /// <summary>
    /// Private so the only way to get a service is through Instance.
    /// </summary>
    private WorkspaceService() { }

    /// <summary>Load workspaces.json from disk. Falls back to defaults.</summary>
    public WorkspaceConfig Load()
    {
        try
        {
            var path = AppPaths.WorkspacesConfigPath;
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var config = JsonSerializer.Deserialize<WorkspaceConfig>(json, _jsonOptions);
                // A file whose Workspaces is null or empty counts as unusable: with null, `?.Count
                // > 0` is false, so control falls through to the defaults below.
                if (config != null && config.Workspaces?.Count > 0)
                {
                    _config = config;
                    return _config;
                }
            }
        }
        catch
        {
            // Use defaults in memory, leaving the file on disk untouched
            _config = CreateDefaults();
            return _config;
        }

        // Reached on a missing file, a null result or an empty list, and the defaults are then
        // written back.
        _config = CreateDefaults();
        // Writing the defaults back means the next start finds a valid file.
        Save();
        return _config;
    }

    /// <summary>Save current config to disk.</summary>
    public void Save()
    {
        try
        {
            var path = AppPaths.WorkspacesConfigPath;
            // Creates the folder on first save; if it already exists this does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(_config, _jsonOptions);
            // Replaces the whole file with the current config each time.
            File.WriteAllText(path, json);
        }
        catch
        {
            // Non-critical
        }
    }

    /// <summary>Get all workspaces including the built-in "All Features".</summary>
    public List<Workspace> GetAllWorkspaces()
    {
        // A fresh "All Features" entry is built on every call and always placed first, so changing
        // its tag list never touches the stored config.
        var all = new List<Workspace>
        {
            new()
            {
                Name = "All Features",
                VisibleTags = new List<string>(AllTags),
                IsPreset = false,
            }
        };
        all.AddRange(_config.Workspaces);
        return all;
    }

    /// <summary>Currently active workspace name.</summary>
    public string ActiveWorkspaceName => _config.ActiveWorkspaceName;

    /// <summary>Get workspace by name. Returns null if name not found.</summary>
    public Workspace? GetWorkspace(string name)
    {
        // This match is case-sensitive while stored names are matched case-insensitively, so "all
        // features" searches the stored list and returns null unless a workspace of that name was
        // added.
        if (name == "All Features")
            return new Workspace { Name = "All Features", VisibleTags = new List<string>(AllTags), IsPreset = false };

        return _config.Workspaces.FirstOrDefault(w =>
            w.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Set the active workspace by name.</summary>
    public void SetActiveWorkspace(string name)
    {
        // The name is not checked against existing workspaces before it is stored and saved.
        _config.ActiveWorkspaceName = name;
        Save();
    }

    /// <summary>Add a custom workspace.</summary>
    public void AddWorkspace(string name, List<string> tags)
    {
        // Names are not checked for duplicates; lookups use FirstOrDefault, so a second workspace
        // with the same name would be shadowed by the earlier one. New workspaces are never
        // presets, so they can be deleted.
        _config.Workspaces.Add(new Workspace
        {
            Name = name,
            VisibleTags = new List<string>(tags),
            IsPreset = false,
        });
        Save();
    }

    /// <summary>Rename an existing custom workspace.</summary>
    public void RenameWorkspace(string oldName, string newName)
    {
        // No IsPreset check here, so preset workspaces can be renamed as well.
        var ws = _config.Workspaces.FirstOrDefault(w =>
            w.Name.Equals(oldName, StringComparison.OrdinalIgnoreCase));
        if (ws == null)
            return;
        ws.Name = newName;
        // Keeps the active name pointing at the same workspace after a rename, for example
        // "Weekly" renamed to "Week" while active.
        if (_config.ActiveWorkspaceName.Equals(oldName, StringComparison.OrdinalIgnoreCase))
            _config.ActiveWorkspaceName = newName;
        Save();
    }

    /// <summary>Delete a custom workspace (preset workspaces cannot be deleted).</summary>
    public bool DeleteWorkspace(string name)
    {
        var ws = _config.Workspaces.FirstOrDefault(w =>
            w.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // False means nothing was removed, either because the name is unknown or because the
        // workspace is a preset.
        if (ws == null || ws.IsPreset)
            return false;

        _config.Workspaces.Remove(ws);
        // If the deleted workspace was active, the active name moves to the built-in "All
        // Features", which always resolves in GetWorkspace.
        if (_config.ActiveWorkspaceName.Equals(name, StringComparison.OrdinalIgnoreCase))
            _config.ActiveWorkspaceName = "All Features";
        Save();
        return true;
    }

    /// <summary>Update tags for a named workspace.</summary>
    public void UpdateWorkspaceTags(string name, List<string> tags)
    {
        var ws = _config.Workspaces.FirstOrDefault(w =>
            w.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (ws == null)
            return;
        // Stores a copy, so later changes to the caller's list don't reach the config.
        ws.VisibleTags = new List<string>(tags);
        Save();
    }

    /// <summary>Create default config with built-in workspaces.</summary>
    private static WorkspaceConfig CreateDefaults() => new()
    {
        ActiveWorkspaceName = "All Features",
        Workspaces = new List<Workspace>
        {
            new()
            {
                // Presets carry IsPreset = true, which makes DeleteWorkspace refuse them; they are
                // written to disk only when Load falls back to defaults without an error.
                Name = "Daily Driver",
                IsPreset = true,
                VisibleTags = new List<string>
                {
                    "Dashboard", "Bands", "Venues", "Diary",
                    "Bookings", "BookingsCurrent", "BookingsAvailability",
                    "Finance", "FinanceInvoices",
                    "Documents",
                }
            },
            new()
            {
                Name = "Weekly",
                IsPreset = true,
                VisibleTags = new List<string>
                {
                    "Dashboard",
                    "Bookings", "BookingsOverdue",
                    "Finance", "FinanceInvoices", "FinanceArtisteFees",
                    "FinanceAgentCommission", "FinanceCosts",
                    "Documents", "MailingList",
                }
            },
            new()
            {
                Name = "Analyst",
                IsPreset = true,
                VisibleTags = new List<string>
                {
                    "Dashboard",
                    "Bookings", "BookingsPast", "BookingsAnalyser",
                    "Finance", "FinanceReports",
                    "Backup",
                }
            },
        }
    };
}
