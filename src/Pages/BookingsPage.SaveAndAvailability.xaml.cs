/*
 * Saves, cancels and duplicates the booking in the edit form, and keeps the form's helper widgets
 * current: commission exclusivity, character counters, a band list sorted by distance to the
 * venue, and the band's availability on the chosen date. SaveButton_Click validates the form and
 * writes the booking through a short-lived database context. It then replaces the booking's
 * sessions and asks GoogleCalendarService to push or remove an event, treating calendar errors as
 * warnings. The handlers share page flags: _suppressCommissionEvents stops the two commission
 * boxes from clearing each other while code sets them, and _suppressDirtyTracking marks selection
 * changes made by code. Choosing a date or band runs CheckAvailabilityIndicator, which checks the
 * database and, when signed in, the band's calendar.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyroTec.Pages;

public sealed partial class BookingsPage : Page
{
    // -----------------------------------------------------------------------
    // Save
    // -----------------------------------------------------------------------

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Errors and any calendar warning left from an earlier click are cleared first, so only
        // problems found by this click are shown.
        ClearValidationErrors();
        CalendarWarningInfoBar.IsOpen = false;

        // Holds the first failing control in form order. The ??= assignments never overwrite it,
        // so every failing field shows its message while focus lands on the topmost one.
        Control? firstInvalid = null;

        if (string.IsNullOrWhiteSpace(EventNameTextBox.Text))
        {
            EventNameErrorText.Visibility = Visibility.Visible;
            firstInvalid ??= EventNameTextBox;
        }

        if (BandComboBox.SelectedItem is null)
        {
            BandErrorText.Visibility = Visibility.Visible;
            firstInvalid ??= BandComboBox;
        }

        if (VenueComboBox.SelectedItem is null)
        {
            VenueErrorText.Visibility = Visibility.Visible;
            firstInvalid ??= VenueComboBox;
        }

        if (EventDatePicker.Date == null)
        {
            EventDateErrorText.Visibility = Visibility.Visible;
            firstInvalid ??= EventDatePicker;
        }

        // Required fields are checked before time order, so a form with a missing field never
        // reports a time error in the same click.
        if (firstInvalid != null)
        {
            firstInvalid.Focus(FocusState.Programmatic);
            return;
        }

        var arrival = ArrivalTimePicker.Time;
        var start   = StartTimePicker.Time;
        var end     = EndTimePicker.Time;

        // Arrival equal to start is allowed, but end equal to start is not: arrival 19:00, start
        // 19:00, end 19:00 passes this check and stops at the next one.
        if (arrival > start)
        {
            TimeOrderErrorText.Text       = "Arrival Time cannot be after Start Time.";
            TimeOrderErrorText.Visibility = Visibility.Visible;
            return;
        }

        if (end <= start)
        {
            TimeOrderErrorText.Text       = "End Time must be after Start Time.";
            TimeOrderErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Validate lifecycle transition for existing bookings
        BookingStatus selectedStatus;
        // _originalStatus has a value only when an existing booking is being edited, so new
        // bookings skip the transition check. The status is the combo's SelectedIndex cast to
        // BookingStatus, so the combo's item order must match the enum values.
        if (_originalStatus.HasValue)
        {
            selectedStatus = (BookingStatus)StatusComboBox.SelectedIndex;
            var transitionError = ValidateStatusTransition(_originalStatus.Value, selectedStatus);
            if (transitionError != null)
            {
                StatusErrorText.Text       = transitionError;
                StatusErrorText.Visibility = Visibility.Visible;
                return;
            }
        }

        try
        {
            Booking bookingToSave;

            // A fresh context is used for each save. A new booking is added as a new entity, and
            // an existing one is re-read by Id, so the field values below are applied to the
            // entity this context tracks.
            using (var context = DatabaseService.Instance.GetContext())
            {
                // If no context is available, the click ends without any message.
                if (context == null) return;

                if (_isNewBooking)
                {
                    // EnquiryDate is stamped only on creation; edits keep the stored value.
                    bookingToSave = new Booking { EnquiryDate = DateTime.Now };
                    context.Bookings.Add(bookingToSave);
                }
                else
                {
                    if (_selectedBooking == null) return;
                    bookingToSave = await context.Bookings.FindAsync(_selectedBooking.Id)!;
                    if (bookingToSave == null)
                    {
                        await ShowErrorDialog("Error", "Booking not found in database.");
                        return;
                    }
                }

                bookingToSave.EventName          = EventNameTextBox.Text.Trim();
                bookingToSave.BandId             = ((BandDistanceItem)BandComboBox.SelectedItem).Band.Id;
                bookingToSave.VenueId            = ((Venue)VenueComboBox.SelectedItem).Id;
                bookingToSave.EventDate          = EventDatePicker.Date!.Value.DateTime;
                bookingToSave.ArrivalTime        = ArrivalTimePicker.Time;
                bookingToSave.StartTime          = StartTimePicker.Time;
                bookingToSave.EndTime            = EndTimePicker.Time;
                bookingToSave.Status             = (BookingStatus)StatusComboBox.SelectedIndex;
                // NumberBox reports an empty box as NaN, and casting NaN to decimal would throw,
                // so each blank amount is stored as 0. Only the three price fields are rounded to
                // two places; for example, 12.349 is stored as 12.35.
                bookingToSave.AgreedFee          = double.IsNaN(AgreedFeeBox.Value)           ? 0m : (decimal)AgreedFeeBox.Value;
                bookingToSave.Deposit            = double.IsNaN(DepositBox.Value)             ? 0m : (decimal)DepositBox.Value;
                bookingToSave.CommissionPercent  = double.IsNaN(CommissionPercentBox.Value)   ? 0m : (decimal)CommissionPercentBox.Value;
                bookingToSave.CommissionFlat     = double.IsNaN(CommissionFlatBox.Value)      ? 0m : (decimal)CommissionFlatBox.Value;
                bookingToSave.TicketPrice        = double.IsNaN(TicketPriceBox.Value)         ? 0m : Math.Round((decimal)TicketPriceBox.Value,    2);
                bookingToSave.MemberPrice        = double.IsNaN(MemberPriceBox.Value)         ? 0m : Math.Round((decimal)MemberPriceBox.Value,    2);
                bookingToSave.ConcessionPrice    = double.IsNaN(ConcessionPriceBox.Value)     ? 0m : Math.Round((decimal)ConcessionPriceBox.Value, 2);
                // EnquirySource is also an index cast, so that combo's order must match its enum.
                bookingToSave.EnquirySource      = (EnquirySource)EnquirySourceComboBox.SelectedIndex;
                bookingToSave.SpecialRequirements = SpecialRequirementsTextBox.Text.Trim();
                bookingToSave.Notes              = NotesTextBox.Text.Trim();

                // Timestamped payment flags
                var commPaid = CommissionPaidCheckBox.IsOn;
                // The paid date is stamped only when the toggle is on and the stored flag is still
                // false, so re-saving an already paid booking keeps its first date. Turning the
                // toggle off clears the date. The flag is assigned after this check because the
                // check reads the old value.
                if (commPaid && !bookingToSave.CommissionPaid)
                    bookingToSave.CommissionPaidDate = DateTime.Now;
                else if (!commPaid)
                    bookingToSave.CommissionPaidDate = null;
                bookingToSave.CommissionPaid = commPaid;

                var venuePaid = VenuePaidArtistCheckBox.IsOn;
                // Same rule as commission, applied to the venue-paid flag and its date.
                if (venuePaid && !bookingToSave.VenuePaidArtiste)
                    bookingToSave.VenuePaidDate = DateTime.Now;
                else if (!venuePaid)
                    bookingToSave.VenuePaidDate = null;
                bookingToSave.VenuePaidArtiste = venuePaid;

                // Confirmed timestamp
                if (bookingToSave.Status == BookingStatus.Confirmed && bookingToSave.ConfirmedDate == null)
                    bookingToSave.ConfirmedDate = DateTime.Now;

                // This first save gives a new booking its database Id before the session rows
                // below use it as BookingId.
                await context.SaveChangesAsync();

                // Replace all sessions — remove existing then re-add
                SyncSessionPickerValues();
                // Sessions are replaced wholesale: every stored row for the booking is removed and
                // each entry in _currentSessions is added as a new row, so Ids held in the list
                // are never reused.
                var existing = await context.BookingSessions
                    .Where(s => s.BookingId == bookingToSave.Id)
                    .ToListAsync();
                context.BookingSessions.RemoveRange(existing);

                foreach (var row in _currentSessions)
                {
                    context.BookingSessions.Add(new BookingSession
                    {
                        BookingId  = bookingToSave.Id,
                        SetNumber  = row.SetNumber,
                        StartTime  = row.StartTime,
                        EndTime    = row.EndTime
                    });
                }
                // This commits the deletes and inserts together. If it throws, the booking changes
                // from the first save remain stored.
                await context.SaveChangesAsync();

                // Google Calendar integration — errors are non-fatal
                try
                {
                    // A push happens only for a confirmed booking with no GoogleEventId, and a
                    // removal only for a cancelled or rescheduled booking that has one; any other
                    // status leaves the calendar untouched. Band and Venue are loaded onto the
                    // entity before it is passed to the calendar service.
                    if (bookingToSave.Status == BookingStatus.Confirmed && string.IsNullOrEmpty(bookingToSave.GoogleEventId))
                    {
                        bookingToSave.Band  = await context.Bands.FindAsync(bookingToSave.BandId)!;
                        bookingToSave.Venue = await context.Venues.FindAsync(bookingToSave.VenueId)!;
                        await GoogleCalendarService.Instance.PushBookingToCalendarsAsync(bookingToSave);
                    }
                    else if ((bookingToSave.Status == BookingStatus.Cancelled ||
                              bookingToSave.Status == BookingStatus.Rescheduled) &&
                             !string.IsNullOrEmpty(bookingToSave.GoogleEventId))
                    {
                        bookingToSave.Band  = await context.Bands.FindAsync(bookingToSave.BandId)!;
                        bookingToSave.Venue = await context.Venues.FindAsync(bookingToSave.VenueId)!;
                        await GoogleCalendarService.Instance.RemoveBookingFromCalendarsAsync(bookingToSave);
                    }
                }
                catch (Exception calEx)
                {
                    // Don't fail the whole save if the calendar push breaks
                    CalendarWarningInfoBar.Message =
                        "The booking was saved, but the Google Calendar update failed: " + calEx.Message;
                    CalendarWarningInfoBar.IsOpen = true;
                }

                // Reached whether or not the calendar step failed.
                _hasUnsavedChanges = false;

                LoadBookings();

                // The success dialog is awaited before the panel closes and the list selection is
                // cleared.
                var message = _isNewBooking ? "Booking added successfully!" : "Booking updated successfully!";
                await ShowSuccessDialog("Success", message);

                HideDetailsPanel();
                BookingsListView.SelectedItem = null;
            }
        }
        catch (Exception ex)
        {
            // Catches failures from the database work and from the success path alike, and shows
            // the exception message in a dialog.
            await ShowErrorDialog("Save Failed", ex.Message);
        }
    }

    // -----------------------------------------------------------------------
    // Cancel
    // -----------------------------------------------------------------------

    private async void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // When ConfirmDiscardChanges returns false, the form and the list selection are left as
        // they were.
        if (!await ConfirmDiscardChanges()) return;
        _hasUnsavedChanges = false;
        BookingsListView.SelectedItem = null;
        HideDetailsPanel();
    }

    // -----------------------------------------------------------------------
    // Duplicate booking
    // -----------------------------------------------------------------------

    private async void DuplicateButton_Click(object sender, RoutedEventArgs e)
    {
        // A booking must be selected to be copied, and the discard prompt comes before anything in
        // the form is overwritten.
        if (_selectedBooking == null) return;
        if (!await ConfirmDiscardChanges()) return;

        // A reference is kept before _selectedBooking is nulled. The form then acts as a new
        // booking, so SaveButton_Click adds a row and skips the transition check because
        // _originalStatus is null.
        var source = _selectedBooking;

        _isNewBooking     = true;
        _selectedBooking  = null;
        _originalStatus   = null;
        BookingsListView.SelectedItem = null;

        // Commission handlers are muted while the fields are filled, so copying a booking that has
        // both a percent and a flat value keeps both instead of one zeroing the other.
        _suppressCommissionEvents = true;
        EventNameTextBox.Text            = source.EventName;
        // The venue is set first and the band list rebuilt for it. The rebuild creates new
        // BandDistanceItem objects, so the band has to be found by Band.Id in the new list.
        VenueComboBox.SelectedItem       = _allVenues.FirstOrDefault(v => v.Id == source.VenueId);
        RefreshBandComboBox(VenueComboBox.SelectedItem as Venue);
        var bandItems = BandComboBox.ItemsSource as List<BandDistanceItem>;
        BandComboBox.SelectedItem        = bandItems?.FirstOrDefault(x => x.Band.Id == source.BandId);
        ArrivalTimePicker.Time           = source.ArrivalTime;
        StartTimePicker.Time             = source.StartTime;
        EndTimePicker.Time               = source.EndTime;
        AgreedFeeBox.Value               = (double)source.AgreedFee;
        DepositBox.Value                 = (double)source.Deposit;
        CommissionPercentBox.Value       = (double)source.CommissionPercent;
        CommissionFlatBox.Value          = (double)source.CommissionFlat;
        TicketPriceBox.Value             = (double)source.TicketPrice;
        MemberPriceBox.Value             = (double)source.MemberPrice;
        ConcessionPriceBox.Value         = (double)source.ConcessionPrice;
        EnquirySourceComboBox.SelectedIndex = (int)source.EnquirySource;
        SpecialRequirementsTextBox.Text  = source.SpecialRequirements;
        NotesTextBox.Text                = source.Notes;
        _suppressCommissionEvents = false;

        // Date, status and both paid toggles are reset rather than copied. Clearing the date means
        // the duplicate fails validation until a new date is picked, and index 0 selects
        // BookingStatus value 0.
        EventDatePicker.Date      = null; // user must pick a new date
        StatusComboBox.SelectedIndex      = 0;
        CommissionPaidCheckBox.IsOn       = false;
        VenuePaidArtistCheckBox.IsOn      = false;

        // Copy sessions with new IDs (0 = new record) but same set structure
        _currentSessions = source.Sessions
            .OrderBy(s => s.SetNumber)
            .Select(s => new SessionRow
            {
                Id        = 0,
                SetNumber = s.SetNumber,
                StartTime = s.StartTime,
                EndTime   = s.EndTime
            })
            .ToList();
        // Sessions were copied in SetNumber order with Id 0; only set numbers and times carry
        // over. The session UI is rebuilt before the panel is shown, and focus moves to the date
        // picker, the one required field left empty.
        RefreshSessionsPanel();

        ShowDetailsPanel();
        EventDatePicker.Focus(FocusState.Programmatic);
    }

    // -----------------------------------------------------------------------
    // Commission mutual exclusivity
    // -----------------------------------------------------------------------

    private void CommissionPercentBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // A positive percent zeroes the flat box. The flag is raised around that change so the
        // flat box's handler returns at once instead of reacting. An empty box (NaN) or 0 clears
        // nothing, so after user edits at most one commission type is non-zero.
        if (_suppressCommissionEvents) return;
        var v = double.IsNaN(args.NewValue) ? 0 : args.NewValue;
        if (v > 0)
        {
            _suppressCommissionEvents = true;
            CommissionFlatBox.Value = 0;
            _suppressCommissionEvents = false;
        }
    }

    /// <summary>
    /// Mirror of the percent handler: a positive flat amount zeroes the percent box.
    /// </summary>
    private void CommissionFlatBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_suppressCommissionEvents) return;
        var v = double.IsNaN(args.NewValue) ? 0 : args.NewValue;
        if (v > 0)
        {
            _suppressCommissionEvents = true;
            CommissionPercentBox.Value = 0;
            _suppressCommissionEvents = false;
        }
    }

    // -----------------------------------------------------------------------
    // Character counters
    // -----------------------------------------------------------------------

    private void SpecialRequirementsTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against the counter not existing yet when the event fires. The 500 is only
        // displayed; nothing here trims the text.
        if (SpecialRequirementsCounter == null) return;
        SpecialRequirementsCounter.Text = $"{SpecialRequirementsTextBox.Text.Length} / 500";
    }

    private void NotesTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Same guard; the 1000 shown is likewise display-only.
        if (NotesCounter == null) return;
        NotesCounter.Text = $"{NotesTextBox.Text.Length} / 1000";
    }

    // -----------------------------------------------------------------------
    // Availability indicator
    // -----------------------------------------------------------------------

    private void EventDatePicker_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
    {
        // A new date hides the required-date error at once instead of waiting for the next save,
        // then availability is checked for that date.
        if (EventDateErrorText.Visibility == Visibility.Visible)
            EventDateErrorText.Visibility = Visibility.Collapsed;
        CheckAvailabilityIndicator();
    }

    private void BandComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a band clears its error and refreshes both the availability indicator and the
        // distance line.
        if (BandErrorText.Visibility == Visibility.Visible)
            BandErrorText.Visibility = Visibility.Collapsed;
        CheckAvailabilityIndicator();
        UpdateDistanceText();
    }

    private void BandComboBox_DropDownOpened(object sender, object e)
    {
        // Runs only when the list opens with no band selected.
        if (sender is not ComboBox combo) return;
        if (combo.SelectedIndex >= 0) return;

        // Selects index 0 and then clears it again on the next dispatcher pass. The flag stays
        // raised between the two steps and the queued callback lowers it, so neither change counts
        // as a user edit. Each change still fires BandComboBox_SelectionChanged.
        _suppressDirtyTracking = true;
        combo.SelectedIndex = 0;
        DispatcherQueue.TryEnqueue(() =>
        {
            _suppressDirtyTracking = true;
            combo.SelectedIndex    = -1;
            _suppressDirtyTracking = false;
        });
    }

    /// <summary>
    /// With preserveSelection, the previous band's Id is read before ItemsSource is replaced,
    /// because the old item objects do not appear in the rebuilt list.
    /// </summary>
    private void RefreshBandComboBox(Venue? selectedVenue, bool preserveSelection = false)
    {
        int? previousBandId = null;
        if (preserveSelection)
        {
            previousBandId = (BandComboBox.SelectedItem as BandDistanceItem)?.Band?.Id;
        }

        // The caller's flag is restored rather than set to false, so a call made while suppression
        // is already on does not end it early.
        bool wasSuppressed = _suppressDirtyTracking;
        _suppressDirtyTracking = true;

        List<BandDistanceItem> items;
        // Distances are computed only when the venue has both coordinates; otherwise every band is
        // listed by name with no distance.
        if (selectedVenue?.Latitude.HasValue == true && selectedVenue?.Longitude.HasValue == true)
        {
            double vLat = selectedVenue.Latitude!.Value;
            double vLon = selectedVenue.Longitude!.Value;

            // Bands without coordinates get no distance and sort last via double.MaxValue; ties
            // and unlocated bands are ordered by name.
            items = _allBands
                .Select(b =>
                {
                    // F0 rounds the label, so 12.6 miles shows as "Name — 13 mi".
                    double? dist = b.Latitude.HasValue && b.Longitude.HasValue
                        ? GeoHelper.DistanceInMiles(b.Latitude.Value, b.Longitude.Value, vLat, vLon)
                        : null;
                    return new BandDistanceItem
                    {
                        Band         = b,
                        DistanceMiles = dist,
                        DisplayText  = dist.HasValue ? $"{b.Name} — {dist.Value:F0} mi" : b.Name
                    };
                })
                .OrderBy(x => x.DistanceMiles ?? double.MaxValue)
                .ThenBy(x => x.Band.Name)
                .ToList();
        }
        else
        {
            items = _allBands
                .OrderBy(b => b.Name)
                .Select(b => new BandDistanceItem
                {
                    Band = b, DistanceMiles = null, DisplayText = b.Name
                })
                .ToList();
        }

        BandComboBox.ItemsSource    = items;

        // Without a previous Id, no selection is restored.
        if (preserveSelection && previousBandId.HasValue)
        {
            BandComboBox.SelectedItem = items.FirstOrDefault(x => x.Band.Id == previousBandId.Value);
        }

        _suppressDirtyTracking      = wasSuppressed;
    }

    private void UpdateDistanceText()
    {
        // Shown only when the selected item has a distance, which needs coordinates for both band
        // and venue; the venue name falls back to "venue".
        if (DistanceText == null) return;

        if (BandComboBox.SelectedItem is BandDistanceItem item && item.DistanceMiles.HasValue)
        {
            var venueName = (VenueComboBox.SelectedItem as Venue)?.Name ?? "venue";
            DistanceText.Text       = $"Approx. {item.DistanceMiles.Value:F0} miles from {venueName}";
            DistanceText.Visibility = Visibility.Visible;
        }
        else
        {
            DistanceText.Visibility = Visibility.Collapsed;
        }
    }

    private async void CheckAvailabilityIndicator()
    {
        // The indicator is hidden unless both a date and a band are chosen.
        if (EventDatePicker.Date == null || BandComboBox.SelectedItem is not BandDistanceItem selectedItem)
        {
            AvailabilityIndicator.Visibility = Visibility.Collapsed;
            return;
        }

        var selectedBand = selectedItem.Band;
        // Only the calendar day is compared, so the times of day stored in EventDate do not affect
        // the match.
        var date         = EventDatePicker.Date.Value.DateTime.Date;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            // With no context, the indicator keeps whatever state it showed before.
            if (context == null) return;

            // Excludes the booking being edited from the clash check; for a new booking this is 0.
            var currentBookingId = _selectedBooking?.Id ?? 0;

            // A database clash takes priority: another booking for this band on the same day that
            // is not cancelled or rescheduled shows as booked, and the calendar is never queried.
            var bandHasOtherBooking = await context.Bookings
                .AnyAsync(b => b.BandId == selectedBand.Id
                            && b.EventDate.Date == date
                            && b.Status != BookingStatus.Cancelled
                            && b.Status != BookingStatus.Rescheduled
                            && b.Id != currentBookingId);

            if (bandHasOtherBooking)
            {
                ShowAvailability("\uE711", ColorHelper.FromArgb(255, 211, 47, 47),
                    "Already booked on this date");
                return;
            }

            // The calendar is consulted only when the service is signed in and the band has a
            // calendar id; otherwise only the app's own bookings have been checked.
            if (GoogleCalendarService.Instance.IsSignedIn &&
                !string.IsNullOrWhiteSpace(selectedBand.GoogleCalendarId))
            {
                var calendarStatus = await GoogleCalendarService.Instance
                    .GetBusyStatusAsync(new[] { selectedBand.GoogleCalendarId }, date);

                // A calendar id missing from the returned dictionary counts as not busy.
                if (calendarStatus.TryGetValue(selectedBand.GoogleCalendarId, out var busy) && busy)
                {
                    ShowAvailability("\uE783", ColorHelper.FromArgb(255, 202, 80, 16),
                        "Busy on Google Calendar");
                }
                else
                {
                    ShowAvailability("\uE73E", ColorHelper.FromArgb(255, 76, 175, 80),
                        "Available (calendar checked)");
                }
            }
            else
            {
                ShowAvailability("\uE73E", ColorHelper.FromArgb(255, 76, 175, 80),
                    "Available (no calendar conflicts in app)");
            }
        }
        catch
        {
            // Any error hides the indicator rather than showing a possibly wrong state.
            AvailabilityIndicator.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowAvailability(string glyph, Windows.UI.Color color, string text)
    {
        // One brush colours both icon and text. The panel background reuses the same colour at
        // alpha 25 of 255, roughly a tenth opacity, giving a faint tint.
        var brush                 = new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
        AvailabilityIcon.Glyph    = glyph;
        AvailabilityIcon.Foreground = brush;
        AvailabilityText.Text     = text;
        AvailabilityText.Foreground = brush;
        AvailabilityIndicator.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            ColorHelper.FromArgb(25, color.R, color.G, color.B));
        AvailabilityIndicator.Visibility = Visibility.Visible;
    }
}
