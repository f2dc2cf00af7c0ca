/*
 * Code-behind for a page that lists bands, built on `_allBands`, the in-memory band list read by
 * the summary, the filtered list and the genre combo. The constructor wires dirty tracking before
 * calling `LoadBands`. `ApplyFilter` rebuilds the list's items from `_allBands` whenever the
 * search text changes. The current sort mode decides whether rows show booking counts or last
 * booking dates. `PopulateGenreCombo` merges the default genres with custom genres found on the
 * loaded bands.
 */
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

        private void UpdateSummary()
        {
            // Returns quietly when the summary element is not available.
            if (ArtisteSummaryText == null) return;
            int total = _allBands.Count;
            // _allBands holds archived bands too while Show archived is ticked.
            int active = _allBands.Count(b => b.IsActive);
            // For example, 1 band with none active gives "1 artiste, 0 active", while 3 bands give
            // "3 artistes".
            ArtisteSummaryText.Text = $"{total} artiste{(total == 1 ? "" : "s")}, {active} active";
            MainWindow.UpdateStatusDetail(ArtisteSummaryText.Text);
        }

        private void ApplyFilter(string? searchText)
        {
            if (BandsListView == null) return;

            var filtered = _allBands.AsEnumerable();
            // A blank or whitespace search keeps every band. Otherwise a band matches on a
            // case-insensitive substring of its name, or of any non-null genre, town, contact
            // person or notes.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                filtered = filtered.Where(b =>
                    b.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (b.Genre != null && b.Genre.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
                    (b.Town != null && b.Town.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
                    (b.ContactPerson != null && b.ContactPerson.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
                    (b.Notes != null && b.Notes.Contains(searchText, StringComparison.OrdinalIgnoreCase)));
            }

            bool showCounts = _sortMode == SortMode.MostUsed;
            bool showDates = _sortMode == SortMode.MostRecent;
            var accent = (SolidColorBrush)Application.Current.Resources["BandsBrush"];
            // Keeps the accent's RGB but sets alpha to 0x78 out of 0xFF.
            var fadedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x78, accent.Color.R, accent.Color.G, accent.Color.B));

            var rowBuilder = new BandRowBuilder { Page = this, accent = accent, showCounts = showCounts, showDates = showDates, fadedBrush = fadedBrush };
            // Materialised so the item count is known below and the list gets a fixed collection.
            var items = filtered.Select(rowBuilder.CreateRow).ToList();
            BandsListView.ItemsSource = items;

            if (ListCountText != null)
            {
                int total = _allBands.Count;
                int shown = items.Count;
                // The total always counts all loaded bands, not just the matches. For example, a
                // search matching 2 of 5 bands shows "Showing 2 of 5 artistes".
                ListCountText.Text = !string.IsNullOrWhiteSpace(searchText)
                    ? $"Showing {shown} of {total} artiste{(total == 1 ? "" : "s")}"
                    : $"{total} artiste{(total == 1 ? "" : "s")}";
            }
        }

        private void PopulateGenreCombo()
        {
            // Captured before the items are cleared, then restored only if non-empty, so the
            // current genre survives the rebuild.
            var currentText = GenreCombo.Text;
            GenreCombo.Items.Clear();
            foreach (var g in DefaultGenres)
                GenreCombo.Items.Add(new ComboBoxItem { Content = g });

            // Custom genres are non-blank values that match no default ignoring case. They are
            // deduplicated case-insensitively, so "Jazz" and "jazz" give one entry, and sorted.
            var custom = _allBands
                .Select(b => b.Genre)
                .Where(g => !string.IsNullOrWhiteSpace(g) && !DefaultGenres.Any(d => d.Equals(g, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (custom.Count > 0)
            {
                // A disabled separator is added only when at least one custom genre exists.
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
