/*
 * Hosts the application's navigation shell, routing string tags from a NavigationView to page
 * types shown in a content frame, and filtering which menu items are visible according to the
 * active workspace from WorkspaceService. The constructor sets things up in a fixed order: it
 * applies the theme, indexes the menu items by tag, loads the workspace config, builds the
 * workspace pills and applies the active workspace, and then restores the saved pane position. The
 * gear pill runs a loop of dialogs. Buttons inside the editor dialog record a pending action in
 * two fields and close it, and the loop then carries that action out in a dialog of its own.
 * License state is shown in a status dot, status text and trial banner, and a repeating activation
 * dialog asks for a key until activation succeeds or the user exits.
 */
using CyroTec.Models;
using CyroTec.Pages;
using CyroTec.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace CyroTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// True puts the navigation pane at the top, false at the left. Read from settings at
        /// startup and flipped by the layout pills, which save it back as the strings "true" or
        /// "false".
        /// </summary>
        private bool _navIsTop;
        /// <summary>
        /// Replaced by the loaded config in the constructor. Only its ActiveWorkspaceName is read
        /// in this class.
        /// </summary>
        private WorkspaceConfig _workspaceConfig = new WorkspaceConfig();
        /// <summary>
        /// Flat index of every tagged menu item, nested ones included, filled by
        /// BuildNavItemsDictionary. ApplyWorkspace sets visibility only on items found here.
        /// </summary>
        private readonly Dictionary<string, NavigationViewItem> _navItemsByTag = new();
        /// <summary>
        /// Compared against pill button text by HighlightActivePill. The value "All Features" also
        /// makes RebuildMoreFooter hide the More entry.
        /// </summary>
        private string _activeWorkspaceName = "All Features";
        /// <summary>
        /// Set by buttons inside the workspace editor just before they hide it, and read by
        /// ShowWorkspaceEditorLoopAsync once ShowAsync returns. Reset to None at the start of every
        /// loop pass.
        /// </summary>
        private EditorAction _pendingAction = EditorAction.None;
        /// <summary>
        /// Name of the workspace row whose button set _pendingAction. Stays empty for AddNew and
        /// None.
        /// </summary>
        private string _pendingWorkspaceName = "";

        public MainWindow()
        {
            // Must run first, because every named element used below (NavView, ContentFrame, the
            // pill panels, the status texts) is created here.
            this.InitializeComponent();
            Title = "Events Management Database";

            // Resolved against the application base directory. If the file is missing, the window
            // keeps its default icon instead of failing.
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "app.ico");
            if (File.Exists(iconPath))
                AppWindow.SetIcon(iconPath);

            // Shuts down the database service when the window begins closing.
            this.AppWindow.Closing += (_, _) =>
            {
                DatabaseService.Instance.Shutdown();
            };

            ThemeService.ApplyTheme(ThemeService.Instance.LoadTheme(), this);

            // Must come before ApplyWorkspace, which can only show or hide items already in
            // _navItemsByTag.
            BuildNavItemsDictionary();

            _workspaceConfig = WorkspaceService.Instance.Load();
            // The saved active workspace name drives both the first ApplyWorkspace call and the
            // pill highlight.
            _activeWorkspaceName = _workspaceConfig.ActiveWorkspaceName;

            BuildWorkspacePills();
            ApplyWorkspace(_activeWorkspaceName);

            // Any exception while reading the setting or building the layout pills is swallowed,
            // so the window still opens with whatever pane mode it already had.
            try
            {
                _navIsTop = AppSettingsService.Instance.GetBool("UI", "NavPositionTop", false);
                BuildLayoutPills();
                ApplyNavLayout();
            }
            catch (Exception) { }

            // Selects the first entry of MenuItems whatever its tag, while the frame itself always
            // starts on DashboardPage.
            NavView.SelectedItem = NavView.MenuItems[0];
            ContentFrame.Navigate(typeof(DashboardPage));
        }

        /// <summary>
        /// Activated licenses get a green dot, the customer name and a collapsed trial banner.
        /// Otherwise the dot turns red and the text reads "Not licensed", and the banner's
        /// visibility is left as it was.
        /// </summary>
        public void UpdateLicenseStatus()
        {
            var client = LicenseClient.Instance;
            if (client.IsActivated)
            {
                LicenseStatusDot.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 16, 185, 129));
                LicenseStatusText.Text = $"Licensed to: {client.CustomerName}";
                TrialBanner.Visibility = Visibility.Collapsed;
            }
            else
            {
                LicenseStatusDot.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 211, 47, 47));
                LicenseStatusText.Text = "Not licensed";
            }
        }

        /// <summary>
        /// Shows the trial banner and puts the remaining days into the banner, window title and
        /// status text, with an amber dot. The banner and status texts use the singular only when
        /// the count is exactly 1: 1 gives "1 day remaining" and 3 gives "3 days remaining". Zero
        /// or negative counts are shown as given.
        /// </summary>
        public void ShowTrialBanner(int daysRemaining)
        {
            TrialBanner.Visibility = Visibility.Visible;
            TrialBannerText.Text = daysRemaining == 1
                ? "TRIAL VERSION — 1 day remaining"
                : $"TRIAL VERSION — {daysRemaining} days remaining";
            Title = $"Events Management Database — Trial ({daysRemaining} days remaining)";
            LicenseStatusDot.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 158, 11));
            LicenseStatusText.Text = $"Trial version — {daysRemaining} day{(daysRemaining == 1 ? "" : "s")} remaining";
        }

        // ------------------------------------------------------------------
        // Navigation
        // ------------------------------------------------------------------

        private void NavView_ItemInvoked(NavigationView sender,
            NavigationViewItemInvokedEventArgs args)
        {
            // The settings entry is recognised by this flag rather than by a tag, so it is handled
            // before the tag lookup and the detail text is cleared.
            if (args.IsSettingsInvoked)
            {
                StatusText.Text = "Viewing: Settings";
                StatusDetailText.Text = "";
                ContentFrame.Navigate(typeof(SettingsPage));
                return;
            }

            // An item without a tag gets an empty string, which matches no case in NavigateByTag.
            // The status text still changes, but the frame stays where it is.
            if (args.InvokedItemContainer is NavigationViewItem navItem)
            {
                var tag = navItem.Tag?.ToString() ?? "";
                StatusText.Text = $"Viewing: {navItem.Content}";
                StatusDetailText.Text = "";
                NavigateByTag(tag);
            }
        }

        /// <summary>
        /// Maps a menu tag to a page in this window's frame. Unknown tags do nothing. The parent
        /// "Finance" tag and "FinanceInvoices" both open InvoicesPage. There is no Settings case
        /// because ItemInvoked handles settings through IsSettingsInvoked. The tags given to footer
        /// items by RebuildMoreFooter are the same strings listed here.
        /// </summary>
        private void NavigateByTag(string tag)
        {
            switch (tag)
            {
                case "Dashboard":
                    ContentFrame.Navigate(typeof(DashboardPage));
                    break;
                case "Bands":
                    ContentFrame.Navigate(typeof(BandsPage));
                    break;
                case "Venues":
                    ContentFrame.Navigate(typeof(VenuesPage));
                    break;
                case "Diary":
                    ContentFrame.Navigate(typeof(DiaryPage));
                    break;
                case "Bookings":
                    ContentFrame.Navigate(typeof(BookingsPage));
                    break;
                case "BookingsAnalyser":
                    ContentFrame.Navigate(typeof(BookingsAnalyserPage));
                    break;
                case "BookingsCurrent":
                    ContentFrame.Navigate(typeof(BookingsCurrentPage));
                    break;
                case "BookingsAvailability":
                    ContentFrame.Navigate(typeof(BookingsAvailabilityPage));
                    break;
                case "BookingsPast":
                    ContentFrame.Navigate(typeof(BookingsPastPage));
                    break;
                case "BookingsOverdue":
                    ContentFrame.Navigate(typeof(BookingsOverduePage));
                    break;
                case "BookingsCancelled":
                    ContentFrame.Navigate(typeof(BookingsCancelledPage));
                    break;
                case "Documents":
                    ContentFrame.Navigate(typeof(DocumentsPage));
                    break;
                case "FinanceInvoices":
                case "Finance":
                    ContentFrame.Navigate(typeof(InvoicesPage));
                    break;
                case "FinanceArtisteFees":
                    ContentFrame.Navigate(typeof(FinanceArtisteFeesPage));
                    break;
                case "FinanceAgentCommission":
                    ContentFrame.Navigate(typeof(FinanceAgentCommissionPage));
                    break;
                case "FinanceSubAgentCommission":
                    ContentFrame.Navigate(typeof(FinanceSubAgentCommissionPage));
                    break;
                case "FinanceCosts":
                    ContentFrame.Navigate(typeof(FinanceCostsPage));
                    break;
                case "FinanceReports":
                    ContentFrame.Navigate(typeof(FinanceReportsPage));
                    break;
                case "FinanceJournals":
                    ContentFrame.Navigate(typeof(JournalsPage));
                    break;
                case "SubAgents":
                    ContentFrame.Navigate(typeof(SubAgentsPage));
                    break;
                case "MailingList":
                    ContentFrame.Navigate(typeof(MailingListPage));
                    break;
                case "Messages":
                    ContentFrame.Navigate(typeof(MessageHistoryPage));
                    break;
                case "Backup":
                    ContentFrame.Navigate(typeof(BackupPage));
                    break;
            }
        }

        /// <summary>
        /// Navigate back to the Dashboard page from inside another page's Frame.
        /// </summary>
        public static void NavigateToDashboard(Page callingPage)
        {
            // A page that is not hosted in a Frame is left alone.
            if (callingPage.Frame is Frame frame)
                frame.Navigate(typeof(DashboardPage));
        }

        /// <summary>
        /// Navigate to a specific workspace tag from inside another page's Frame.
        /// </summary>
        public static void NavigateToTag(Page callingPage, string tag)
        {
            // Unlike NavigateByTag, this navigates the calling page's own frame, and the tag table
            // below also includes "Settings".
            if (callingPage.Frame is not Frame frame) return;

            // A null type means the tag is unknown, and no navigation happens.
            var pageType = PageTypeForTag(tag);
            if (pageType != null)
                frame.Navigate(pageType);
        }

        /// <summary>
        /// The page a tag opens from inside another page; an unknown tag gives null and leaves the
        /// calling frame where it is.
        /// </summary>
        public static Type? PageTypeForTag(string tag) => tag switch
        {
            "Dashboard" => typeof(DashboardPage),
            "Bands" => typeof(BandsPage),
            "Venues" => typeof(VenuesPage),
            "Diary" => typeof(DiaryPage),
            "SubAgents" => typeof(SubAgentsPage),
            "Settings" => typeof(SettingsPage),
            "Bookings" => typeof(BookingsPage),
            "BookingsCurrent" => typeof(BookingsCurrentPage),
            "BookingsAvailability" => typeof(BookingsAvailabilityPage),
            "BookingsPast" => typeof(BookingsPastPage),
            "BookingsOverdue" => typeof(BookingsOverduePage),
            "BookingsCancelled" => typeof(BookingsCancelledPage),
            "BookingsAnalyser" => typeof(BookingsAnalyserPage),
            "FinanceInvoices" or "Finance" => typeof(InvoicesPage),
            "FinanceArtisteFees" => typeof(FinanceArtisteFeesPage),
            "FinanceAgentCommission" => typeof(FinanceAgentCommissionPage),
            "FinanceSubAgentCommission" => typeof(FinanceSubAgentCommissionPage),
            "FinanceCosts" => typeof(FinanceCostsPage),
            "FinanceReports" => typeof(FinanceReportsPage),
            "FinanceJournals" => typeof(JournalsPage),
            "Documents" => typeof(DocumentsPage),
            "MailingList" => typeof(MailingListPage),
            "Messages" => typeof(MessageHistoryPage),
            "Backup" => typeof(BackupPage),
            _ => null
        };

        // ------------------------------------------------------------------
        // Status bar detail helper
        // ------------------------------------------------------------------

        public static void UpdateStatusDetail(string detail)
        {
            // Static, so pages can reach the status bar without holding a window reference. It
            // finds the window through App.Window and does nothing if that is not a MainWindow. A
            // null detail is shown as an empty string.
            if ((Application.Current as App)?.Window is MainWindow mw)
                mw.StatusDetailText.Text = detail ?? "";
        }

        /// <summary>
        /// Rebuilds the index from scratch. Only the MenuItems tree is walked, so any item outside
        /// it must have its visibility set elsewhere.
        /// </summary>
        private void BuildNavItemsDictionary()
        {
            _navItemsByTag.Clear();
            foreach (var item in NavView.MenuItems)
            {
                if (item is NavigationViewItem nvi)
                    IndexNavItem(nvi);
            }
        }

        /// <summary>
        /// Recursive. An item with no tag is not indexed, but its children still are. If two items
        /// share a tag, the one visited later replaces the earlier one in the index.
        /// </summary>
        private void IndexNavItem(NavigationViewItem item)
        {
            var tag = item.Tag?.ToString();
            if (!string.IsNullOrEmpty(tag))
                _navItemsByTag[tag] = item;
            foreach (var child in item.MenuItems)
            {
                if (child is NavigationViewItem child2)
                    IndexNavItem(child2);
            }
        }

        // ------------------------------------------------------------------
        // Workspace management
        // ------------------------------------------------------------------

        private void ApplyWorkspace(string workspaceName)
        {
            // Stores the name first so HighlightActivePill, called at the end, marks the right
            // pill. An unknown name makes GetWorkspace return null, and every tag in AllTags is
            // then shown.
            _activeWorkspaceName = workspaceName;
            var ws = WorkspaceService.Instance.GetWorkspace(workspaceName);
            var visibleTags = ws?.VisibleTags ?? WorkspaceService.AllTags;
            // Only this exact name counts as the unfiltered workspace that hides the More footer.
            bool isAllFeatures = workspaceName == "All Features";

            // Build parent→children auto-show map
            var parentChildrenMap = new Dictionary<string, List<string>>
            {
                ["Bookings"] = new(){ "BookingsCurrent", "BookingsAvailability", "BookingsPast", "BookingsOverdue", "BookingsCancelled", "BookingsAnalyser" },
                ["Finance"] = new(){ "FinanceInvoices", "FinanceArtisteFees", "FinanceAgentCommission", "FinanceSubAgentCommission", "FinanceCosts", "FinanceReports", "FinanceJournals" }
            };

            // Dashboard is always visible, whatever the workspace lists.
            var effectiveVisible = new HashSet<string>(visibleTags);
            effectiveVisible.Add("Dashboard");

            // A group parent is shown when at least one of its children is visible, even if the
            // parent's own tag is not listed. For example, a workspace listing only
            // "BookingsOverdue" ends up with {BookingsOverdue, Dashboard, Bookings}. A parent
            // listed by tag with no visible children is still shown.
            foreach (var (parentTag, children) in parentChildrenMap)
            {
                if (children.Any(ct => effectiveVisible.Contains(ct)))
                    effectiveVisible.Add(parentTag);
            }

            // Every indexed item not in the effective set is collapsed, nested children included.
            foreach (var (tag, item) in _navItemsByTag)
                item.Visibility = effectiveVisible.Contains(tag) ? Visibility.Visible : Visibility.Collapsed;

            // The separator appears only when Backup is visible together with at least one of
            // MailingList, Messages or SubAgents. With Backup alone, or with those three but no
            // Backup, it is collapsed.
            bool showSeparator = (effectiveVisible.Contains("MailingList") ||
                                  effectiveVisible.Contains("Messages") ||
                                  effectiveVisible.Contains("SubAgents")) &&
                                 effectiveVisible.Contains("Backup");
            NavSeparator.Visibility = showSeparator ? Visibility.Visible : Visibility.Collapsed;

            // The footer is built from the same effective set, so it lists exactly the items this
            // workspace hides.
            RebuildMoreFooter(effectiveVisible, isAllFeatures);
            HighlightActivePill();
        }

        /// <summary>
        /// Fills the More footer with entries for the hidden items, so they can still be reached
        /// without switching workspace. Its children are cleared on every call, so repeated calls
        /// never stack up duplicates.
        /// </summary>
        private void RebuildMoreFooter(HashSet<string> effectiveVisible, bool isAllFeatures)
        {
            MoreFooterItem.MenuItems.Clear();

            if (isAllFeatures)
            {
                MoreFooterItem.Visibility = Visibility.Collapsed;
                return;
            }

            // Hidden top-level entries, including a group parent whose children are all hidden.
            // Because any visible child forces its parent visible, a hidden parent always means
            // the whole group is hidden, and that one entry stands for the group ("Bookings" opens
            // BookingsPage, "Finance" opens InvoicesPage).
            var topLevelHidden = WorkspaceService.AllNavItems
                .Where(n => n.parentTag == null && !effectiveVisible.Contains(n.tag))
                .ToList();

            // Hidden children are listed one by one only when their parent is visible. Children of
            // a hidden parent are covered by the parent's entry.
            var childHidden = WorkspaceService.AllNavItems
                .Where(n => n.parentTag != null &&
                            effectiveVisible.Contains(n.parentTag) &&
                            !effectiveVisible.Contains(n.tag))
                .ToList();

            // A workspace that hides nothing gets no More entry at all.
            if (topLevelHidden.Count == 0 && childHidden.Count == 0)
            {
                MoreFooterItem.Visibility = Visibility.Collapsed;
                return;
            }

            // AllNavItems entries are tuples of tag, display name and parent tag. The parent tag
            // is null for top-level items.
            foreach (var (tag, displayName, _) in topLevelHidden)
            {
                var navItem = new NavigationViewItem
                {
                    Content = displayName,
                    Tag = tag,
                    Icon = CloneIcon(tag)
                };
                MoreFooterItem.MenuItems.Add(navItem);
            }

            foreach (var (tag, displayName, parentTag) in childHidden)
            {
                // If no entry matches, FirstOrDefault returns a default tuple whose displayName is
                // null, and the raw parent tag is shown instead.
                var parentPath = WorkspaceService.AllNavItems
                    .FirstOrDefault(n => n.tag == parentTag).displayName ?? parentTag;

                // The entry reads as the parent's display name, " > ", then the child's display
                // name, because it is shown outside its group.
                var navItem = new NavigationViewItem
                {
                    Content = $"{parentPath} > {displayName}",
                    Tag = tag,
                    Icon = CloneIcon(tag)
                };
                MoreFooterItem.MenuItems.Add(navItem);
            }

            MoreFooterItem.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds a new FontIcon on each call from a tag-to-glyph table, so every footer entry gets
        /// its own icon element. Unknown tags get the same fallback glyph as Documents.
        /// </summary>
        private static IconElement CloneIcon(string tag)
        {
            var glyph = tag switch
            {
                "Dashboard" => "\uE80F",
                "Bands" => "\uE8D6",
                "Venues" => "\uE80A",
                "Diary" => "\uE8BF",
                "Bookings" => "\uE787",
                "BookingsCurrent" => "\uE81C",
                "BookingsAvailability" => "\uE8FB",
                "BookingsPast" => "\uE81C",
                "BookingsOverdue" => "\uE7BA",
                "BookingsCancelled" => "\uE711",
                "BookingsAnalyser" => "\uE9D2",
                "Documents" => "\uE8A5",
                "Finance" => "\uE825",
                "FinanceInvoices" => "\uE8A1",
                "FinanceArtisteFees" => "\uE8C7",
                "FinanceAgentCommission" => "\uE825",
                "FinanceSubAgentCommission" => "\uE779",
                "FinanceCosts" => "\uE7BF",
                "FinanceReports" => "\uE9D2",
                "FinanceJournals" => "\uE82D",
                "SubAgents" => "\uE779",
                "MailingList" => "\uE715",
                "Messages" => "\uE8BD",
                "Backup" => "\uE74C",
                _ => "\uE8A5"
            };
            return new FontIcon { Glyph = glyph };
        }

        /// <summary>
        /// Rebuilds the pill row from the current workspace list. Stale pills are removed first, so
        /// it can be called again after renames, additions or deletions.
        /// </summary>
        private void BuildWorkspacePills()
        {
            WorkspacePills.Children.Clear();

            // Build pills from the actual workspace list
            var allWorkspaces = WorkspaceService.Instance.GetAllWorkspaces();
            foreach (var ws in allWorkspaces)
            {
                var btn = CreatePillButton(ws.Name);
                // Saves the chosen workspace through the service before applying it, so the choice
                // is restored at the next start.
                btn.Click += (_, _) =>
                {
                    WorkspaceService.Instance.SetActiveWorkspace(ws.Name);
                    ApplyWorkspace(ws.Name);
                };
                WorkspacePills.Children.Add(btn);
            }

            // Gear button always last
            var gearBtn = new Button
            {
                Content = new FontIcon { Glyph = "\uE713", FontSize = 14 },
                Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                Padding = new Thickness(8, 4, 8, 4),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTipService.SetToolTip(gearBtn, "Manage Workspaces");
            gearBtn.Click += GearButton_Click;
            WorkspacePills.Children.Add(gearBtn);

            HighlightActivePill();
        }

        /// <summary>
        /// Shared style for workspace and layout pills. Its starting colours match the inactive
        /// state used by both highlight methods.
        /// </summary>
        private static Button CreatePillButton(string text)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(12, 4, 12, 4),
                CornerRadius = new CornerRadius(12),
                FontSize = 12,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)),
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Matches pills by their text against _activeWorkspaceName. If no pill carries that name,
        /// every pill is drawn as inactive. Active pills get a near-opaque white background with
        /// dark text, and the rest a faint translucent background with white text.
        /// </summary>
        private void HighlightActivePill()
        {
            foreach (var child in WorkspacePills.Children)
            {
                if (child is Button btn && btn.Content is string name)
                {
                    bool isActive = name == _activeWorkspaceName;
                    btn.Background = new SolidColorBrush(isActive
                        ? Color.FromArgb(220, 255, 255, 255)
                        : Color.FromArgb(40, 255, 255, 255));
                    btn.Foreground = new SolidColorBrush(isActive
                        ? Color.FromArgb(255, 30, 30, 30)
                        : Color.FromArgb(255, 255, 255, 255));
                    btn.BorderBrush = new SolidColorBrush(isActive
                        ? Color.FromArgb(255, 255, 255, 255)
                        : Color.FromArgb(100, 255, 255, 255));
                }
            }
        }

        // ------------------------------------------------------------------
        // Nav layout toggle pills
        // ------------------------------------------------------------------

        private void BuildLayoutPills()
        {
            // Button order matters: Sidebar is added first and Top Bar second, and
            // HighlightActiveLayoutPill relies on that order. Clicking the pill for the current
            // mode does nothing, so the setting is written only on a real change.
            LayoutPills.Children.Clear();

            var sidebarBtn = CreatePillButton("Sidebar");
            sidebarBtn.Click += (_, _) =>
            {
                if (_navIsTop)
                {
                    _navIsTop = false;
                    ApplyNavLayout();
                    HighlightActiveLayoutPill();
                    AppSettingsService.Instance.Set("UI", "NavPositionTop", "false");
                }
            };
            LayoutPills.Children.Add(sidebarBtn);

            var topbarBtn = CreatePillButton("Top Bar");
            topbarBtn.Click += (_, _) =>
            {
                if (!_navIsTop)
                {
                    _navIsTop = true;
                    ApplyNavLayout();
                    HighlightActiveLayoutPill();
                    AppSettingsService.Instance.Set("UI", "NavPositionTop", "true");
                }
            };
            LayoutPills.Children.Add(topbarBtn);

            HighlightActiveLayoutPill();
        }

        /// <summary>
        /// Only the pane display mode changes. Menu items and the frame are left as they are.
        /// </summary>
        private void ApplyNavLayout()
        {
            NavView.PaneDisplayMode = _navIsTop
                ? NavigationViewPaneDisplayMode.Top
                : NavigationViewPaneDisplayMode.Left;
        }

        private void HighlightActiveLayoutPill()
        {
            // Counts Buttons only, so index 0 is Sidebar and index 1 is Top Bar, as added by
            // BuildLayoutPills. Sidebar is active when _navIsTop is false, and Top Bar when it is
            // true.
            int idx = 0;
            foreach (var child in LayoutPills.Children)
            {
                if (child is Button btn)
                {
                    bool isActive = (idx == 0 && !_navIsTop) || (idx == 1 && _navIsTop);
                    btn.Background = new SolidColorBrush(isActive
                        ? Color.FromArgb(220, 255, 255, 255)
                        : Color.FromArgb(40, 255, 255, 255));
                    btn.Foreground = new SolidColorBrush(isActive
                        ? Color.FromArgb(255, 30, 30, 30)
                        : Color.FromArgb(255, 255, 255, 255));
                    btn.BorderBrush = new SolidColorBrush(isActive
                        ? Color.FromArgb(255, 255, 255, 255)
                        : Color.FromArgb(100, 255, 255, 255));
                    idx++;
                }
            }
        }

        // ------------------------------------------------------------------
        // Workspace Manager (gear button)
        // ------------------------------------------------------------------

        private async void GearButton_Click(object sender, RoutedEventArgs e)
        {
            // An async void event handler that awaits the whole editor session.
            await ShowWorkspaceEditorLoopAsync();
        }

        /// <summary>
        /// Each pass shows the editor, and the editor closes either through Done, leaving the
        /// action None and ending the loop, or through a row or Add button that records an action
        /// first. That action then runs in its own dialog after the editor has closed, because
        /// WinUI allows only one ContentDialog open at a time, and the editor reopens with a fresh
        /// workspace list. After the loop, the pills and menu are rebuilt so that renames, edits
        /// and deletions show up.
        /// </summary>
        private async Task ShowWorkspaceEditorLoopAsync()
        {
            bool keepOpen = true;
            while (keepOpen)
            {
                _pendingAction = EditorAction.None;
                _pendingWorkspaceName = "";
                // The returned flag is true exactly when an action was recorded. The None case
                // below also ends the loop, so the two checks agree.
                keepOpen = await ShowWorkspaceEditorAsync();

                switch (_pendingAction)
                {
                    case EditorAction.Rename:
                        await ExecuteRenameAsync(_pendingWorkspaceName);
                        break;
                    case EditorAction.EditItems:
                        await ExecuteEditItemsAsync(_pendingWorkspaceName);
                        break;
                    case EditorAction.Delete:
                        await ExecuteDeleteAsync(_pendingWorkspaceName);
                        break;
                    case EditorAction.AddNew:
                        await ExecuteAddNewAsync();
                        break;
                    case EditorAction.None:
                    default:
                        keepOpen = false;
                        break;
                }
            }

            BuildWorkspacePills();
            ApplyWorkspace(_activeWorkspaceName);
        }

        /// <summary>
        /// "All Features" gets no row, so it cannot be renamed, edited or deleted here. The add
        /// button is always present.
        /// </summary>
        private async Task<bool> ShowWorkspaceEditorAsync()
        {
            var panel = new StackPanel { Spacing = 12, MinWidth = 420 };

            var allWorkspaces = WorkspaceService.Instance.GetAllWorkspaces();

            // Close handle shared by all row builders — set before ShowAsync below
            ContentDialog? editorDialog = null;

            foreach (var ws in allWorkspaces.Where(w => w.Name != "All Features"))
            {
                var row = CreateWorkspaceRow(ws, () =>
                {
                    editorDialog?.Hide();
                });
                panel.Children.Add(row);
            }

            // "Add New Workspace" button always shown
            var addNewBtn = new Button
            {
                Content = "+ Add New Workspace",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0)
            };
            addNewBtn.Click += (_, _) =>
            {
                _pendingAction = EditorAction.AddNew;
                editorDialog?.Hide();
            };
            panel.Children.Add(addNewBtn);

            var dlg = new ContentDialog
            {
                Title = "Manage Workspaces",
                Content = new ScrollViewer { Content = panel, MaxHeight = 500, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                CloseButtonText = "Done",
                XamlRoot = Content.XamlRoot
            };

            editorDialog = dlg; // set handle before ShowAsync so lambdas can close it

            await editorDialog.ShowAsync();
            // True only if a button set an action before hiding the dialog. Pressing Done leaves
            // the action as None.
            return _pendingAction != EditorAction.None;
        }

        /// <summary>
        /// One row per workspace: a stretching name column and up to three auto-sized buttons. Each
        /// button only records the action and workspace name, then closes the editor through the
        /// callback. The real work happens in the loop.
        /// </summary>
        private Grid CreateWorkspaceRow(Workspace ws, Action closeDialog)
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Padding = new Thickness(0, 4, 0, 4)
            };

            // Preset workspaces are marked with a trailing " *".
            var nameText = new TextBlock
            {
                Text = ws.Name + (ws.IsPreset ? " *" : ""),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            Grid.SetColumn(nameText, 0);
            grid.Children.Add(nameText);

            // Rename
            var renameBtn = new Button { Content = "Rename", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0), FontSize = 12 };
            renameBtn.Click += (_, _) =>
            {
                _pendingAction = EditorAction.Rename;
                _pendingWorkspaceName = ws.Name;
                closeDialog();
            };
            Grid.SetColumn(renameBtn, 1);
            grid.Children.Add(renameBtn);

            // Edit Items
            var editItemsBtn = new Button { Content = "Edit Items", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0), FontSize = 12 };
            editItemsBtn.Click += (_, _) =>
            {
                _pendingAction = EditorAction.EditItems;
                _pendingWorkspaceName = ws.Name;
                closeDialog();
            };
            Grid.SetColumn(editItemsBtn, 2);
            grid.Children.Add(editItemsBtn);

            // Delete — only for non-preset workspaces
            if (!ws.IsPreset)
            {
                var deleteBtn = new Button
                {
                    Content = "Delete",
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(4, 0, 0, 0),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 211, 47, 47))
                };
                deleteBtn.Click += (_, _) =>
                {
                    _pendingAction = EditorAction.Delete;
                    _pendingWorkspaceName = ws.Name;
                    closeDialog();
                };
                Grid.SetColumn(deleteBtn, 3);
                grid.Children.Add(deleteBtn);
            }

            return grid;
        }

        /// <summary>
        /// Text is trimmed before use. An empty name, or one that only differs by surrounding
        /// spaces, changes nothing. The caret starts at the end of the current name.
        /// </summary>
        private async Task ExecuteRenameAsync(string currentName)
        {
            var textBox = new TextBox { Text = currentName, PlaceholderText = "Workspace name", SelectionStart = currentName.Length };
            var dlg = new ContentDialog
            {
                Title = "Rename Workspace",
                Content = textBox,
                PrimaryButtonText = "Rename",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            {
                var newName = textBox.Text.Trim();
                if (!string.IsNullOrEmpty(newName) && newName != currentName)
                {
                    WorkspaceService.Instance.RenameWorkspace(currentName, newName);
                    // Keeps the active name pointing at the renamed workspace, so the loop's final
                    // ApplyWorkspace and pill highlight still find it.
                    if (_activeWorkspaceName == currentName)
                        _activeWorkspaceName = newName;
                }
            }
        }

        /// <summary>
        /// A workspace that no longer exists is skipped. One checkbox is built per AllNavItems
        /// entry except Dashboard, with children indented by 24 pixels.
        /// </summary>
        private async Task ExecuteEditItemsAsync(string workspaceName)
        {
            var ws = WorkspaceService.Instance.GetWorkspace(workspaceName);
            if (ws == null) return;

            var currentTags = new HashSet<string>(ws.VisibleTags);
            var checkboxes = new List<(CheckBox cb, string tag)>();
            var itemPanel = new StackPanel { Spacing = 4 };
            foreach (var (tag, displayName, parentTag) in WorkspaceService.AllNavItems)
            {
                if (tag == "Dashboard") continue;
                var cb = new CheckBox
                {
                    Content = displayName,
                    IsChecked = currentTags.Contains(tag),
                    Margin = new Thickness(parentTag != null ? 24 : 0, 0, 0, 0)
                };
                checkboxes.Add((cb, tag));
                itemPanel.Children.Add(cb);
            }

            var dlg = new ContentDialog
            {
                Title = $"Edit Items — {workspaceName}",
                Content = new ScrollViewer { Content = itemPanel, MaxHeight = 400, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            {
                // Dashboard is always saved first even though it has no checkbox, so it can never
                // be removed from a workspace.
                var newTags = new List<string> { "Dashboard" };
                // Saved tags follow AllNavItems order. A parent's checkbox is independent of its
                // children: unchecking Bookings but keeping a Bookings child still shows Bookings,
                // because ApplyWorkspace adds it back.
                foreach (var (cb, tag) in checkboxes)
                {
                    if (cb.IsChecked == true)
                        newTags.Add(tag);
                }
                WorkspaceService.Instance.UpdateWorkspaceTags(workspaceName, newTags);
            }
        }

        private async Task ExecuteDeleteAsync(string name)
        {
            var dlg = new ContentDialog
            {
                Title = "Delete Workspace",
                Content = $"Are you sure you want to delete \"{name}\"?",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };

            if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            {
                WorkspaceService.Instance.DeleteWorkspace(name);
                // If the deleted workspace was active, the window falls back to "All Features" for
                // the final ApplyWorkspace.
                if (_activeWorkspaceName == name)
                    _activeWorkspaceName = "All Features";
            }
        }

        private async Task ExecuteAddNewAsync()
        {
            var textBox = new TextBox { PlaceholderText = "New workspace name" };
            var dlg = new ContentDialog
            {
                Title = "Add Workspace",
                Content = textBox,
                PrimaryButtonText = "Create",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            {
                var name = textBox.Text.Trim();
                if (!string.IsNullOrEmpty(name))
                {
                    // A new workspace starts with every tag visible and is not made active. An
                    // empty or blank name creates nothing.
                    WorkspaceService.Instance.AddWorkspace(name, new List<string>(WorkspaceService.AllTags));
                }
            }
        }

        // ------------------------------------------------------------------
        // LicenseClient activation dialog
        // ------------------------------------------------------------------

        public async Task<bool> ShowActivationDialogAsync()
        {
            // Each pass builds a new dialog, showing the machine ID and a key box prefilled with
            // any stored key. Input is forced to upper case. Exit or any other non-primary close
            // returns false. An empty key just reopens the dialog. A failed activation reopens it
            // with the client's status message shown in red, unless that message is "Not
            // activated". The method returns true only after ActivateAsync succeeds.
            var client = LicenseClient.Instance;

            while (true)
            {
                var panel = new StackPanel { Spacing = 12, MinWidth = 420 };
                panel.Children.Add(new TextBlock { Text = "This application requires a valid license to run.", TextWrapping = TextWrapping.Wrap });

                var machinePanel = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
                machinePanel.Children.Add(new TextBlock { Text = "Machine ID:", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                machinePanel.Children.Add(new TextBlock { Text = client.MachineId, IsTextSelectionEnabled = true, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 100, 100)) });
                panel.Children.Add(machinePanel);

                var keyBox = new TextBox { PlaceholderText = "XXXX-XXXX-XXXX-XXXX", Text = client.StoredLicenseKey ?? "", Header = "License Key", CharacterCasing = CharacterCasing.Upper };
                panel.Children.Add(keyBox);

                if (client.StatusMessage != "Not activated")
                {
                    panel.Children.Add(new TextBlock { Text = client.StatusMessage, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 211, 47, 47)), TextWrapping = TextWrapping.Wrap, FontSize = 12 });
                }

                var dialog = new ContentDialog
                {
                    Title = "License Activation",
                    Content = panel,
                    PrimaryButtonText = "Activate",
                    CloseButtonText = "Exit",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = Content.XamlRoot
                };

                var result = await dialog.ShowAsync();
                if (result != ContentDialogResult.Primary) return false;

                var key = keyBox.Text.Trim();
                if (string.IsNullOrEmpty(key)) { continue; }

                if (await client.ActivateAsync(key)) return true;
            }
        }

        /// <summary>
        /// None means the editor was closed with Done, which ends the workspace editor loop. Each
        /// other value names the follow-up dialog the loop runs before reopening the editor.
        /// </summary>
        private enum EditorAction
        {
            None = 0,
            Rename = 1,
            EditItems = 2,
            Delete = 3,
            AddNew = 4
        }
    }
}
