/*
 * Loads venues from the database in one of three orders and hides inactive ones unless the
 * archived box is checked. It then refreshes the summary and the search filter, and can open a
 * blank new-venue form once after loading. The load fills the shared fields _allVenues,
 * _venueBookingCounts and _venueLastBookingDates, and only sets _dataLoaded when they match the
 * chosen sort. A second handler opens a stored document's file with the system's default app.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyroTec.Pages
{
    public sealed partial class VenuesPage : Page
    {
        private async void LoadVenuesAsync()
        {
            // Cleared first so the flag stays false if any step below throws; it is set true again
            // only after the list is built.
            _dataLoaded = false;

            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                ContentGrid.Visibility = Visibility.Collapsed;

                using var ctx = DatabaseService.Instance.GetContext();

                switch (_sortMode)
                {
                    case SortMode.MostUsed:
                        var cutoff = DateTime.Today.AddMonths(-12);
                        // Counts non-cancelled bookings per venue dated on or after the cutoff, so
                        // a booking on exactly today minus 12 months counts. Venues with no such
                        // booking get no key, which is why the sort reads counts with a default of
                        // 0.
                        _venueBookingCounts = await ctx.Bookings
                            .Where(b => b.EventDate >= cutoff &&
                                        b.Status != BookingStatus.Cancelled)
                            .GroupBy(b => b.VenueId)
                            .Select(g => new { VenueId = g.Key, Count = g.Count() })
                            .ToDictionaryAsync(x => x.VenueId, x => x.Count);
                        _allVenues = await ctx.Venues.ToListAsync();
                        // Sorting runs in memory because the key reads the dictionary that was
                        // just loaded; venues with equal counts fall back to name order.
                        _allVenues = _allVenues
                            .OrderByDescending(v => _venueBookingCounts.GetValueOrDefault(v.Id, 0))
                            .ThenBy(v => v.Name)
                            .ToList();
                        // The dictionary this mode does not use is emptied, so only data for the
                        // current sort remains.
                        _venueLastBookingDates.Clear();
                        break;

                    case SortMode.MostRecent:
                        // Get last confirmed or completed booking date per venue
                        _venueLastBookingDates = await ctx.Bookings
                            .Where(b => b.Status == BookingStatus.Confirmed ||
                                        b.Status == BookingStatus.Completed)
                            .GroupBy(b => b.VenueId)
                            .Select(g => new { VenueId = g.Key, LastDate = g.Max(b => b.EventDate) })
                            .ToDictionaryAsync(x => x.VenueId, x => x.LastDate);

                        _allVenues = await ctx.Venues.ToListAsync();
                        // Venues with no confirmed or completed booking get DateTime.MinValue, so
                        // they sort after every dated venue and then by name.
                        _allVenues = _allVenues
                            .OrderByDescending(v => _venueLastBookingDates.GetValueOrDefault(
                                v.Id, DateTime.MinValue))
                            .ThenBy(v => v.Name)
                            .ToList();
                        _venueBookingCounts.Clear();
                        break;

                    // Any other sort mode lands here, and the database does the ordering.
                    default: // Alphabetical
                        _allVenues = await ctx.Venues
                            .OrderBy(v => v.Name)
                            .ToListAsync();
                        _venueBookingCounts.Clear();
                        _venueLastBookingDates.Clear();
                        break;
                }

                // IsChecked is a nullable bool, so a missing checkbox or a null state counts as
                // unchecked and archived venues are hidden.
                if (ShowArchivedCheck?.IsChecked != true)
                    _allVenues = _allVenues.Where(v => v.IsActive).ToList();

                _dataLoaded = true;
                UpdateSummary();
                // Re-applies the current search text so an earlier filter still holds after a
                // reload; a missing search box filters with an empty string.
                ApplyFilter(SearchBox?.Text ?? string.Empty);
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;

                if (OpenNewOnNextLoad)
                {
                    // Reset straight away so the flag acts once, and later reloads do not reopen a
                    // blank form.
                    OpenNewOnNextLoad = false;
                    _isNewVenue = true;
                    _selectedVenue = null;
                    VenuesListView.SelectedItem = null;
                    ClearForm();
                    DocsSaveFirstInfoBar.IsOpen = true;
                    DocsPanel.Visibility = Visibility.Collapsed;
                    ShowDetailsPanel();
                    NameTextBox.Focus(FocusState.Programmatic);
                }
            }
            catch (Exception ex)
            {
                // The spinner is swapped for the content even on failure so the page is not left
                // loading, while _dataLoaded stays false.
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;   
                await ShowErrorDialog("Failed to load venues", ex.Message);
            }
        }

        private async void OpenDocument_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds an int document id is handled; anything else returns
            // silently.
            if ((sender as Button)?.Tag is not int id) return;

            using var ctx = DatabaseService.Instance.GetContext();
            Document? doc = await ctx.Documents.FindAsync(id);
            // An id with no matching record is ignored without a message.
            if (doc == null) return;

            // The stored FilePath is combined with the app's documents folder to form the full
            // path.
            string fullPath = Path.Combine(AppPaths.DocumentsFolder, doc.FilePath);

            if (!File.Exists(fullPath))
            {
                await ShowErrorDialog("File Not Found",
                    $"The file \"{doc.FileName}\" could not be found at the expected location.");
                return;
            }

            // Errors from resolving the StorageFile or launching it are shown in a dialog instead
            // of escaping the async void handler.
            try
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(fullPath);
                await Windows.System.Launcher.LaunchFileAsync(file);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Open Failed", ex.Message);
            }
        }
    }
}
