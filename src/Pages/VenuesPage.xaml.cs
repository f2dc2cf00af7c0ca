/*
 * Keeps the loaded venues, per-venue booking counts and last-booking dates in memory, and turns
 * them into list rows filtered by a name-or-city search. The constructor wires dirty tracking and
 * then starts loading. ApplyFilter and UpdateSummary both read the shared _allVenues list. Search
 * changes are ignored until _dataLoaded is set. Each row's badge content and colour depend on the
 * current sort mode.
 */
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;

namespace CyroTec.Pages
{
    public sealed partial class VenuesPage : Page
    {
        private Venue? _selectedVenue;
        private List<Venue> _allVenues = new List<Venue>();
        /// <summary>
        /// Booking count keyed by venue Id; a venue with no entry gets a count of 0 through
        /// GetValueOrDefault.
        /// </summary>
        private Dictionary<int, int> _venueBookingCounts = new Dictionary<int, int>();
        /// <summary>
        /// Last booking date keyed by venue Id; a missing entry and a stored default DateTime are
        /// both treated as having no date.
        /// </summary>
        private Dictionary<int, DateTime> _venueLastBookingDates = new Dictionary<int, DateTime>();
        private bool _isNewVenue;
        private bool _dataLoaded;
        private bool _hasUnsavedChanges;
        private bool _suppressDirtyTracking;
        private SortMode _sortMode = SortMode.Alphabetical;
        private DispatcherTimer? _dirtyResetTimer;
        internal static bool OpenNewOnNextLoad { get; set; }

        public VenuesPage()
        {
            this.InitializeComponent();
            WireDirtyTracking();
            LoadVenuesAsync();
        }

        private void UpdateSummary()
        {
            // Returns without doing anything if the named XAML control is not available yet.
            if (VenueSummaryText == null) return;
            int venueCount = _allVenues.Count;
            // Plural follows the count: 1 gives "1 venue", while 0 or 3 give "0 venues" or "3
            // venues".
            VenueSummaryText.Text = $"{venueCount} venue{(venueCount == 1 ? "" : "s")}";
            MainWindow.UpdateStatusDetail(VenueSummaryText.Text);
        }

        private void ApplyFilter(string searchText)
        {
            if (VenuesListView == null) return;

            var q = _allVenues.AsEnumerable();
            // Whitespace-only or empty text keeps every venue; otherwise a venue stays if its Name
            // or City contains the text, ignoring case, and a null field never matches.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                q = q.Where(v =>
                    (v.Name?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (v.City?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false));
            }
            // Counts show only when sorting by most used, and dates only when sorting by most
            // recent; other modes hide the badge.
            bool showCounts = _sortMode == SortMode.MostUsed;
            bool showDates = _sortMode == SortMode.MostRecent;
            var accent = (SolidColorBrush)Application.Current.Resources["VenuesBrush"];
            // Same hue as the accent at alpha 120 of 255, about 47% opacity, for rows whose date
            // is missing.
            var fadedBrush = new SolidColorBrush(Color.FromArgb(120, accent.Color.R, accent.Color.G, accent.Color.B));
            List<VenueListRow> filtered = q.Select(v =>
            {
                int bookingCount = _venueBookingCounts.GetValueOrDefault(v.Id);
                _venueLastBookingDates.TryGetValue(v.Id, out var lastDate);
                // TryGetValue leaves lastDate at default when the Id is absent, so this one check
                // covers both cases.
                bool hasDate = lastDate != default;

                // Inactive venues are flagged as archived and drawn at half opacity. In MostRecent
                // mode, a dated row shows something like "07 Mar 24" and an undated one shows "Not
                // used" with the faded brush.
                return new VenueListRow
                {
                    Id = v.Id,
                    Name = v.Name ?? "",
                    City = v.City ?? "",
                    BookingCount = bookingCount,
                    BadgeLabel = showCounts ? bookingCount.ToString()
                        : showDates ? (hasDate ? lastDate.ToString("dd MMM yy") : "Not used")
                        : "",
                    BadgeVisibility = showCounts || showDates ? Visibility.Visible : Visibility.Collapsed,
                    BadgeBrush = showDates && !hasDate ? fadedBrush : accent,
                    IsArchived = !v.IsActive,
                    Opacity = v.IsActive ? 1.0 : 0.5
                };
            }).ToList();

            // Each call builds and assigns a new list rather than editing the existing rows.
            VenuesListView.ItemsSource = filtered;

            if (ListCountText != null)
            {
                int total = _allVenues.Count;
                int shown = filtered.Count;
                // With 5 venues and 2 matching, this shows "Showing 2 of 5 venues"; the plural
                // follows the total, not the shown count.
                ListCountText.Text = !string.IsNullOrWhiteSpace(searchText)
                    ? $"Showing {shown} of {total} venue{(total == 1 ? "" : "s")}"
                    : $"{total} venue{(total == 1 ? "" : "s")}";
            }
        }


        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            // Text changes before the first load finishes are ignored; LoadVenuesAsync applies the
            // current search text itself.
            if (!_dataLoaded) return;
            ApplyFilter(SearchBox.Text);
        }
    }
}
