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
        private Dictionary<int, int> _venueBookingCounts = new Dictionary<int, int>();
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
            LoadVenues();
        }

        private async void LoadVenues()
        {
            var venues = await VenuesService.GetAllVenuesDetailedAsync(includeArchived: true);
            _allVenues = venues;
            _venueBookingCounts.Clear();
            _venueLastBookingDates.Clear();
            // Contract data is optional here: if loading fails, venues still show with zero counts
            // and no last dates.
            try
            {
                var contractRows = await CyroTec.Services.ContractsService.GetContractsAsync();
                foreach (var c in contractRows)
                {
                    // Contracts with no venue (id zero or below) are not counted against any
                    // venue.
                    if (c.VenueId <= 0) continue;
                    _venueBookingCounts[c.VenueId] = _venueBookingCounts.GetValueOrDefault(c.VenueId) + 1;
                    // Event dates that fail to parse still add to the booking count but never set
                    // the last booking date.
                    if (DateTime.TryParse(c.EventDate, out var d))
                    {
                        if (!_venueLastBookingDates.ContainsKey(c.VenueId) || d > _venueLastBookingDates[c.VenueId])
                            _venueLastBookingDates[c.VenueId] = d;
                    }
                }
            }
            catch { }
            UpdateSummary();
            // The list and counts must be in place before the new-venue form opens, so that branch
            // runs last and returns; the flag is cleared first so the form opens only once.
            MainWindow.ForceDeferredLayoutUpdate(ContentGrid);
            ApplyFilter(SearchBox.Text);
            _dataLoaded = true;

            if (OpenNewOnNextLoad)
            {
                OpenNewOnNextLoad = false;
                // Filling the form fires change events; suppressing tracking and then clearing
                // dirty state keeps a blank form from counting as unsaved edits.
                _suppressDirtyTracking = true;
                _selectedVenue = new Venue { IsActive = true, OnCCList = true, IsArchived = false };
                _isNewVenue = true;
                ArchiveButton.Visibility = Visibility.Collapsed;
                DeleteButton.Visibility = Visibility.Collapsed;
                PopulateEditForm();
                DetailPanel.Visibility = Visibility.Visible;
                ShowTabStrip(true);
                SetTab("Details");
                ApplyMasterDetailVisibility();
                ClearDirty();
                _suppressDirtyTracking = false;
                // Clearing the list selection stops a list row from being shown in place of the
                // new venue.
                VenuesListView.SelectedItem = null;
                NameTextBox.Focus(FocusState.Programmatic);
                return;
            }
        }
        private void UpdateSummary()
        {
            // Returns early if the text control is not yet available.
            if (VenueSummaryText == null) return;
            int venueCount = _allVenues.Count;
            VenueSummaryText.Text = $"{venueCount} venue{(venueCount == 1 ? "" : "s")}";
            MainWindow.UpdateStatusDetail(VenueSummaryText.Text);
        }

        private void ApplyFilter(string searchText)
        {
            if (VenuesListView == null) return;

            var q = _allVenues.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Matches on name or town, ignoring case; a null field never matches.
                q = q.Where(v =>
                    (v.Face?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (v.Town?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false));
            }
            // Counts show only when sorting by most used, and dates only when sorting by most
            // recent; other modes leave both columns blank.
            bool showCounts = _sortMode == SortMode.MostUsed;
            bool showDates = _sortMode == SortMode.MostRecent;
            var accent = (SolidColorBrush)Application.Current.Resources["VenuesBrush"];
            // Same hue as the accent at alpha 120 of 255, about 47% opacity, for rows whose value
            // is hidden or missing.
            var fadedBrush = new SolidColorBrush(Color.FromArgb(120, accent.Color.R, accent.Color.G, accent.Color.B));
            List<VenueListRow> filtered = q.Select(v =>
            {
                int bookingCount = _venueBookingCounts.GetValueOrDefault(v.VenueId);
                _venueLastBookingDates.TryGetValue(v.VenueId, out var lastDate);
                // A venue with no parsed date leaves lastDate at default, which is treated as "Not
                // used".
                bool hasDate = lastDate != default;

                return new VenueListRow
                {
                    Face = v.Face ?? "",
                    Town = v.Town ?? "",
                    UsedCount = showCounts ? bookingCount.ToString() : "",
                    UsedCountBrush = showCounts ? accent : fadedBrush,
                    LastUsedDate = showDates
                        ? (hasDate ? lastDate.ToString("dd MMM yy") : "Not used")
                        : "",
                    LastUsedBrush = showDates ? (hasDate ? accent : fadedBrush) : null
                };
            }).ToList();

            VenuesListView.ItemsSource = filtered;

            if (ListCountText != null)
            {
                int total = _allVenues.Count;
                int shown = filtered.Count;
                ListCountText.Text = !string.IsNullOrWhiteSpace(searchText)
                    ? $"Showing {shown} of {total} venue{(total == 1 ? "" : "s")}"
                    : $"{total} venue{(total == 1 ? "" : "s")}";
            }
        }


        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            // Text changes before the first load finishes are ignored; LoadVenues applies the
            // current search text itself.
            if (!_dataLoaded) return;
            ApplyFilter(SearchBox.Text);
        }
    }
}
