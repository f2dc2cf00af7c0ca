/*
 * Drives a master-detail page for browsing and editing sub-agents. LoadSubAgents reads sub-agents
 * and booking statistics for the chosen sort mode into fields, and ApplyFilter turns them into
 * display rows for the list. Selecting a row fills the edit form and loads that sub-agent's linked
 * bookings and payment totals. Save, delete, archive and restore each open their own short-lived
 * database context and then reload the list. A dirty flag, paused while the form is filled by
 * code, lets navigation ask before it drops unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinUIApp = Microsoft.UI.Xaml.Application;
using Windows.System;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;

namespace CyroTec.Pages
{
    public sealed partial class SubAgentsPage : Page
    {
        /// <summary>
        /// Sub-agents after sorting and the archived filter. ApplyFilter searches this list rather
        /// than the database, so search text needs no reload.
        /// </summary>
        private List<SubAgent> _allSubAgents = new();
        /// <summary>
        /// Entity taken from _allSubAgents, whose context is already disposed. Save, delete,
        /// archive and restore use only its Id and fetch a fresh tracked copy with FindAsync.
        /// </summary>
        private SubAgent? _selectedSubAgent;
        /// <summary>
        /// Tells SaveButton_Click whether to insert a new row or update _selectedSubAgent.
        /// AddButton_Click sets it and a list selection clears it.
        /// </summary>
        private bool _isNew;
        /// <summary>
        /// Set by the MarkDirty handlers. CheckDiscardChangesAsync reads it before any navigation
        /// that would replace the form.
        /// </summary>
        private bool _hasUnsavedChanges;
        /// <summary>
        /// True only while LoadDetails or ClearForm writes the controls, so the change events those
        /// writes raise do not count as user edits.
        /// </summary>
        private bool _suppressDirtyTracking;
        /// <summary>
        /// Filled only in MostUsed mode and cleared in the others. Missing Ids are read as zero
        /// bookings.
        /// </summary>
        private Dictionary<int, int> _subAgentBookingCounts = new();
        /// <summary>
        /// Filled only in MostRecent mode. ApplyFilter shows a date badge only for Ids present
        /// here.
        /// </summary>
        private Dictionary<int, DateTime> _subAgentLastBookingDates = new();
        private SortMode _sortMode = SortMode.Alphabetical;

        /// <summary>
        /// Chooses both the ordering in LoadSubAgents and the kind of badge ApplyFilter shows.
        /// </summary>
        private enum SortMode { Alphabetical, MostRecent, MostUsed }

        public SubAgentsPage()
        {
            InitializeComponent();
            // Handlers are attached before the first load so that any edits made after the form is
            // shown are tracked.
            WireDirtyTracking();
            // Async void, so the constructor returns before the data arrives and the loading panel
            // stays up until then.
            LoadSubAgents();
        }

        // ── Data ──────────────────────────────────────────────────────────────

        private async void LoadSubAgents()
        {
            try
            {
                // The loading panel stays visible until the query and filter finish. The catch
                // block restores the content grid if anything throws.
                LoadingPanel.Visibility = Visibility.Visible;
                ContentGrid.Visibility = Visibility.Collapsed;

                // A fresh context for each load, disposed at the end of the try block, so no
                // entity stays tracked between loads.
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                if (_sortMode == SortMode.MostUsed)
                {
                    // MostUsed counts only bookings dated within the last twelve months that are
                    // not cancelled. Example: two such bookings plus one from thirteen months ago
                    // give a count of 2.
                    var cutoff = DateTime.Today.AddMonths(-12);
                    _subAgentBookingCounts = await context.BookingSubAgents
                        .Where(bs => bs.Booking.EventDate >= cutoff
                                  && bs.Booking.Status != BookingStatus.Cancelled)
                        .GroupBy(bs => bs.SubAgentId)
                        .Select(g => new { SubAgentId = g.Key, Count = g.Count() })
                        .ToDictionaryAsync(x => x.SubAgentId, x => x.Count);

                    // The sort runs in memory after ToListAsync because it reads the counts
                    // dictionary. Example: A with 5, C with 5 and B with none sort as A, C, B,
                    // with ties broken by name.
                    _allSubAgents = (await context.SubAgents.ToListAsync())
                        .OrderByDescending(s => _subAgentBookingCounts.GetValueOrDefault(s.Id, 0))
                        .ThenBy(s => s.Name)
                        .ToList();
                    _subAgentLastBookingDates.Clear();
                }
                else if (_sortMode == SortMode.MostRecent)
                {
                    // Most recent event date per sub-agent, counting only Confirmed or Completed
                    // bookings. This can be a future date.
                    _subAgentLastBookingDates = await context.BookingSubAgents
                        .Where(bs => bs.Booking.Status == BookingStatus.Confirmed
                                  || bs.Booking.Status == BookingStatus.Completed)
                        .GroupBy(bs => bs.SubAgentId)
                        .Select(g => new { SubAgentId = g.Key, LastDate = g.Max(bs => bs.Booking.EventDate) })
                        .ToDictionaryAsync(x => x.SubAgentId, x => x.LastDate);

                    // Sub-agents with no qualifying booking default to DateTime.MinValue and so
                    // sort after all others, alphabetically among themselves.
                    _allSubAgents = (await context.SubAgents.ToListAsync())
                        .OrderByDescending(s => _subAgentLastBookingDates.GetValueOrDefault(s.Id, DateTime.MinValue))
                        .ThenBy(s => s.Name)
                        .ToList();
                    _subAgentBookingCounts.Clear();
                }
                else
                {
                    // Alphabetical order is done by the database query itself. Both statistics
                    // maps are emptied so no badges appear.
                    _allSubAgents = await context.SubAgents.OrderBy(s => s.Name).ToListAsync();
                    _subAgentBookingCounts.Clear();
                    _subAgentLastBookingDates.Clear();
                }

                // The archived filter runs after sorting. A null check box or an indeterminate
                // state gives a null, which the ?? turns into true, so archived sub-agents are
                // hidden unless the box is explicitly checked.
                if (!ShowArchivedCheck?.IsChecked ?? true)
                {
                    _allSubAgents = _allSubAgents.Where(s => s.IsActive).ToList();
                }

                // Counts are taken after the archived filter. With archived hidden, the active
                // count therefore equals the total.
                var activeCount = _allSubAgents.Count(s => s.IsActive);
                SummaryText.Text = $"{_allSubAgents.Count} sub-agent{(_allSubAgents.Count == 1 ? "" : "s")} ({activeCount} active)";

                // Re-applies the current search text so a reload keeps the user's filter.
                ApplyFilter(SearchBox?.Text ?? string.Empty);

                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;
                await ShowErrorDialog("Load Failed", ex.Message);
            }
        }

        // ── Filter & Sort ─────────────────────────────────────────────────────

        private void ApplyFilter(string searchText)
        {
            // Guards calls that come before the XAML controls exist.
            if (SubAgentsListView == null) return;

            var filtered = _allSubAgents.AsEnumerable();

            // Blank or whitespace search text shows everything. Otherwise a row matches if its
            // name, email or contact person contains the text, ignoring case. Null fields count as
            // empty.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                filtered = filtered.Where(s =>
                    (s.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (s.Email ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (s.ContactPerson ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase));
            }

            bool showCounts = _sortMode == SortMode.MostUsed;
            bool showDates = _sortMode == SortMode.MostRecent;

            // The date badge uses the accent colour from the app resource, or a copy at alpha 120
            // of 255 for dates already past.
            var accent = (SolidColorBrush)WinUIApp.Current.Resources["InvoicesBrush"];
            var fadedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(120,
                accent.Color.R, accent.Color.G, accent.Color.B));
            var greenBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 76, 175, 80));
            var greyBrush = new SolidColorBrush(Microsoft.UI.Colors.Gray);

            var listRows = filtered.Select(s =>
            {
                // In MostRecent mode the dictionary is empty, so this is always 0 and is not
                // shown.
                var bookingCount = _subAgentBookingCounts.GetValueOrDefault(s.Id, 0);
                string badgeLabel = "";
                bool showBadge = false;
                Brush badgeBrush = accent;

                // MostUsed shows a badge on every row, including "0" for sub-agents with no recent
                // bookings.
                if (showCounts)
                {
                    badgeLabel = bookingCount.ToString();
                    showBadge = true;
                }
                else if (showDates && _subAgentLastBookingDates.TryGetValue(s.Id, out var lastDate))
                {
                    badgeLabel = lastDate.ToString("d MMM yy", System.Globalization.CultureInfo.InvariantCulture);
                    showBadge = true;
                    // Today's date and future dates keep the full accent colour. Only dates before
                    // today are faded.
                    if (lastDate < DateTime.Today)
                        badgeBrush = fadedBrush;
                }

                // Archived rows are marked twice, with a name suffix and half opacity. The row is
                // still selectable.
                bool isArchived = !s.IsActive;
                return new SubAgentListRow
                {
                    Id = s.Id,
                    Name = isArchived ? s.Name + " (Archived)" : s.Name,
                    Email = string.IsNullOrWhiteSpace(s.Email) ? "No email" : s.Email,
                    StatusLabel = s.IsActive ? "Active" : "Inactive",
                    StatusBackground = s.IsActive ? greenBrush : greyBrush,
                    BadgeLabel = badgeLabel,
                    BadgeVisibility = showBadge ? Visibility.Visible : Visibility.Collapsed,
                    BadgeBrush = badgeBrush,
                    IsArchived = isArchived,
                    Opacity = isArchived ? 0.5 : 1.0
                };
            }).ToList();

            // New row objects are built on every call, so old and new rows never compare equal by
            // reference. Selection code matches rows by Id for this reason.
            SubAgentsListView.ItemsSource = listRows;

            if (ListCountText != null)
            {
                var totalCount = _allSubAgents.Count;
                var visibleCount = listRows.Count;
                // Example: searching "smith" with 3 matches out of 10 gives "Showing 3 of 10
                // sub-agents". With no search text it gives "10 sub-agents".
                ListCountText.Text = !string.IsNullOrWhiteSpace(searchText)
                    ? $"Showing {visibleCount} of {totalCount} sub-agent{(totalCount == 1 ? "" : "s")}"
                    : $"{totalCount} sub-agent{(totalCount == 1 ? "" : "s")}";
            }
        }

        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            ApplyFilter(SearchBox.Text);
        }

        /// <summary>
        /// The three sort buttons work as a radio group. Every button's checked state is set again
        /// even when the mode is unchanged, so clicking the active button cannot leave it
        /// unchecked.
        /// </summary>
        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            if (SortAlphaButton == null) return;

            var isAlpha = sender == SortAlphaButton;
            var isRecent = sender == SortRecentButton;
            var target = isAlpha ? SortMode.Alphabetical : isRecent ? SortMode.MostRecent : SortMode.MostUsed;

            SortAlphaButton.IsChecked = isAlpha;
            SortRecentButton.IsChecked = isRecent;
            SortUsedButton.IsChecked = !isAlpha && !isRecent;

            // Only a real change of mode reloads, because a reload queries the database again.
            if (target == _sortMode) return;
            _sortMode = target;
            LoadSubAgents();
        }

        private async void SubAgentsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also returns when the selection is cleared to null, for example by Add, Cancel or
            // Back.
            if (SubAgentsListView.SelectedItem is not SubAgentListRow row) return;

            if (_hasUnsavedChanges)
            {
                var proceed = await CheckDiscardChangesAsync();
                if (!proceed)
                {
                    // The handler is detached while the old selection is put back. Otherwise the
                    // reset would raise this event again and ask about unsaved changes a second
                    // time.
                    SubAgentsListView.SelectionChanged -= SubAgentsListView_SelectionChanged;
                    // The previous row is found by Id in the current rows. If it has been filtered
                    // out, or this is a new unsaved record, the selection becomes null and the
                    // form keeps the unsaved edits.
                    SubAgentsListView.SelectedItem = (_selectedSubAgent != null)
                        ? (SubAgentsListView.ItemsSource as System.Collections.IList)?.Cast<SubAgentListRow>()
                                                                                        .FirstOrDefault(r => r.Id == _selectedSubAgent.Id)
                        : null;
                    SubAgentsListView.SelectionChanged += SubAgentsListView_SelectionChanged;
                    return;
                }
            }

            // The row holds only display text, so the entity is looked up again by Id in the
            // loaded list.
            _selectedSubAgent = _allSubAgents.FirstOrDefault(s => s.Id == row.Id);
            if (_selectedSubAgent != null)
            {
                _isNew = false;
                LoadDetails(_selectedSubAgent);
                // Async void, so the form shows while the linked bookings are still loading.
                LoadLinkedBookings(_selectedSubAgent.Id);
                ShowDetails();
            }
        }

        // ── Form ──────────────────────────────────────────────────────────────

        private void LoadDetails(SubAgent sa)
        {
            // Every control write below raises change events. The flag makes the MarkDirty
            // handlers ignore them, and the dirty flag is reset at the end to be sure.
            _suppressDirtyTracking = true;

            NameTextBox.Text = sa.Name;
            ContactPersonTextBox.Text = sa.ContactPerson;
            SetMonikerValue(sa.Moniker);
            StandardFeeBox.Value = (double)sa.StandardFeePercent;
            EmailTextBox.Text = sa.Email;
            PhoneTextBox.Text = sa.Phone;
            // Relies on the combo items being in the same order as the ContactPreference values.
            // SaveButton_Click casts the index back the same way.
            PreferredContactCombo.SelectedIndex = (int)sa.PreferredContact;
            AddressTextBox.Text = sa.Address;
            NotesTextBox.Text = sa.Notes;
            IsActiveToggle.IsOn = sa.IsActive;

            DeleteButton.Visibility = Visibility.Visible;
            ArchiveButton.Visibility = Visibility.Visible;
            // The same button archives or restores. ArchiveButton_Click decides by the entity's
            // IsActive value.
            ArchiveButtonText.Text = sa.IsActive ? "Archive" : "Restore";

            _suppressDirtyTracking = false;
            _hasUnsavedChanges = false;
        }

        /// <summary>
        /// Selects the combo item whose text matches the moniker, ignoring case. If none matches,
        /// the value is shown as typed text. The selection is cleared first so a previous item
        /// cannot stay selected when there is no match.
        /// </summary>
        private void SetMonikerValue(string moniker)
        {
            MonikerComboBox.SelectedItem = null;
            for (int i = 0; i < MonikerComboBox.Items.Count; i++)
            {
                if (MonikerComboBox.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Content?.ToString(), moniker, StringComparison.OrdinalIgnoreCase))
                {
                    MonikerComboBox.SelectedIndex = i;
                    return;
                }
            }
            MonikerComboBox.Text = moniker;
        }

        private void ClearForm()
        {
            _suppressDirtyTracking = true;

            NameTextBox.Text = "";
            ContactPersonTextBox.Text = "";
            MonikerComboBox.SelectedItem = null;
            MonikerComboBox.Text = "";
            // NaN leaves the number box empty. SaveButton_Click stores an empty fee as 0.
            StandardFeeBox.Value = double.NaN;
            EmailTextBox.Text = "";
            PhoneTextBox.Text = "";
            PreferredContactCombo.SelectedIndex = 0;
            AddressTextBox.Text = "";
            NotesTextBox.Text = "";
            IsActiveToggle.IsOn = true;

            DeleteButton.Visibility = Visibility.Collapsed;
            ArchiveButton.Visibility = Visibility.Collapsed;

            // Only the name field has a validation message, so this clears all validation state.
            ClearValidationErrors();

            _suppressDirtyTracking = false;
            _hasUnsavedChanges = false;
        }

        /// <summary>
        /// Shows the field's error text and moves focus to the field so the user can correct it at
        /// once.
        /// </summary>
        private void ShowFieldError(Control field, TextBlock errorText)
        {
            errorText.Visibility = Visibility.Visible;
            field.Focus(FocusState.Programmatic);
        }

        private void ClearValidationErrors()
        {
            NameErrorText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hides the name error as soon as the user types, without waiting for the next save.
        /// </summary>
        private void NameTextBox_ValidationClear(object sender, TextChangedEventArgs e)
        {
            if (NameErrorText.Visibility == Visibility.Visible)
                NameErrorText.Visibility = Visibility.Collapsed;
        }

        // ── Master-Detail Mode ──────────────────────────────────────────────

        private bool IsNarrowMode()
        {
            // Narrow mode is a window width below 900. With no window yet, the page uses the wide
            // side-by-side layout.
            var win = ((App)WinUIApp.Current).Window;
            if (win == null) return false;
            return win.Bounds.Width < 900;
        }

        private void ShowDetails()
        {
            EmptyState.Visibility = Visibility.Collapsed;
            DetailsPanel.Visibility = Visibility.Visible;

            // In narrow mode the list column shrinks to zero and the details take the full width
            // with a back button. In wide mode only the panels inside the details area change.
            if (IsNarrowMode())
            {
                MasterPanel.Visibility = Visibility.Collapsed;
                MasterColumn.Width = new GridLength(0);
                DetailBorder.Visibility = Visibility.Visible;
                DetailColumn.Width = new GridLength(1, GridUnitType.Star);
                DetailBorder.Padding = new Thickness(0);
                BackToListButton.Visibility = Visibility.Visible;
            }
        }

        private void HideDetails()
        {
            EmptyState.Visibility = Visibility.Visible;
            DetailsPanel.Visibility = Visibility.Collapsed;

            // The booking panels are hidden here because they are filled separately by
            // LoadLinkedBookings.
            PaymentSummaryPanel.Visibility = Visibility.Collapsed;
            LinkedBookingsPanel.Visibility = Visibility.Collapsed;

            // Narrow mode restores the list to full width and hides the details column. Wide mode
            // keeps both columns.
            if (IsNarrowMode())
            {
                MasterPanel.Visibility = Visibility.Visible;
                MasterColumn.Width = new GridLength(1, GridUnitType.Star);
                MasterPanel.Margin = new Thickness(0);
                DetailBorder.Visibility = Visibility.Collapsed;
                DetailColumn.Width = new GridLength(0);
                BackToListButton.Visibility = Visibility.Collapsed;
            }
        }

        private async void BackToListButton_Click(object sender, RoutedEventArgs e)
        {
            // Stays on the form if the user chooses to keep unsaved edits.
            if (!await CheckDiscardChangesAsync())
                return;
            _hasUnsavedChanges = false;
            // The selection is cleared after the dirty flag is reset, so the selection handler
            // does not ask again.
            SubAgentsListView.SelectedItem = null;
            _selectedSubAgent = null;
            HideDetails();
        }

        // ── Linked Bookings ──────────────────────────────────────────────

        private async void LoadLinkedBookings(int subAgentId)
        {
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                // All link rows for this sub-agent with their booking and band, newest event
                // first.
                var linked = await context.BookingSubAgents
                    .Where(bs => bs.SubAgentId == subAgentId)
                    .Include(bs => bs.Booking).ThenInclude(b => b.Band)
                    .OrderByDescending(bs => bs.Booking.EventDate)
                    .ToListAsync();

                // With no links the panel still shows, but with a "no bookings" message and no
                // payment summary.
                if (linked.Count == 0)
                {
                    LinkedBookingsListView.Visibility = Visibility.Collapsed;
                    NoLinkedBookings.Visibility = Visibility.Visible;
                    PaymentSummaryPanel.Visibility = Visibility.Collapsed;
                    LinkedBookingsPanel.Visibility = Visibility.Visible;
                    return;
                }

                var greenBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 76, 175, 80));
                var redBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 211, 47, 47));

                var rows = linked.Select(bs => new LinkedBookingRow
                {
                    EventName = bs.Booking?.EventName ?? "",
                    ArtisteName = bs.Booking?.Band?.Name ?? "",
                    EventDate = bs.Booking?.EventDate.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    AgreedFee = bs.Booking != null ? $"£{bs.Booking.AgreedFee:N0}" : "",
                    FeePercentLabel = $"{bs.FeePercent:N1}%",
                    FeeAmountLabel = $"£{bs.FeeAmount:N2}",
                    PaidLabel = bs.Paid ? "Paid" : "Unpaid",
                    PaidBackground = bs.Paid ? greenBrush : redBrush
                }).ToList();

                LinkedBookingsListView.ItemsSource = rows;
                LinkedBookingsListView.Visibility = Visibility.Visible;
                NoLinkedBookings.Visibility = Visibility.Collapsed;
                LinkedBookingsPanel.Visibility = Visibility.Visible;

                // Totals come from the link rows, not from the booking fee. Example: fees of 100
                // paid and 50 unpaid give earned 150, paid 100 and outstanding 50.
                var totalEarned = linked.Sum(bs => bs.FeeAmount);
                var totalPaid = linked.Where(bs => bs.Paid).Sum(bs => bs.FeeAmount);
                var totalOutstanding = totalEarned - totalPaid;

                TotalEarnedText.Text = $"£{totalEarned:N2}";
                TotalPaidText.Text = $"£{totalPaid:N2}";
                TotalOutstandingText.Text = $"£{totalOutstanding:N2}";
                PaymentSummaryPanel.Visibility = Visibility.Visible;
            }
            catch
            {
                // Any load error hides both panels without a message.
                LinkedBookingsPanel.Visibility = Visibility.Collapsed;
                PaymentSummaryPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Display-only row for the sub-agent list. It holds ready-made text, brushes and opacity
        /// for binding, and its Id links back to the entity.
        /// </summary>
        private sealed class SubAgentListRow
        {
            public int Id { get; init; }
            public Brush? BadgeBrush { get; init; }
            public bool IsArchived { get; init; }
            public string Name { get; init; } = "";
            public string Email { get; init; } = "";
            public string StatusLabel { get; init; } = "";
            public SolidColorBrush StatusBackground { get; init; } = new SolidColorBrush(Microsoft.UI.Colors.Gray);
            public string BadgeLabel { get; init; } = "";
            public Visibility BadgeVisibility { get; init; } = Visibility.Collapsed;
            public double Opacity { get; init; } = 1.0;
        }

        /// <summary>
        /// Display-only row for the linked-bookings list, with every value already formatted as
        /// text.
        /// </summary>
        private class LinkedBookingRow
        {
            public string EventName { get; init; } = "";
            public string ArtisteName { get; init; } = "";
            public string EventDate { get; init; } = "";
            public string AgreedFee { get; init; } = "";
            public string FeePercentLabel { get; init; } = "";
            public string FeeAmountLabel { get; init; } = "";
            public string PaidLabel { get; init; } = "";
            public SolidColorBrush PaidBackground { get; init; } = new SolidColorBrush(Microsoft.UI.Colors.Gray);
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // A new record would replace the form, so unsaved edits are checked first.
            if (!await CheckDiscardChangesAsync())
                return;
            // The flag is set before the selection is cleared. The selection handler returns early
            // on null, so it does not reset the flag.
            _isNew = true;
            _selectedSubAgent = null;
            SubAgentsListView.SelectedItem = null;
            ClearForm();
            PaymentSummaryPanel.Visibility = Visibility.Collapsed;
            LinkedBookingsPanel.Visibility = Visibility.Collapsed;
            ShowDetails();
            NameTextBox.Focus(FocusState.Programmatic);
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            ClearValidationErrors();

            // A name is the only required field. On failure nothing is saved and focus moves to
            // the name box.
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                ShowFieldError(NameTextBox, NameErrorText);
                return;
            }

            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                SubAgent sa;

                if (_isNew)
                {
                    // CreatedDate is set only on insert. Updates leave it unchanged.
                    sa = new SubAgent();
                    sa.CreatedDate = DateTime.Now;
                    context.SubAgents.Add(sa);
                }
                else
                {
                    if (_selectedSubAgent == null) return;
                    // A missing row becomes an unsaved SubAgent whose Id is 0. The check below
                    // uses that to report "not found".
                    sa = await context.SubAgents.FindAsync(_selectedSubAgent.Id) ?? new SubAgent();
                    if (sa.Id == 0)
                    {
                        await ShowErrorDialog("Error", "Sub-agent not found.");
                        return;
                    }
                }

                sa.Name = NameTextBox.Text.Trim();
                sa.ContactPerson = ContactPersonTextBox.Text.Trim();
                // A selected combo item gives its text. Otherwise the free text typed in the
                // editable combo is used.
                sa.Moniker = MonikerComboBox.SelectedItem is ComboBoxItem monikerItem
                             ? monikerItem.Content?.ToString() ?? ""
                             : MonikerComboBox.Text?.Trim() ?? "";
                sa.StandardFeePercent = double.IsNaN(StandardFeeBox.Value) ? 0 : (decimal)StandardFeeBox.Value;
                sa.Email = EmailTextBox.Text.Trim();
                sa.Phone = PhoneTextBox.Text.Trim();
                // A selected index of -1 (no item) is stored as the first ContactPreference value.
                sa.PreferredContact = (ContactPreference)(PreferredContactCombo.SelectedIndex >= 0 ? PreferredContactCombo.SelectedIndex : 0);
                sa.Address = AddressTextBox.Text.Trim();
                sa.Notes = NotesTextBox.Text.Trim();
                sa.IsActive = IsActiveToggle.IsOn;

                await context.SaveChangesAsync();
                // Cleared before the reload and hide so later navigation does not ask to discard
                // changes that were just saved.
                _hasUnsavedChanges = false;
                // Not awaited, so the success dialog can appear while the list reloads.
                LoadSubAgents();
                HideDetails();
                // Still reads _isNew as it was at save time, because nothing above resets it.
                var msg = _isNew ? "Sub-agent added successfully!" : "Sub-agent updated successfully!";
                await ShowSuccessDialog("Success", msg);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Save Failed", ex.Message);
            }
        }

        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await CheckDiscardChangesAsync())
                return;
            _hasUnsavedChanges = false;
            SubAgentsListView.SelectedItem = null;
            HideDetails();
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Deleting is only possible for an existing, selected sub-agent.
            if (_selectedSubAgent == null) return;

            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                // Band and Venue are loaded only to build the blocking summary shown below.
                var linked = await context.BookingSubAgents
                    .Where(bs => bs.SubAgentId == _selectedSubAgent.Id)
                    .Include(bs => bs.Booking).ThenInclude(b => b.Band)
                    .Include(bs => bs.Booking).ThenInclude(b => b.Venue)
                    .OrderBy(bs => bs.Booking.EventDate)
                    .ToListAsync();

                // A sub-agent linked to any booking cannot be deleted. The user is offered
                // archiving instead.
                if (linked.Count > 0)
                {
                    // At most 15 bookings are listed. Example: 20 links give 15 lines plus "...
                    // and 5 more".
                    var summaryLines = linked
                        .Select(bs => bs.Booking)
                        .Where(b => b != null)
                        .Select(b => $"  {b?.EventDate:ddd d MMM yyyy} — {b?.Band?.Name ?? "?"} at {b?.Venue?.Name ?? "?"} ({b?.Status})")
                        .Take(15)
                        .ToList();

                    if (linked.Count > 15)
                        summaryLines.Add($"  ... and {linked.Count - 15} more");

                    var details = new StackPanel { Spacing = 8 };
                    details.Children.Add(new TextBlock
                    {
                        Text = $"This sub-agent is assigned to {linked.Count} booking(s) and cannot be permanently deleted.",
                        TextWrapping = TextWrapping.Wrap,
                    });

                    details.Children.Add(new ScrollViewer
                    {
                        MaxHeight = 250,
                        Content = new TextBlock
                        {
                            Text = string.Join("\n", summaryLines),
                            FontFamily = new FontFamily("Consolas"),
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap
                        }
                    });

                    details.Children.Add(new TextBlock
                    {
                        Text = "You can archive this sub-agent instead to hide them from active lists while preserving booking history.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = (Brush)WinUIApp.Current.Resources["TextFillColorSecondaryBrush"]
                    });

                    var blockedDialog = new ContentDialog
                    {
                        Title = "Cannot Delete Sub-Agent",
                        Content = details,
                        PrimaryButtonText = "Archive Instead",
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = XamlRootHelper.Get(this)
                    };

                    // Primary means "Archive Instead", which opens the usual archive confirmation.
                    var blockedResult = await blockedDialog.ShowAsync();
                    if (blockedResult == ContentDialogResult.Primary)
                    {
                        await PerformArchiveAsync();
                    }
                    return;
                }

                var dialog = new ContentDialog
                {
                    Title = "Delete Sub-Agent",
                    Content = $"Are you sure you want to permanently delete '{_selectedSubAgent.Name}'?\n\nThis cannot be undone.",
                    PrimaryButtonText = "Delete",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRootHelper.Get(this)
                };

                var result = await dialog.ShowAsync();
                if (result != ContentDialogResult.Primary) return;

                // A second context handles the delete. The first context stays open until the
                // method ends.
                using var deleteContext = DatabaseService.Instance.GetContext();
                if (deleteContext == null) return;

                // Any link rows present at delete time are removed in the same SaveChangesAsync as
                // the sub-agent.
                var linkedForDelete = await deleteContext.BookingSubAgents
                    .Where(bs => bs.SubAgentId == _selectedSubAgent.Id)
                    .ToListAsync();
                deleteContext.BookingSubAgents.RemoveRange(linkedForDelete);

                var sa = await deleteContext.SubAgents.FindAsync(_selectedSubAgent.Id);
                // If the sub-agent no longer exists, nothing is saved and no message is shown.
                if (sa != null)
                {
                    deleteContext.SubAgents.Remove(sa);
                    await deleteContext.SaveChangesAsync();
                    LoadSubAgents();
                    HideDetails();
                    await ShowSuccessDialog("Success", "Sub-agent deleted.");
                }
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Delete Failed", ex.Message);
            }
        }

        /// <summary>
        /// Shows or hides archived sub-agents by reloading. The filter is applied inside
        /// LoadSubAgents.
        /// </summary>
        private void ShowArchivedCheck_Changed(object sender, RoutedEventArgs e)
        {
            LoadSubAgents();
        }

        private async void ArchiveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSubAgent == null) return;
            // Decides by the loaded entity's IsActive value, matching the button text set in
            // LoadDetails.
            if (!_selectedSubAgent.IsActive)
            {
                await PerformRestoreAsync();
                return;
            }
            await PerformArchiveAsync();
        }

        private async Task PerformArchiveAsync()
        {
            try
            {
                if (_selectedSubAgent == null) return;

                // The default button is Cancel, so pressing Enter does not archive.
                var archiveDialog = new ContentDialog
                {
                    Title = "Archive Sub-Agent",
                    Content = $"Archive '{_selectedSubAgent.Name}'?\n\nThey will be hidden from active lists but all booking history will be preserved.",
                    PrimaryButtonText = "Archive",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRootHelper.Get(this)
                };
                var confirm = await archiveDialog.ShowAsync();
                if (confirm != ContentDialogResult.Primary) return;

                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                // Archiving only clears IsActive, so every booking link and history stays in
                // place.
                var sa = await context.SubAgents.FindAsync(_selectedSubAgent.Id);
                if (sa == null) return;
                sa.IsActive = false;
                await context.SaveChangesAsync();

                LoadSubAgents();
                HideDetails();
                await ShowSuccessDialog("Archived", $"'{sa.Name}' has been archived.");
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Archive Failed", ex.Message);
            }
        }

        private async Task PerformRestoreAsync()
        {
            try
            {
                if (_selectedSubAgent == null) return;

                var restoreDialog = new ContentDialog
                {
                    Title = "Restore Sub-Agent",
                    Content = $"Restore '{_selectedSubAgent.Name}' to active status?",
                    PrimaryButtonText = "Restore",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRootHelper.Get(this)
                };
                var confirm = await restoreDialog.ShowAsync();
                if (confirm != ContentDialogResult.Primary) return;

                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                var sa = await context.SubAgents.FindAsync(_selectedSubAgent.Id);
                if (sa == null) return;
                sa.IsActive = true;
                await context.SaveChangesAsync();

                LoadSubAgents();
                HideDetails();
                await ShowSuccessDialog("Restored", $"'{sa.Name}' has been restored to active status.");
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Restore Failed", ex.Message);
            }
        }

        // ── Dirty Tracking ──────────────────────────────────────────────────

        private void MarkDirty_Text(object sender, TextChangedEventArgs e) { if (!_suppressDirtyTracking) _hasUnsavedChanges = true; }
        /// <summary>
        /// Same rule as MarkDirty_Text: a value change counts as an edit only when the form is not
        /// being filled by code.
        /// </summary>
        private void MarkDirty_NumberBox(NumberBox sender, NumberBoxValueChangedEventArgs args) { if (!_suppressDirtyTracking) _hasUnsavedChanges = true; }
        private void MarkDirty_Toggle(object sender, RoutedEventArgs e) { if (!_suppressDirtyTracking) _hasUnsavedChanges = true; }

        /// <summary>
        /// Only these controls set the dirty flag. The moniker and preferred-contact combo boxes
        /// are not wired here.
        /// </summary>
        private void WireDirtyTracking()
        {
            NameTextBox.TextChanged += MarkDirty_Text;
            ContactPersonTextBox.TextChanged += MarkDirty_Text;
            EmailTextBox.TextChanged += MarkDirty_Text;
            PhoneTextBox.TextChanged += MarkDirty_Text;
            AddressTextBox.TextChanged += MarkDirty_Text;
            NotesTextBox.TextChanged += MarkDirty_Text;
            StandardFeeBox.ValueChanged += MarkDirty_NumberBox;
            IsActiveToggle.Toggled += MarkDirty_Toggle;
        }

        private async Task<bool> CheckDiscardChangesAsync()
        {
            // A clean form needs no prompt, so callers proceed at once.
            if (!_hasUnsavedChanges) return true;
            var dialog = new ContentDialog
            {
                Title = "Unsaved Changes",
                Content = "You have unsaved changes. Do you want to discard them?",
                PrimaryButtonText = "Discard",
                CloseButtonText = "Go Back",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRootHelper.Get(this)
            };
            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        }

        // ── Dialogs ──────────────────────────────────────────────────────

        private async Task ShowErrorDialog(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = XamlRootHelper.Get(this)
            };
            await dialog.ShowAsync();
        }

        private async Task ShowSuccessDialog(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = XamlRootHelper.Get(this)
            };
            await dialog.ShowAsync();
        }

        private void FocusSearchAccelerator_Invoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
        {
            // Marked handled so the key is not passed on to other handlers.
            SearchBox.Focus(FocusState.Programmatic);
            args.Handled = true;
        }

        private void BackToListAccelerator_Invoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
        {
            // Acts only while details are showing. Otherwise the key is left unhandled for other
            // handlers.
            if (DetailsPanel.Visibility == Visibility.Visible)
            {
                // Reuses the back button handler, so the unsaved-changes prompt applies to the
                // keyboard shortcut as well.
                BackToListButton_Click(this, new RoutedEventArgs());
                args.Handled = true;
            }
        }
    }
}
