using CyroTec.Models;
using CyroTec.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using WinRT.Interop;

namespace CyroTec.Pages
{
    public sealed partial class BandsPage : Page
    {
        internal static bool OpenNewOnNextLoad { get; set; }

        /// <summary>
        /// These genres are always listed first and in this order, ahead of any custom genres taken
        /// from saved bands.
        /// </summary>
        internal static readonly string[] DefaultGenres =
        {
            "Country", "Bluegrass", "Country Rock", "Folk", "Irish",
            "Gospel", "Americana", "Blues", "Singer/Songwriter",
            "DJ/Playlist", "Tribute", "Comedy"
        };

        private List<Band> _allBands = new();
        private Band? _selectedBand;
        private bool _isNewBand;
        private bool _hasUnsavedChanges;
        private bool _suppressDirtyTracking;
        private SortMode _sortMode;
        private Dictionary<int, int> _bandBookingCounts = new();
        private Dictionary<int, DateTime> _bandLastBookingDates = new();

        public BandsPage()
        {
            this.InitializeComponent();
            WireDirtyTracking();
            LoadBands();
        }

        private async void LoadBands()
        {
            using var db = new AppDbContext();

            try
            {
                _allBands = await db.Bands
                    .Where(b => b.IsActive)
                    .OrderBy(b => b.Name)
                    .ToListAsync();
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
            {
                System.Diagnostics.Debug.WriteLine($"LoadBands: {ex.Message}");
                _allBands = new List<Band>();
            }

            // Compute booking counts per band for usage badges & notes warning
            var bookingRows = await db.Bookings
                .Where(b => b.BandId != null)
                .GroupBy(b => b.BandId!.Value)
                .Select(g => new { BandId = g.Key, Count = g.Count(), LastDate = g.Max(b => b.EventDate) })
                .ToListAsync();
            // Bookings with no band are excluded, so a band that was never booked has no key and
            // shows 0 uses and no date.
            _bandBookingCounts = bookingRows.ToDictionary(r => r.BandId, r => r.Count);
            _bandLastBookingDates = bookingRows.ToDictionary(r => r.BandId, r => r.LastDate);

            // The Loaded handler is attached only after the async load finishes, so it sees the
            // filled lists.
            this.Loaded += BandsPage_Loaded;
            UpdateSummary();
            ApplyFilter(SearchBox.Text);
            InitializeSortButtons();
        }

        private void UpdateSummary()
        {
            // UpdateSummary can run before the named elements exist, so it returns quietly instead
            // of throwing when the summary text is still null.
            if (ArtisteSummaryText == null) return;
            int total = _allBands.Count;
            // _allBands holds only active bands, so this count always equals the total here.
            int active = _allBands.Count(b => b.IsActive);
            ArtisteSummaryText.Text = $"{total} artiste{(total == 1 ? "" : "s")}, {active} active";
            MainWindow.UpdateStatusDetail(ArtisteSummaryText.Text);
        }

        private void ApplyFilter(string? searchText)
        {
            if (BandsListView == null) return;

            var filtered = _allBands.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                filtered = filtered.Where(b =>
                    b.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (b.Genre != null && b.Genre.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
                    (b.Town != null && b.Town.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
                    (b.ContactPerson != null && b.ContactPerson.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
                    (b.BandMembers != null && b.BandMembers.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
                    (b.Notes != null && b.Notes.Contains(searchText, StringComparison.OrdinalIgnoreCase)));
            }

            // Usage counts appear only in MostUsed sort and dates only in MostRecent sort;
            // otherwise the badge text is empty.
            bool showCounts = _sortMode == SortMode.MostUsed;
            bool showDates = _sortMode == SortMode.MostRecent;
            var accent = (SolidColorBrush)Application.Current.Resources["BandsBrush"];
            // Alpha 0x78 is 120 of 255, about 47% opacity, so faded badges keep the accent hue at
            // reduced strength.
            var fadedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x78, accent.Color.R, accent.Color.G, accent.Color.B));

            var items = filtered.Select(b => new BandListRow(b)
            {
                UsageText = showCounts ? $"{(_bandBookingCounts.TryGetValue(b.Id, out int uc) ? uc : 0)} uses" : "",
                LastDateText = showDates && _bandLastBookingDates.TryGetValue(b.Id, out DateTime ld) ? ld.ToString("dd MMM yy") : "",
                UsageColor = showCounts ? accent : fadedBrush,
                DateColor = fadedBrush
            }).ToList();
            BandsListView.ItemsSource = items;

            if (ListCountText != null)
            {
                int total = _allBands.Count;
                int shown = items.Count;
                // The "Showing x of y" form appears only while a search is active, for example
                // "Showing 3 of 12 artistes".
                ListCountText.Text = !string.IsNullOrWhiteSpace(searchText)
                    ? $"Showing {shown} of {total} artiste{(total == 1 ? "" : "s")}"
                    : $"{total} artiste{(total == 1 ? "" : "s")}";
            }
        }

        private void PopulateGenreCombo()
        {
            // Clearing the items can reset the typed text, so it is saved first and restored
            // afterwards.
            var currentText = GenreCombo.Text;
            GenreCombo.Items.Clear();
            foreach (var g in DefaultGenres)
                GenreCombo.Items.Add(new ComboBoxItem { Content = g });

            var custom = _allBands
                .Select(b => b.Genre)
                .Where(g => !string.IsNullOrWhiteSpace(g) && !DefaultGenres.Any(d => d.Equals(g, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (custom.Count > 0)
            {
                // The disabled separator is added only when custom genres exist, so a list of
                // defaults alone has no trailing divider.
                GenreCombo.Items.Add(new ComboBoxItem { Content = "──────────", IsEnabled = false });
                foreach (var g in custom)
                    GenreCombo.Items.Add(new ComboBoxItem { Content = g });
            }

            if (!string.IsNullOrEmpty(currentText))
                GenreCombo.Text = currentText;
        }

        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            ApplyFilter(SearchBox.Text);
        }
    }
}
