/*
 * Loads the artiste list in one of three sort orders, drops inactive entries unless archived ones
 * are shown, then calls the genre, summary and filter helpers and can open a blank new-artiste
 * form. A second routine reads the reviews tied to one band's bookings and renders a star average
 * and a would-book-again percentage. Each call opens and disposes its own database context.
 * LoadBands keeps per-band booking counts or last booking dates in shared fields and clears
 * whichever map the current sort mode does not use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CyroTec.Pages;

/// <summary>
/// Artistes page for recording every band or artist you use.
/// </summary>
public sealed partial class BandsPage : Page
{
    // ═══════════════════════════════════════════════════════════════
    //  LOAD
    // ═══════════════════════════════════════════════════════════════

    private async Task LoadBands(int? selectBandId = null)
    {
        try
        {
            // The list is hidden behind the loading panel while queries run, and the catch block
            // restores both panels if anything throws.
            LoadingPanel.Visibility = Visibility.Visible;
            ContentGrid.Visibility = Visibility.Collapsed;

            using var context = DatabaseService.Instance.GetContext();
            if (context is null) return;

            if (_sortMode == SortMode.MostUsed)
            {
                var cutoff = DateTime.Today.AddMonths(-12);
                // Counts non-cancelled bookings from the last twelve months per band. A band with
                // no such bookings is absent from the map and counts as 0, so a band with 3
                // bookings sorts above it and ties fall back to name order.
                _bandBookingCounts = await context.Bookings
                    .Where(b => b.EventDate >= cutoff && b.Status != BookingStatus.Cancelled)
                    .GroupBy(b => b.BandId)
                    .Select(g => new { BandId = g.Key, Count = g.Count() })
                    .ToDictionaryAsync(x => x.BandId, x => x.Count);
                // Sorting happens in memory because the order depends on the dictionary built
                // above, not on a column the database query can use.
                _allBands = await context.Bands.ToListAsync();

                _allBands = _allBands
                    .OrderByDescending(b => _bandBookingCounts.GetValueOrDefault(b.Id, 0))
                    .ThenBy(b => b.Name)
                    .ToList();
                // Emptying the unused map leaves only the active mode's data in the shared fields.
                _bandLastBookingDates.Clear();
            }
            else if (_sortMode == SortMode.MostRecent)
            {
                // Build a map of band_id -> most recent confirmed or completed booking date.
                // Bands with no such bookings sort to the bottom (DateTime.MinValue).
                _bandLastBookingDates = await context.Bookings
                    .Where(b => b.Status == BookingStatus.Confirmed
                             || b.Status == BookingStatus.Completed)
                    .GroupBy(b => b.BandId)
                    .Select(g => new { BandId = g.Key, LastDate = g.Max(b => b.EventDate) })
                    .ToDictionaryAsync(x => x.BandId, x => x.LastDate);

                _allBands = await context.Bands.ToListAsync();
                // Bands with no confirmed or completed booking get DateTime.MinValue and fall to
                // the end, ordered by name among themselves.
                _allBands = _allBands
                    .OrderByDescending(b => _bandLastBookingDates.GetValueOrDefault(b.Id, DateTime.MinValue))
                    .ThenBy(b => b.Name)
                    .ToList();
                _bandBookingCounts.Clear();
            }
            else
            {
                _allBands = await context.Bands
                    .OrderBy(b => b.Name)
                    .ToListAsync();
                _bandBookingCounts.Clear();
                _bandLastBookingDates.Clear();
            }

            // Filtering runs after sorting, so the chosen order is kept, and a missing checkbox
            // counts as unchecked, which hides inactive bands.
            if (ShowArchivedCheck?.IsChecked != true)
                _allBands = _allBands.Where(b => b.IsActive).ToList();

            PopulateGenreCombo();
            UpdateSummary();
            ApplyFilter(SearchBox?.Text ?? string.Empty);

            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;

            if (OpenNewOnNextLoad)
            {
                // Resetting the flag first means a later reload does not open the new-artiste form
                // again.
                OpenNewOnNextLoad = false;

                _isNewBand = true;
                _selectedBand = null;
                BandsListView.SelectedItem = null;

                ClearForm();

                // A band not yet saved has no id, so the documents panel is hidden and the info
                // bar is shown instead.
                DocsSaveFirstInfoBar.IsOpen = true;
                DocsPanel.Visibility = Visibility.Collapsed;

                ShowDetailsPanel();

                NameTextBox.Focus(FocusState.Programmatic);
            }
        }
        catch (Exception ex)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
            await ShowErrorDialog("Failed to load artistes", ex.Message);
        }
    }

    // ═══════════════════════════════════════════════════════════════
    //  REVIEW SUMMARY (read-only, shows reviews recorded against past bookings)
    // ═══════════════════════════════════════════════════════════════

    private async System.Threading.Tasks.Task LoadReviewSummaryForBandAsync(int bandId)
    {
        try
        {
            if (ReviewSummarySection is null) return;

            using var context = DatabaseService.Instance.GetContext();
            if (context is null) return;

            // The subquery keeps only reviews whose booking belongs to this band.
            var reviews = await context.BookingReviews
                .Where(r => context.Bookings.Any(b => b.Id == r.BookingId && b.BandId == bandId))
                .ToListAsync();

            ReviewSummarySection.Visibility = Visibility.Visible;

            // The section stays visible with a hint rather than hiding when there is nothing to
            // summarise.
            if (reviews.Count == 0)
            {
                ReviewSummaryText.Text = "No reviews yet — record reviews from completed bookings on the Past Bookings page.";
                return;
            }

            // Example: ratings 4 and 5 give avg 4.5, which Math.Round rounds to even as 4, giving
            // four filled stars and one empty; if one of the two would book again, the percentage
            // is 50.
            double avg = reviews.Average(r => (int)r.Rating);
            int wouldBookAgainPct = (int)Math.Round(100.0 * reviews.Count(r => r.WouldBookAgain) / reviews.Count);
            string stars = new string('★', (int)Math.Round(avg)) + new string('☆', 5 - (int)Math.Round(avg));

            ReviewSummaryText.Text =
                $"{stars}  {avg:F1} average from {reviews.Count} review{(reviews.Count == 1 ? "" : "s")}\n" +
                $"Would book again: {wouldBookAgainPct}%";
        }
        catch
        {
            // If the BookingReviews table somehow is missing, just hide the section.
            if (ReviewSummarySection is not null)
                ReviewSummarySection.Visibility = Visibility.Collapsed;
        }
    }
}
