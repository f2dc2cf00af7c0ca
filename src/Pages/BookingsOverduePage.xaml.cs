/*
 * Lists past bookings that still have unpaid money and lets the user mark payments as received or
 * send commission reminders. LoadData pulls past bookings that are not cancelled or rescheduled
 * into _allBookings, and that list is the shared cache for everything after it. ApplyFilter
 * narrows the cache by the active pill and the search text and projects it into BookingRow items
 * for the list. Selecting a row fills the detail panel through ShowDetail. Each payment toggle
 * asks for confirmation, saves to the database, mirrors the change onto the cached booking, then
 * re-runs the filter so settled bookings drop out of the list.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyroTec.Pages
{
    public sealed partial class BookingsOverduePage : Page
    {
        /// <summary>
        /// Cache of overdue bookings loaded once per LoadData. Filtering, selection lookup and
        /// reminder sending all read from it, and payment handlers update its objects in place
        /// after each save.
        /// </summary>
        private List<Booking> _allBookings = new();
        /// <summary>
        /// Booking shown in the detail panel. Every mark-as-paid handler returns early while this
        /// is null.
        /// </summary>
        private Booking? _selectedBooking;
        /// <summary>
        /// Stays false until LoadData has filled the cache, so ApplyFilter and the search handler
        /// do nothing before then.
        /// </summary>
        private bool _dataLoaded = false;
        /// <summary>
        /// Set while ShowDetail or a cancelled confirmation writes IsOn, so the toggle click
        /// handlers ignore those writes and react only to the user.
        /// </summary>
        private bool _suppressEvents = false;

        // ================================================================
        // NAV PILL — unified navigation dispatch
        // ================================================================
        private void NavPill_Click(object sender, RoutedEventArgs e)
        {
            // Only toggle buttons that carry a string Tag navigate. Any other sender is ignored.
            if (sender is ToggleButton btn && btn.Tag is string tag)
                MainWindow.NavigateToTag(this, tag);
        }

        /// <summary>
        /// Which payment kind the list shows. Each value pairs with one Is...Overdue predicate, and
        /// All means any of them.
        /// </summary>
        private enum OverdueFilter
        {
            All,
            Commission,
            VenueToArtiste,
            VenueToAgent,
            AgentToArtiste,
            SubAgent
        }

        /// <summary>
        /// Starts at All, so the first list shows every booking with at least one outstanding
        /// payment.
        /// </summary>
        private OverdueFilter _overdueFilter = OverdueFilter.All;

        // ================================================================
        // CONSTRUCTOR
        // ================================================================
        public BookingsOverduePage()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the pill buttons exist. The All pill is
            // highlighted before any data arrives.
            HighlightFilterPills();
            LoadData();
        }

        // ================================================================
        // DATA LOADING
        // ================================================================
        private async void LoadData()
        {
            // Cleared first so a reload blocks filtering and searching until the new list is
            // ready.
            _dataLoaded = false;
            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                ContentGrid.Visibility = Visibility.Collapsed;

                // The context is disposed when the try block ends. The bookings are used after
                // that only as plain in-memory objects.
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                // The date and status filters run in the database. The Include chains load
                // artiste, venue and sub-agent links so later filters and the detail panel can
                // read names without more queries.
                var allBookings = await context.Bookings
                    .Include(b => b.Band)
                    .Include(b => b.Venue)
                    .Include(b => b.BookingSubAgents)
                        .ThenInclude(bsa => bsa.SubAgent)
                    .Where(b => b.EventDate < DateTime.Today
                             && b.Status != BookingStatus.Cancelled
                             && b.Status != BookingStatus.Rescheduled)
                    .OrderBy(b => b.EventDate)
                    .ToListAsync();

                // IsBaseOverdue is checked after ToListAsync, so it is evaluated on the loaded
                // objects rather than in the query. The EventDate order from the query carries
                // through.
                _allBookings = allBookings
                    .Where(b => b.IsBaseOverdue)
                    .ToList();

                _dataLoaded = true;
                // Passes the current search text so a reload keeps whatever the user has typed.
                ApplyFilter(SearchBox?.Text ?? string.Empty);
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // The content grid is shown even on failure, so the page is not left stuck on the
                // loading panel behind the error dialog.
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;
                await ShowDialog("Load Error", ex.Message);
            }
        }

        // ================================================================
        // SORTING & FILTERING
        // ================================================================
        private static bool IsCommissionOverdue(Booking b) => !b.CommissionPaid && b.HasCommission;
        /// <summary>
        /// Has no sub-agent condition, so every booking can count as overdue here. The three rules
        /// below apply only when HasSubAgent is true.
        /// </summary>
        private static bool IsVenueToArtisteOverdue(Booking b) => !b.VenuePaidArtiste;
        private static bool IsVenueToAgentOverdue(Booking b) => b.HasSubAgent && !b.VenuePaidAgent;
        private static bool IsAgentToArtisteOverdue(Booking b) => b.HasSubAgent && !b.ArtistePaid;
        /// <summary>
        /// True when at least one linked sub-agent record is unpaid. One paid and one unpaid record
        /// still counts as overdue.
        /// </summary>
        private static bool IsSubAgentOverdue(Booking b) => b.HasSubAgent && b.BookingSubAgents.Any(sa => !sa.Paid);
        /// <summary>
        /// Used by the All filter. A booking in the cache that matches none of the five rules is
        /// left out of the All view as well.
        /// </summary>
        private static bool HasAnyOverduePayment(Booking b) =>
            IsCommissionOverdue(b) || IsVenueToArtisteOverdue(b) || IsVenueToAgentOverdue(b) ||
            IsAgentToArtisteOverdue(b) || IsSubAgentOverdue(b);

        /// <summary>
        /// Rebuilds the list from the cache: pill filter first, then the search filter, then
        /// projection to rows, then the count text and subtitle.
        /// </summary>
        private void ApplyFilter(string search)
        {
            // The null check on the list covers calls made before the XAML controls exist.
            if (!_dataLoaded || BookingsListView == null) return;

            // Each branch is a lazy Where over the cache, so the search filter stacks on top of it
            // before anything is enumerated.
            IEnumerable<Booking> filtered = _overdueFilter switch
            {
                OverdueFilter.Commission => _allBookings.Where(IsCommissionOverdue),
                OverdueFilter.VenueToArtiste => _allBookings.Where(IsVenueToArtisteOverdue),
                OverdueFilter.VenueToAgent => _allBookings.Where(IsVenueToAgentOverdue),
                OverdueFilter.AgentToArtiste => _allBookings.Where(IsAgentToArtisteOverdue),
                OverdueFilter.SubAgent => _allBookings.Where(IsSubAgentOverdue),
                _ => _allBookings.Where(HasAnyOverduePayment),
            };
            // _allBookings is already sorted by EventDate from LoadData.

            if (!string.IsNullOrWhiteSpace(search))
                filtered = filtered.Where(b =>
                    (b.Band?.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (b.Venue?.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (b.EventName.Contains(search, StringComparison.OrdinalIgnoreCase)));

            // Materialised once so the row projection and UpdateSubtitle work on the same list.
            var filteredList = filtered.ToList();

            var rows = filteredList.Select(b => new BookingRow
            {
                Id = b.Id,
                ArtisteName = b.Band?.Name ?? "Unknown Artiste",
                VenueName = b.Venue?.Name ?? "Unknown Venue",
                EventName = b.EventName,
                DayNumber = b.EventDate.Day.ToString(),
                MonthAbbr = b.EventDate.ToString("MMM", CultureInfo.InvariantCulture).ToUpper(),
                DaysOverdueLabel = FormatDaysOverdue(b.EventDate),
                AmountLabel = FormatAmountLabel(b),
            }).ToList();

            // Replaces ItemsSource with a fresh list, which drops any current row selection in the
            // view.
            BookingsListView.ItemsSource = rows;

            if (ListCountText != null)
            {
                // The total counts every cached booking, not only those matching the pill. With 10
                // cached and a search matching 3, the text reads "Showing 3 of 10 items".
                int total = _allBookings.Count;
                int showing = rows.Count;
                ListCountText.Text = string.IsNullOrWhiteSpace(search)
                    ? $"{total} item{(total == 1 ? "" : "s")}"
                    : $"Showing {showing} of {total} item{(total == 1 ? "" : "s")}";
            }

            // The subtitle uses the filtered count, so it reflects both the pill and the search.
            UpdateSubtitle(filteredList);
        }

        /// <summary>
        /// Picks the amount shown on each row from the active pill. The All view lists the overdue
        /// areas instead of an amount.
        /// </summary>
        private string FormatAmountLabel(Booking b)
        {
            return _overdueFilter switch
            {
                OverdueFilter.Commission => $"£{b.CommissionAmount:N2} commission",
                OverdueFilter.VenueToArtiste => $"£{b.AgreedFee:N2} fee",
                OverdueFilter.VenueToAgent => $"£{b.AgreedFee:N2} fee",
                OverdueFilter.AgentToArtiste => FormatArtistePaymentAmount(b),
                OverdueFilter.SubAgent => FormatSubAgentAmount(b),
                _ => FormatOverdueSummary(b),
            };
        }

        /// <summary>
        /// Artiste share is the fee minus commission minus all sub-agent fees, paid or not. For
        /// example, 1000 fee, 150 commission and 100 in sub-fees gives "£750.00 artiste share". A
        /// negative result is shown as zero.
        /// </summary>
        private static string FormatArtistePaymentAmount(Booking b)
        {
            var totalSubFees = b.BookingSubAgents?.Sum(sa => sa.FeeAmount) ?? 0;
            var artisteShare = b.AgreedFee - b.CommissionAmount - totalSubFees;
            return $"£{Math.Max(artisteShare, 0):N2} artiste share";
        }

        private static string FormatSubAgentAmount(Booking b)
        {
            // Only unpaid sub-agent fees are added up, so the figure drops as each sub-agent is
            // marked paid.
            var unpaidFees = b.BookingSubAgents?.Where(sa => !sa.Paid).Sum(sa => sa.FeeAmount) ?? 0;
            return $"£{unpaidFees:N2} sub-agent fee";
        }

        /// <summary>
        /// Lists the overdue areas in a fixed order, for example "commission, sub-agent". It checks
        /// the same predicates as HasAnyOverduePayment, so a row in the All view never shows an
        /// empty label.
        /// </summary>
        private static string FormatOverdueSummary(Booking b)
        {
            var flags = new List<string>();
            if (IsCommissionOverdue(b)) flags.Add("commission");
            if (IsVenueToArtisteOverdue(b)) flags.Add("venue→artiste");
            if (IsVenueToAgentOverdue(b)) flags.Add("venue→agent");
            if (IsAgentToArtisteOverdue(b)) flags.Add("agent→artiste");
            if (IsSubAgentOverdue(b)) flags.Add("sub-agent");
            return string.Join(", ", flags);
        }

        /// <summary>
        /// Writes the subtitle and copies the same text to the main window's status detail.
        /// </summary>
        private void UpdateSubtitle(List<Booking> filtered)
        {
            // The label is pluralised by adding "s" to this text, so with the All filter two
            // matches read "2 overdue payments".
            var kind = _overdueFilter switch
            {
                OverdueFilter.Commission => "commission",
                OverdueFilter.VenueToArtiste => "venue → artiste",
                OverdueFilter.VenueToAgent => "venue → agent",
                OverdueFilter.AgentToArtiste => "agent → artiste",
                OverdueFilter.SubAgent => "sub-agent",
                _ => "payment",
            };
            SubtitleText.Text = filtered.Count switch
            {
                0 => $"No overdue {kind}s — all up to date!",
                1 => $"1 overdue {kind}",
                _ => $"{filtered.Count} overdue {kind}s",
            };
            MainWindow.UpdateStatusDetail(SubtitleText.Text);
        }

        /// <summary>
        /// Days are counted from seven days after the event. An event 10 days ago shows "3 days",
        /// and one exactly 7 days ago shows "0 days".
        /// </summary>
        private static string FormatDaysOverdue(DateTime eventDate)
        {
            var daysOverdue = (DateTime.Today - eventDate.Date.AddDays(7)).Days;
            return daysOverdue == 1 ? "1 day" : $"{daysOverdue} days";
        }

        // ================================================================
        // FILTER PILLS
        // ================================================================
        private void FilterAll_Click(object sender, RoutedEventArgs e)
        { _overdueFilter = OverdueFilter.All;                   HighlightFilterPills(); ClearSelectionAndApply(); }
        /// <summary>
        /// Every pill handler follows the same three steps: set the filter, restyle the pills, then
        /// clear the selection and rebuild the list.
        /// </summary>
        private void FilterCommission_Click(object sender, RoutedEventArgs e)
        { _overdueFilter = OverdueFilter.Commission;            HighlightFilterPills(); ClearSelectionAndApply(); }
        private void FilterVenueToArtiste_Click(object sender, RoutedEventArgs e)
        { _overdueFilter = OverdueFilter.VenueToArtiste;        HighlightFilterPills(); ClearSelectionAndApply(); }
        private void FilterVenueToAgent_Click(object sender, RoutedEventArgs e)
        { _overdueFilter = OverdueFilter.VenueToAgent;          HighlightFilterPills(); ClearSelectionAndApply(); }
        private void FilterAgentToArtiste_Click(object sender, RoutedEventArgs e)
        { _overdueFilter = OverdueFilter.AgentToArtiste;        HighlightFilterPills(); ClearSelectionAndApply(); }
        private void FilterSubAgent_Click(object sender, RoutedEventArgs e)
        { _overdueFilter = OverdueFilter.SubAgent;              HighlightFilterPills(); ClearSelectionAndApply(); }

        /// <summary>
        /// The selection is cleared before the list is rebuilt, because the open booking may not
        /// match the new filter.
        /// </summary>
        private void ClearSelectionAndApply()
        {
            _selectedBooking = null;
            HideDetailsPanel();
            if (BookingsListView != null) BookingsListView.SelectedItem = null;
            ApplyFilter(SearchBox?.Text ?? string.Empty);
        }

        /// <summary>
        /// The null check covers a call made before the pill buttons exist. Brushes are created
        /// once here and shared by all six pills.
        /// </summary>
        private void HighlightFilterPills()
        {
            if (FilterAllButton == null) return;
            // Assumes the app resources define a Brush under this key. The cast throws if the
            // resource is missing or has another type.
            var accent = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["WarningBrush"];
            var white = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
            var subtleBackground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(20, 128, 128, 128));
            var subtleBorder = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(60, 128, 128, 128));

            StyleFilterPill(FilterAllButton, _overdueFilter == OverdueFilter.All, accent, white, subtleBackground, subtleBorder);
            StyleFilterPill(FilterCommissionButton, _overdueFilter == OverdueFilter.Commission, accent, white, subtleBackground, subtleBorder);
            StyleFilterPill(FilterVenueToArtisteButton, _overdueFilter == OverdueFilter.VenueToArtiste, accent, white, subtleBackground, subtleBorder);
            StyleFilterPill(FilterVenueToAgentButton, _overdueFilter == OverdueFilter.VenueToAgent, accent, white, subtleBackground, subtleBorder);
            StyleFilterPill(FilterAgentToArtisteButton, _overdueFilter == OverdueFilter.AgentToArtiste, accent, white, subtleBackground, subtleBorder);
            StyleFilterPill(FilterSubAgentButton, _overdueFilter == OverdueFilter.SubAgent, accent, white, subtleBackground, subtleBorder);
        }

        /// <summary>
        /// The active pill is filled with the accent colour and white text. Inactive pills invert
        /// that: accent text on a faint grey fill with a faint grey border.
        /// </summary>
        private static void StyleFilterPill(Button pill, bool isActive,
            Microsoft.UI.Xaml.Media.Brush accent, Microsoft.UI.Xaml.Media.Brush white,
            Microsoft.UI.Xaml.Media.Brush subtleBg, Microsoft.UI.Xaml.Media.Brush subtleBorder)
        {
            pill.Background = isActive ? accent : subtleBg;
            pill.Foreground = isActive ? white : accent;
            pill.BorderBrush = isActive ? accent : subtleBorder;
        }

        // ================================================================
        // SEARCH AND SELECTION
        // ================================================================
        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            // Ignores typing while data is loading. LoadData applies the box's current text itself
            // once loading ends.
            if (!_dataLoaded) return;
            ApplyFilter(SearchBox.Text);
        }

        private void BookingsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselecting, for example when ApplyFilter replaces the items, passes this check with
            // no row and leaves the panel as it is.
            if (BookingsListView.SelectedItem is BookingRow row)
            {
                // Rows hold only display text, so the full booking is looked up in the cache by
                // Id.
                _selectedBooking = _allBookings.FirstOrDefault(b => b.Id == row.Id);
                if (_selectedBooking != null)
                {
                    ShowDetail(_selectedBooking);
                    ShowDetailsPanel();
                }
            }
        }

        // ================================================================
        // DETAIL PANEL
        // ================================================================
        private void ShowDetail(Booking b)
        {
            // Raised for the whole method because it sets several toggle IsOn values. It is only
            // cleared at the end, so an exception partway through would leave it raised.
            _suppressEvents = true;

            var overdueAreas = new List<string>();
            if (IsCommissionOverdue(b)) overdueAreas.Add($"Commission (£{b.CommissionAmount:N2})");
            if (IsVenueToArtisteOverdue(b)) overdueAreas.Add("Venue → Artiste");
            if (IsVenueToAgentOverdue(b)) overdueAreas.Add("Venue → Agent");
            if (IsAgentToArtisteOverdue(b)) overdueAreas.Add("Agent → Artiste");
            if (IsSubAgentOverdue(b)) overdueAreas.Add("Sub-Agent");
            // Uses the same seven-day offset as FormatDaysOverdue. Adding 7 back below gives the
            // number of days since the event.
            var daysOverdue = (DateTime.Today - b.EventDate.Date.AddDays(7)).Days;
            if (overdueAreas.Count > 0)
                OverdueAlertText.Text = $"Overdue {daysOverdue} day{(daysOverdue == 1 ? "" : "s")}: {string.Join(", ", overdueAreas)}";
            else
                OverdueAlertText.Text = $"Event was {daysOverdue + 7} days ago — all payments received";

            // The reminder line appears only once a reminder date exists. It then lists which of
            // the 7, 14 and 30-day reminders are flagged.
            if (b.LastReminderSentDate.HasValue)
            {
                var sent = new List<string>();
                if (b.Reminder7Sent) sent.Add("7-day");
                if (b.Reminder14Sent) sent.Add("14-day");
                if (b.Reminder30Sent) sent.Add("30-day");
                LastReminderText.Text = $"Reminders sent: {string.Join(", ", sent)} " +
                                        $"(last: {b.LastReminderSentDate.Value:dd MMM yyyy})";
            }
            else
            {
                LastReminderText.Text = string.Empty;
            }

            ArtisteText.Text = b.Band?.Name ?? "Unknown Artiste";
            VenueText.Text = b.Venue?.Name ?? "Unknown Venue";
            EventNameText.Text = b.EventName;
            EventDateText.Text = b.EventDate.ToString("dddd dd MMMM yyyy", CultureInfo.InvariantCulture);
            ArrivalTimeText.Text = FormatTime(b.ArrivalTime);
            StartTimeText.Text = FormatTime(b.StartTime);
            EndTimeText.Text = FormatTime(b.EndTime);

            if (b.HasCommission)
            {
                CommissionSection.Visibility = Visibility.Visible;
                AgreedFeeText.Text = $"£{b.AgreedFee:N2}";
                // A flat commission above zero takes priority over the percentage when showing how
                // the commission is worked out.
                CommissionPercentText.Text = b.CommissionFlat > 0
                    ? $"Flat £{b.CommissionFlat:N2}"
                    : $"{b.CommissionPercent:N0}%";
                CommissionAmountText.Text = $"£{b.CommissionAmount:N2}";
                CommissionPaidCheckBox.IsOn = b.CommissionPaid;
                CommissionPaidDateText.Text = b.CommissionPaid && b.CommissionPaidDate.HasValue
                    ? $"Received {b.CommissionPaidDate.Value:dd MMM yyyy}" : string.Empty;
            }
            else { CommissionSection.Visibility = Visibility.Collapsed; }

            VenuePaidCheckBox.IsOn = b.VenuePaidArtiste;
            VenuePaidDateText.Text = b.VenuePaidArtiste && b.VenuePaidDate.HasValue
                ? $"Paid {b.VenuePaidDate.Value:dd MMM yyyy}" : string.Empty;

            // The venue→agent, agent→artiste and sub-agent sections appear only for bookings with
            // sub-agents, matching the overdue rules that need HasSubAgent.
            if (b.HasSubAgent)
            {
                VenueToAgentSection.Visibility = Visibility.Visible;
                VenueToAgentFeeText.Text = $"£{b.AgreedFee:N2}";
                VenuePaidAgentCheckBox.IsOn = b.VenuePaidAgent;
                VenuePaidAgentDateText.Text = b.VenuePaidAgent && b.VenuePaidAgentDate.HasValue
                    ? $"Paid {b.VenuePaidAgentDate.Value:dd MMM yyyy}" : string.Empty;

                AgentToArtisteSection.Visibility = Visibility.Visible;
                ArtistePaidCheckBox.IsOn = b.ArtistePaid;
                ArtistePaidDateText.Text = b.ArtistePaid && b.ArtistePaidDate.HasValue
                    ? $"Paid {b.ArtistePaidDate.Value:dd MMM yyyy}" : string.Empty;

                SubAgentSection.Visibility = Visibility.Visible;
                // Cleared first so that moving between bookings does not pile up lines from the
                // previous booking.
                SubAgentDetailsPanel.Children.Clear();
                foreach (var bsa in b.BookingSubAgents)
                {
                    var name = bsa.SubAgent?.Name ?? "Unknown Sub-Agent";
                    var amount = bsa.FeeAmount;
                    var nameText = new TextBlock
                    {
                        Text = $"{name} — {bsa.FeePercent:N0}% (£{amount:N2})" + (bsa.Paid ? " ✔" : ""),
                        Style = (Style)Application.Current.Resources["BodyTextBlockStyle"]
                    };
                    SubAgentDetailsPanel.Children.Add(nameText);
                }

                // The single toggle always acts on the first unpaid sub-agent. Its record Id is
                // stored in Tag for the click handler, and after each save ShowDetail moves the
                // toggle on to the next unpaid one.
                var firstUnpaid = b.BookingSubAgents.FirstOrDefault(sa => !sa.Paid);
                if (firstUnpaid != null)
                {
                    SubAgentPaidCheckBox.IsOn = false;
                    SubAgentPaidCheckBox.Tag = firstUnpaid.Id;
                    SubAgentPaidCheckBox.Header = "Mark " + (firstUnpaid.SubAgent?.Name ?? "Sub-Agent") + " as paid";
                    SubAgentPaidDateText.Text = string.Empty;
                    SubAgentPaidCheckBox.IsEnabled = true;
                }
                else
                {
                    // With nothing left unpaid, the toggle is shown on and disabled, and the date
                    // shown is the most recent PaidDate among the sub-agents.
                    SubAgentPaidCheckBox.IsOn = true;
                    SubAgentPaidCheckBox.Header = "All sub-agent commissions paid";
                    SubAgentPaidCheckBox.IsEnabled = false;
                    var lastPaid = b.BookingSubAgents.Where(sa => sa.PaidDate.HasValue)
                        .OrderByDescending(sa => sa.PaidDate).FirstOrDefault();
                    SubAgentPaidDateText.Text = lastPaid != null && lastPaid.PaidDate.HasValue
                        ? $"Paid {lastPaid.PaidDate.Value:dd MMM yyyy}" : string.Empty;
                }
            }
            else
            {
                VenueToAgentSection.Visibility = Visibility.Collapsed;
                AgentToArtisteSection.Visibility = Visibility.Collapsed;
                SubAgentSection.Visibility = Visibility.Collapsed;
            }

            if (!string.IsNullOrWhiteSpace(b.Notes))
            {
                NotesText.Text = b.Notes;
                NotesBorder.Visibility = Visibility.Visible;
            }
            else { NotesBorder.Visibility = Visibility.Collapsed; }

            _suppressEvents = false;
        }

        /// <summary>
        /// Formats a time of day by adding it to today's midnight, so 19:30 shows as "7:30 PM". The
        /// format uses the current culture.
        /// </summary>
        private static string FormatTime(TimeSpan ts) => DateTime.Today.Add(ts).ToString("h:mm tt");

        // ================================================================
        // MARK-AS-PAID HANDLERS
        // ================================================================
        private async void CommissionPaidCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Reads IsOn after the user's click, so paid is the state the user is asking for.
            if (_suppressEvents || _selectedBooking == null) return;
            var paid = CommissionPaidCheckBox.IsOn;
            var msg = paid
                ? "Mark commission as received? This booking may be removed from the overdue list."
                : "Mark commission as not received? This will clear the received date.";
            // If the user declines, the toggle is put back to its previous state while events are
            // suppressed, and nothing is saved.
            if (!await ConfirmAsync("Commission Payment", msg)) { _suppressEvents = true; CommissionPaidCheckBox.IsOn = !paid; _suppressEvents = false; return; }
            await PatchBookingAsync(b =>
            {
                // A new date is stamped only when moving from unpaid to paid, so saving paid again
                // keeps the original received date. Unpaid always clears the date.
                if (paid && !b.CommissionPaid) b.CommissionPaidDate = DateTime.Now;
                else if (!paid) b.CommissionPaidDate = null;
                b.CommissionPaid = paid;
            });
            CommissionPaidDateText.Text = paid ? $"Received {DateTime.Now:dd MMM yyyy}" : string.Empty;
            // Re-checks the booking against the active filter, which may close the panel and drop
            // the row from the list.
            RefreshAfterPaymentChange();
        }

        private async void VenuePaidCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            var paid = VenuePaidCheckBox.IsOn;
            var msg = paid
                ? "Mark venue as having paid the artiste? This will record today's date."
                : "Mark venue payment as not received? This will clear the payment date.";
            if (!await ConfirmAsync("Venue Payment", msg)) { _suppressEvents = true; VenuePaidCheckBox.IsOn = !paid; _suppressEvents = false; return; }
            // Follows the same confirm, patch and refresh steps as the commission handler, for the
            // venue-to-artiste flag and its date.
            await PatchBookingAsync(b =>
            {
                if (paid && !b.VenuePaidArtiste) b.VenuePaidDate = DateTime.Now;
                else if (!paid) b.VenuePaidDate = null;
                b.VenuePaidArtiste = paid;
            });
            VenuePaidDateText.Text = paid ? $"Paid {DateTime.Now:dd MMM yyyy}" : string.Empty;
            RefreshAfterPaymentChange();
        }

        private async void VenuePaidAgentCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            var paid = VenuePaidAgentCheckBox.IsOn;
            var msg = paid
                ? "Mark venue as having paid the agent? This will record today's date."
                : "Mark venue-to-agent payment as not received? This will clear the payment date.";
            if (!await ConfirmAsync("Venue → Agent Payment", msg)) { _suppressEvents = true; VenuePaidAgentCheckBox.IsOn = !paid; _suppressEvents = false; return; }
            // Same pattern for the venue-to-agent flag. That section is only visible for bookings
            // with sub-agents.
            await PatchBookingAsync(b =>
            {
                if (paid && !b.VenuePaidAgent) b.VenuePaidAgentDate = DateTime.Now;
                else if (!paid) b.VenuePaidAgentDate = null;
                b.VenuePaidAgent = paid;
            });
            VenuePaidAgentDateText.Text = paid ? $"Paid {DateTime.Now:dd MMM yyyy}" : string.Empty;
            RefreshAfterPaymentChange();
        }

        private async void ArtistePaidCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            var paid = ArtistePaidCheckBox.IsOn;
            var msg = paid
                ? "Mark agent as having paid the artiste? This will record today's date."
                : "Mark agent-to-artiste payment as not made? This will clear the payment date.";
            if (!await ConfirmAsync("Agent → Artiste Payment", msg)) { _suppressEvents = true; ArtistePaidCheckBox.IsOn = !paid; _suppressEvents = false; return; }
            // Same pattern for the agent-to-artiste flag and its date.
            await PatchBookingAsync(b =>
            {
                if (paid && !b.ArtistePaid) b.ArtistePaidDate = DateTime.Now;
                else if (!paid) b.ArtistePaidDate = null;
                b.ArtistePaid = paid;
            });
            ArtistePaidDateText.Text = paid ? $"Paid {DateTime.Now:dd MMM yyyy}" : string.Empty;
            RefreshAfterPaymentChange();
        }

        private async void SubAgentPaidCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            var paid = SubAgentPaidCheckBox.IsOn;
            // The target record comes from the Tag that ShowDetail set. The handler stops if there
            // is no Tag or if the record is no longer on the cached booking.
            if (SubAgentPaidCheckBox.Tag is not int subAgentRecordId) return;
            var sa = _selectedBooking.BookingSubAgents.FirstOrDefault(s => s.Id == subAgentRecordId);
            if (sa == null) return;
            var subAgentName = sa.SubAgent?.Name ?? "Sub-Agent";
            var msg = paid
                ? $"Mark {subAgentName} commission as paid? This will record today's date."
                : $"Mark {subAgentName} commission as not paid? This will clear the payment date.";
            if (!await ConfirmAsync("Sub-Agent Payment", msg)) { _suppressEvents = true; SubAgentPaidCheckBox.IsOn = !paid; _suppressEvents = false; return; }
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;
                // Updates one sub-agent link row directly rather than going through
                // PatchBookingAsync, which only handles the booking itself.
                var subAgentEntity = await context.Set<BookingSubAgent>().FindAsync(subAgentRecordId);
                if (subAgentEntity != null) { subAgentEntity.Paid = paid; subAgentEntity.PaidDate = paid ? DateTime.Now : null; await context.SaveChangesAsync(); }
                // The cached record is updated only after the save returns. A save exception jumps
                // to the catch block first and skips the refresh.
                sa.Paid = paid; sa.PaidDate = paid ? DateTime.Now : null;
            }
            catch (Exception ex) { await ShowDialog("Save Error", ex.Message); return; }
            RefreshAfterPaymentChange();
        }

        /// <summary>
        /// Decides whether the open booking still belongs in the current view. For example, marking
        /// commission paid under the Commission pill closes the panel and removes the row.
        /// </summary>
        private void RefreshAfterPaymentChange()
        {
            if (_selectedBooking == null) return;

            var stillOverdue = _overdueFilter switch
            {
                OverdueFilter.Commission => IsCommissionOverdue(_selectedBooking),
                OverdueFilter.VenueToArtiste => IsVenueToArtisteOverdue(_selectedBooking),
                OverdueFilter.VenueToAgent => IsVenueToAgentOverdue(_selectedBooking),
                OverdueFilter.AgentToArtiste => IsAgentToArtisteOverdue(_selectedBooking),
                OverdueFilter.SubAgent => IsSubAgentOverdue(_selectedBooking),
                _ => HasAnyOverduePayment(_selectedBooking),
            };
            // The booking stays in the cache, so switching to another pill can still show it if it
            // has other unpaid areas.
            if (!stillOverdue) { _selectedBooking = null; HideDetailsPanel(); ApplyFilter(SearchBox?.Text ?? string.Empty); return; }
            // Still overdue: the panel is redrawn so the sub-agent toggle and alert text reflect
            // the change, then the row labels are rebuilt.
            ShowDetail(_selectedBooking);
            ApplyFilter(SearchBox?.Text ?? string.Empty);
        }

        /// <summary>
        /// Applies a change to a freshly loaded copy of the booking, saves it, then applies the
        /// same change to the cached object, so the cache only changes after a successful save.
        /// </summary>
        private async System.Threading.Tasks.Task PatchBookingAsync(Action<Booking> patch)
        {
            if (_selectedBooking == null) return;
            // Captured before the first await so the save goes to the booking that was open when
            // the toggle was clicked.
            var target = _selectedBooking;
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;
                var entity = await context.Bookings.FindAsync(target.Id);
                if (entity == null) return;
                patch(entity);
                await context.SaveChangesAsync();
                // The patch runs a second time on the cache. Its unpaid-to-paid check reads the
                // cached flag, which is still unchanged at this point, so it stamps a date too.
                patch(target);
            }
            catch (Exception ex) { await ShowDialog("Save Error", ex.Message); }
        }

        // ================================================================
        // SEND REMINDERS
        // ================================================================
        private async void SendRemindersButton_Click(object sender, RoutedEventArgs e)
        {
            // With email not configured, the user can go to Settings and no reminders are
            // considered.
            if (!EmailService.Instance.IsConfigured())
            {
                var dialog = new ContentDialog
                {
                    Title = "Email Not Configured",
                    Content = "SMTP settings have not been configured yet.\n\nWould you like to go to Settings now to enter your email server details?",
                    PrimaryButtonText = "Go to Settings",
                    CloseButtonText = "Cancel",
                    XamlRoot = XamlRoot,
                    DefaultButton = ContentDialogButton.Primary
                };
                var result = await dialog.ShowAsync();
                if (result == ContentDialogResult.Primary) Frame?.Navigate(typeof(SettingsPage));
                return;
            }

            // Only bookings with unpaid commission get reminders. The other overdue kinds are
            // never included here.
            var eligible = _allBookings.Where(b => IsCommissionOverdue(b)).ToList();
            var toSend = new List<(Booking booking, int tier, int daysAfter)>();
            var skippedNoContact = new List<Booking>();
            foreach (var b in eligible)
            {
                // Tier 0 means no threshold has been reached, or every reached tier has already
                // been sent.
                var (tier, daysAfter) = GetNextReminderTier(b);
                if (tier == 0) continue;
                // A booking with no artiste falls back to email and then fails the contact check,
                // so it ends up in the skipped list.
                var pref = b.Band?.PreferredContact ?? ContactPreference.Email;
                var hasDetail = pref == ContactPreference.Email
                    ? !string.IsNullOrWhiteSpace(b.Band?.Email)
                    : !string.IsNullOrWhiteSpace(b.Band?.Phone);

                if (!hasDetail) { skippedNoContact.Add(b); continue; }
                toSend.Add((b, tier, daysAfter));
            }

            // Nothing to send and nothing skipped means every eligible booking already has its
            // reached tiers flagged.
            if (toSend.Count == 0 && skippedNoContact.Count == 0)
            {
                await ShowDialog("All Up to Date", "All eligible reminders have already been sent.\n\nNew reminders will become available when bookings cross the 14-day or 30-day thresholds.");
                return;
            }
            if (toSend.Count == 0)
            {
                await ShowDialog("No Reminders to Send",
                    $"{skippedNoContact.Count} booking{(skippedNoContact.Count == 1 ? " has" : "s have")} no contact details on file.\n\n" +
                    "Please update the artiste records with email or phone details to send reminders.");
                return;
            }

            var confirmLines = new List<string>();
            foreach (var (b, tier, daysAfter) in toSend)
                confirmLines.Add($"• {b.Band?.Name ?? "Unknown"} — {tier}-day reminder " +
                                 $"(£{b.CommissionAmount:N2}, {daysAfter} days since event)");
            if (skippedNoContact.Count > 0)
            {
                confirmLines.Add("");
                confirmLines.Add($"⚠ {skippedNoContact.Count} booking{(skippedNoContact.Count == 1 ? "" : "s")} skipped (no contact details):");
                foreach (var b in skippedNoContact)
                    confirmLines.Add($"   • {b.Band?.Name ?? "Unknown"} — {b.EventName}");
            }

            // The list is wrapped in a scroll viewer capped at 400 pixels so a long batch does not
            // grow the dialog off screen.
            var confirmDialog = new ContentDialog
            {
                Title = $"Send {toSend.Count} Commission Reminder{(toSend.Count == 1 ? "" : "s")}?",
                Content = new ScrollViewer { MaxHeight = 400, Content = new TextBlock { Text = string.Join("\n", confirmLines), TextWrapping = TextWrapping.Wrap } },
                PrimaryButtonText = "Send",
                CloseButtonText = "Cancel",
                XamlRoot = XamlRoot,
                DefaultButton = ContentDialogButton.Primary
            };
            var confirmResult = await confirmDialog.ShowAsync();
            if (confirmResult != ContentDialogResult.Primary) return;

            // Disabled for the length of the send loop so a second click cannot start another
            // batch.
            SendRemindersButton.IsEnabled = false;
            int sent = 0;
            var failed = new List<string>();

            foreach (var (booking, tier, daysAfter) in toSend)
            {
                // Each booking has its own try block, so one failure is recorded and the loop
                // carries on with the rest.
                try
                {
                    await MessagingHelper.SendCommissionReminderToArtisteAsync(booking, daysAfter);
                    using var context = DatabaseService.Instance.GetContext();
                    if (context != null)
                    {
                        var entity = await context.Bookings.FindAsync(booking.Id);
                        if (entity != null)
                        {
                            // The tier flag and the last reminder date are saved only after the
                            // message send has returned. If the context is null, only the cached
                            // booking below is updated.
                            switch (tier) { case 7: entity.Reminder7Sent = true; break; case 14: entity.Reminder14Sent = true; break; case 30: entity.Reminder30Sent = true; break; }
                            entity.LastReminderSentDate = DateTime.Now;
                            await context.SaveChangesAsync();
                        }
                    }
                    // Mirrors the flags onto the cached booking so a second run in the same
                    // session does not pick the same tier again.
                    switch (tier) { case 7: booking.Reminder7Sent = true; break; case 14: booking.Reminder14Sent = true; break; case 30: booking.Reminder30Sent = true; break; }
                    booking.LastReminderSentDate = DateTime.Now;
                    sent++;
                }
                catch (Exception ex) { failed.Add($"{booking.Band?.Name ?? "Unknown"}: {ex.Message}"); }
            }

            SendRemindersButton.IsEnabled = true;
            // Redraws the open booking so its reminder line shows the new flags.
            if (_selectedBooking != null) ShowDetail(_selectedBooking);

            var resultMsg = $"Successfully sent {sent} reminder{(sent == 1 ? "" : "s")}.";
            if (failed.Count > 0) resultMsg += $"\n\n{failed.Count} failed:\n" + string.Join("\n", failed.Select(f => $"• {f}"));
            if (skippedNoContact.Count > 0) resultMsg += $"\n\n{skippedNoContact.Count} skipped (no contact details).";
            await ShowDialog("Reminders Sent", resultMsg);
        }

        /// <summary>
        /// Returns the highest tier reached that has not been sent, one per run. At 35 days with
        /// nothing sent it returns 30. At 20 days with 14 already sent it returns 7. Days here
        /// count from the event itself, not from the seven-day offset.
        /// </summary>
        private static (int tier, int daysAfter) GetNextReminderTier(Booking b)
        {
            var daysAfter = (DateTime.Today - b.EventDate.Date).Days;
            if (daysAfter >= 30 && !b.Reminder30Sent) return (30, daysAfter);
            if (daysAfter >= 14 && !b.Reminder14Sent) return (14, daysAfter);
            if (daysAfter >= 7 && !b.Reminder7Sent) return (7, daysAfter);
            return (0, daysAfter);
        }

        // ================================================================
        // OPEN FULL RECORD
        // ================================================================
        private void OpenFullRecordButton_Click(object sender, RoutedEventArgs e)
        {
            // Hands the selected Id to BookingsPage through a static property before navigating.
            // With no selection it passes null.
            BookingsPage.SelectBookingIdOnNextLoad = _selectedBooking?.Id;
            Frame?.Navigate(typeof(BookingsPage));
        }

        // ================================================================
        // PANEL VISIBILITY
        // ================================================================
        private bool IsNarrowMode()
        {
            // Narrow mode is any window width below 900. If the app has no window, the wide layout
            // is assumed.
            var window = ((App)Application.Current).Window;
            if (window == null) return false;
            return window.Bounds.Width < 900;
        }

        /// <summary>
        /// In wide mode, only the empty state and the detail scroller swap. In narrow mode, the
        /// list column is collapsed so the detail fills the page and a back button appears.
        /// </summary>
        private void ShowDetailsPanel()
        {
            EmptyState.Visibility = Visibility.Collapsed;
            DetailsScrollViewer.Visibility = Visibility.Visible;
            if (IsNarrowMode())
            {
                MasterPanel.Visibility = Visibility.Collapsed;
                MasterColumn.Width = new GridLength(0);
                DetailPanel.Visibility = Visibility.Visible;
                DetailColumn.Width = new GridLength(1, GridUnitType.Star);
                DetailPanel.Margin = new Thickness(0);
                BackToListButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Reverses ShowDetailsPanel. In narrow mode, the list takes the full width again and the
        /// back button is hidden.
        /// </summary>
        private void HideDetailsPanel()
        {
            EmptyState.Visibility = Visibility.Visible;
            DetailsScrollViewer.Visibility = Visibility.Collapsed;
            if (IsNarrowMode())
            {
                MasterPanel.Visibility = Visibility.Visible;
                MasterColumn.Width = new GridLength(1, GridUnitType.Star);
                DetailPanel.Visibility = Visibility.Collapsed;
                DetailColumn.Width = new GridLength(0);
                MasterPanel.Margin = new Thickness(0);
                BackToListButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Clears the list selection before the booking, so the selection handler sees no row and
        /// does not reopen the panel.
        /// </summary>
        private void BackToListButton_Click(object sender, RoutedEventArgs e)
        {
            BookingsListView.SelectedItem = null;
            _selectedBooking = null;
            HideDetailsPanel();
        }

        // ================================================================
        // DIALOGS
        // ================================================================
        private async System.Threading.Tasks.Task ShowDialog(string title, string message)
        {
            // Every dialog needs the page's XamlRoot to know where to show.
            await new ContentDialog { Title = title, Content = message, CloseButtonText = "OK", XamlRoot = XamlRoot }.ShowAsync();
        }

        /// <summary>
        /// Close is the default button, so pressing Enter answers No and a payment change needs an
        /// explicit Yes.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ConfirmAsync(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                PrimaryButtonText = "Yes",
                CloseButtonText = "No",
                XamlRoot = XamlRoot,
                DefaultButton = ContentDialogButton.Close
            };
            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        }

        // ================================================================
        // KEYBOARD ACCELERATORS
        // ================================================================
        private void FocusSearchAccelerator_Invoked(
            Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
            Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
        {
            // Moves focus to the search box and marks the key press as handled so nothing else
            // acts on it.
            SearchBox.Focus(FocusState.Programmatic);
            args.Handled = true;
        }

        private void BackToListAccelerator_Invoked(
            Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
            Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
        {
            // Acts only while a booking is shown. Otherwise the key press is left unhandled for
            // other handlers.
            if (DetailsScrollViewer.Visibility == Visibility.Visible)
            {
                BackToListButton_Click(this, new RoutedEventArgs());
                args.Handled = true;
            }
        }

        /// <summary>
        /// Display-only projection bound to the list. Id is the only link back to the cached
        /// Booking, and the other fields are text already formatted for the active filter.
        /// </summary>
        private sealed class BookingRow
        {
            public int Id { get; init; }
            public string ArtisteName { get; init; } = string.Empty;
            public string VenueName { get; init; } = string.Empty;
            public string EventName { get; init; } = string.Empty;
            public string DayNumber { get; init; } = string.Empty;
            public string MonthAbbr { get; init; } = string.Empty;
            public string DaysOverdueLabel { get; init; } = string.Empty;
            public string AmountLabel { get; init; } = string.Empty;
        }
    }
}
