/*
 * Checks which active artistes are free on a chosen date and shows each one as a coloured status
 * row, which can then be printed. The constructor fills the rating filter and starts LoadFilters,
 * which fills the genre and region filters from active artistes. CheckButton_Click marks artistes
 * with a live booking on that day as Booked. It then sends one Google Calendar free/busy query for
 * the rest that have a calendar ID and builds the rows. It keeps the rows, date and filter summary
 * in fields that PrintButton_Click reads for the report.
 */
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using PrintAvailabilityRow = CyroTec.Services.PrintService.PrintAvailabilityRow;

namespace CyroTec.Pages;

/// <summary>
/// Which active artistes are free on a date: booked in the app, busy on their Google Calendar,
/// available, or not connected to a calendar.
/// </summary>
public sealed partial class BookingsAvailabilityPage : Page
{
    /// <summary>
    /// First item of each filter combo; when it is selected, that filter is off.
    /// </summary>
    private const string AllGenres = "All genres";
    private const string AnyRating = "Any rating";
    private const string AllRegions = "All regions";
    /// <summary>In ArtisteRating order, worst to best.</summary>
    private static readonly string[] RatingLabels = { "Dire", "If nothing else", "Average", "OK", "Good", "Recommended" };

    /// <summary>
    /// The results of the last successful check, read by PrintButton_Click, so these three fields
    /// must match what the list shows.
    /// </summary>
    private List<AvailabilityRow> _rows = new();
    private DateTime _checkedDate;
    private string _filterSummary = string.Empty;

    public BookingsAvailabilityPage()
    {
        InitializeComponent();
        AvailabilityDatePicker.Date = DateTime.Today;
        // Index 0 is AnyRating, so combo index minus 1 equals the ArtisteRating value;
        // CheckButton_Click relies on this offset.
        RatingCombo.ItemsSource = new[] { AnyRating }.Concat(RatingLabels).ToList();
        RatingCombo.SelectedIndex = 0;
        // Not awaited, so the genre and region combos fill later; CheckButton_Click falls back to
        // the all labels while nothing is selected.
        LoadFilters();
    }

    // ===== DATA =====
    private async void LoadFilters()
    {
        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var bands = await context.Bands.Where(b => b.IsActive).ToListAsync();
            GenreCombo.ItemsSource = DistinctValues(AllGenres, bands.Select(b => b.Genre));
            RegionCombo.ItemsSource = DistinctValues(AllRegions, bands.Select(b => b.Region));
            GenreCombo.SelectedIndex = 0;
            RegionCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            await ShowDialog("Load Failed", ex.Message);
        }
    }

    /// <summary>
    /// Drops blank values, removes case-insensitive duplicates (the first spelling seen is kept)
    /// and sorts the rest after the all label: "rock", "Rock" and "" give ["All genres", "rock"].
    /// </summary>
    private static List<string> DistinctValues(string allLabel, IEnumerable<string> values) =>
        new[] { allLabel }
            .Concat(values.Where(v => !string.IsNullOrWhiteSpace(v))
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
            .ToList();

    private async void CheckButton_Click(object sender, RoutedEventArgs e)
    {
        if (AvailabilityDatePicker.Date == null)
        {
            await ShowDialog("Date Required", "Choose the date to check.");
            return;
        }

        // .Date drops the time, so the booking query compares whole days.
        var date = AvailabilityDatePicker.Date.Value.Date;
        var genre = GenreCombo.SelectedItem as string ?? AllGenres;
        var region = RegionCombo.SelectedItem as string ?? AllRegions;
        // Combo index 3 ("Average") gives 2, matching the third ArtisteRating value.
        var ratingIndex = RatingCombo.SelectedIndex - 1;   // -1 = any rating

        // Both buttons stay disabled while the check runs. Only CheckButton comes back in finally;
        // PrintButton comes back only when rows were produced.
        CheckButton.IsEnabled = false;
        PrintButton.IsEnabled = false;
        CheckingRing.IsActive = true;
        // Cleared first, so a failed check leaves an empty list rather than the previous date's
        // results.
        ResultsListView.ItemsSource = null;
        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Each filter is added only when its combo isn't on the all label, so EF Core builds
            // one query with just the active conditions.
            var query = context.Bands.Where(b => b.IsActive);
            if (genre != AllGenres) query = query.Where(b => b.Genre == genre);
            if (region != AllRegions) query = query.Where(b => b.Region == region);
            if (ratingIndex >= 0) query = query.Where(b => b.Rating == (ArtisteRating)ratingIndex);
            var bands = await query.OrderBy(b => b.Name).ToListAsync();

            // Cancelled and rescheduled bookings don't take the date, as on the booking form.
            var bookedBandIds = (await context.Bookings
                .Where(b => b.EventDate.Date == date
                         && b.Status != BookingStatus.Cancelled
                         && b.Status != BookingStatus.Rescheduled)
                .Select(b => b.BandId)
                .ToListAsync()).ToHashSet();

            // One free/busy query covers every artiste with a calendar who isn't booked already.
            var calendar = GoogleCalendarService.Instance;
            // Booked artistes and those without a calendar ID are left out; Distinct sends a
            // shared calendar only once.
            var calendarIds = bands
                .Where(b => !bookedBandIds.Contains(b.Id) && !string.IsNullOrWhiteSpace(b.GoogleCalendarId))
                .Select(b => b.GoogleCalendarId)
                .Distinct()
                .ToArray();
            // When the user isn't signed in or no calendar needs asking, no call is made and the
            // dictionary is empty. Every artiste then comes out as Booked or Not Connected.
            var busy = calendar.IsSignedIn && calendarIds.Length > 0
                ? await calendar.GetBusyStatusAsync(calendarIds, date)
                : new Dictionary<string, bool>();

            _rows = bands.Select(b =>
            {
                // Checked in order, so Booked wins over any calendar state. A calendar missing
                // from the reply counts as Available, not Busy.
                var status = bookedBandIds.Contains(b.Id) ? "Booked"
                    : !calendar.IsSignedIn || string.IsNullOrWhiteSpace(b.GoogleCalendarId) ? "Not Connected"
                    : busy.TryGetValue(b.GoogleCalendarId, out var isBusy) && isBusy ? "Busy (Calendar)"
                    : "Available";
                // Rating indexes RatingLabels by the enum value, so each ArtisteRating value needs
                // a label at that position.
                return new AvailabilityRow
                {
                    Name = b.Name,
                    Genre = b.Genre,
                    Fee = $"£{b.StandardFee:N0}",
                    BandSize = b.Members.ToString(),
                    Rating = RatingLabels[(int)b.Rating],
                    Region = b.Region,
                    Status = status,
                    StatusBackground = new SolidColorBrush(StatusColor(status))
                };
            }).ToList();

            // The report uses this date and summary, not whatever the controls show if they are
            // changed after the check.
            _checkedDate = date;
            _filterSummary = $"Genre: {genre} · Rating: {(ratingIndex >= 0 ? RatingLabels[ratingIndex] : AnyRating)} · Region: {region}";
            ResultsListView.ItemsSource = _rows;
            // One row gives "1 artiste checked"; three give "3 artistes checked".
            SummaryText.Text = $"{date:dddd dd MMMM yyyy}: {_rows.Count} artiste{(_rows.Count == 1 ? "" : "s")} checked, " +
                $"{_rows.Count(r => r.Status == "Available")} available";
            PrintButton.IsEnabled = _rows.Count > 0;
        }
        catch (Exception ex)
        {
            await ShowDialog("Check Failed", ex.Message);
        }
        finally
        {
            CheckingRing.IsActive = false;
            CheckButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// These strings must match the statuses set in CheckButton_Click; any other status, such as
    /// Not Connected, is grey.
    /// </summary>
    private static Windows.UI.Color StatusColor(string status) => status switch
    {
        "Available" => ColorHelper.FromArgb(255, 76, 175, 80),
        "Busy (Calendar)" => ColorHelper.FromArgb(255, 202, 80, 16),
        "Booked" => ColorHelper.FromArgb(255, 211, 47, 47),
        _ => Colors.Gray
    };

    // ===== PRINT =====
    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the displayed rows into the print service's row type; BandSize and the brush
            // are not carried over.
            var rows = _rows.Select(r => new PrintAvailabilityRow
            {
                Name = r.Name,
                Genre = r.Genre,
                Fee = r.Fee,
                Rating = r.Rating,
                Region = r.Region,
                Status = r.Status
            }).ToList();
            var path = PrintService.Instance.GenerateAvailabilityReport(_checkedDate, rows, _filterSummary);
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            await Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex)
        {
            await ShowDialog("Print Error", $"Failed to generate the availability report:\n{ex.Message}");
        }
    }

    // ===== DIALOGS =====
    private async Task ShowDialog(string title, string message)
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

    // ===== NON-XAML TYPES =====
    private sealed class AvailabilityRow
    {
        /// <summary>
        /// A display-only row: every value is already formatted text.
        /// </summary>
        public string Name { get; init; } = string.Empty;
        public string Genre { get; init; } = string.Empty;
        public string Fee { get; init; } = string.Empty;
        public string BandSize { get; init; } = string.Empty;
        public string Rating { get; init; } = string.Empty;
        public string Region { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        /// <summary>
        /// Grey until CheckButton_Click sets the brush from StatusColor.
        /// </summary>
        public SolidColorBrush StatusBackground { get; init; } = new(Colors.Gray);
    }
}
