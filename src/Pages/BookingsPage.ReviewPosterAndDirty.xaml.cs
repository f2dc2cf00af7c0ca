/*
 * Handles the booking page's performance review form, its gig poster dialogs, unsaved-change
 * tracking, price boxes kept to two decimals, the shared message dialogs and two keyboard
 * shortcuts. Reviews are read and written through a new database context on each call, keyed by
 * the selected booking's id: a lookup decides whether a save updates the found row or inserts one.
 * Poster work starts in GigPosterButton_Click, which reloads the booking with its band and venue.
 * It then sends the user to the edit dialog when a poster file is on disk, or else offers email or
 * print, building the PDF through PosterService with any saved overrides. After WireDirtyTracking
 * subscribes the edit controls, their change events set _hasUnsavedChanges unless
 * _suppressDirtyTracking is on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Windows.Storage;
using WinRT.Interop;
using Windows.System;

namespace CyroTec.Pages
{
    public sealed partial class BookingsPage : Page
    {
        // ── Review load/save ─────────────────────────────────────────────────────

        private async void LoadReviewSection(Booking booking)
        {
            // Only show review section for completed bookings
            if (booking.Status != BookingStatus.Completed)
            {
                // Bookings that are not completed hide the form and skip the database read.
                ReviewSection.Visibility = Visibility.Collapsed;
                return;
            }

            // The section is shown before the awaited read, so until the lookup finishes the
            // controls keep whatever values they held before.
            ReviewSection.Visibility = Visibility.Visible;

            try
            {
                // Each call opens its own context, which is disposed when the method exits. A null
                // context leaves the section visible with its current values.
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) { return; }

                // Only the first review matching the booking is read, and the save handler looks
                // it up the same way, so both sides work on the same row.
                var existing = await context.BookingReviews
                    .FirstOrDefaultAsync(r => r.BookingId == booking.Id);

                if (existing != null)
                {
                    // Stored ratings map to combo positions by subtracting one: a rating of value
                    // 3 selects index 2. This is the reverse of the +1 in SaveReviewButton_Click.
                    ReviewRatingCombo.SelectedIndex    = (int)existing.Rating - 1;
                    ReviewAudienceTextBox.Text         = existing.AudienceReaction;
                    ReviewProfessionalismTextBox.Text  = existing.Professionalism;
                    ReviewNotesTextBox.Text            = existing.Notes;
                    ReviewWouldBookAgainCheck.IsOn     = existing.WouldBookAgain;
                    // This sets the label only; whether a save inserts or updates is decided again
                    // by the lookup in the click handler.
                    SaveReviewButtonText.Text          = "Update Review";
                }
                else
                {
                    // Default to ★★★ Good
                    ReviewRatingCombo.SelectedIndex    = 2;
                    ReviewAudienceTextBox.Text         = string.Empty;
                    ReviewProfessionalismTextBox.Text  = string.Empty;
                    ReviewNotesTextBox.Text            = string.Empty;
                    ReviewWouldBookAgainCheck.IsOn     = true;
                    SaveReviewButtonText.Text          = "Save Review";
                }
            }
            catch
            {
                // Fail silently — review section just shows blank
                ReviewRatingCombo.SelectedIndex   = 2;
                ReviewAudienceTextBox.Text        = string.Empty;
                ReviewProfessionalismTextBox.Text = string.Empty;
                ReviewNotesTextBox.Text           = string.Empty;
                ReviewWouldBookAgainCheck.IsOn    = true;
                SaveReviewButtonText.Text         = "Save Review";
            }
        }

        private async void SaveReviewButton_Click(object sender, RoutedEventArgs e)
        {
            // With no booking selected the click does nothing and opens no context.
            if (_selectedBooking == null) { return; }

            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) { return; }

                // The row is queried again inside this context so that an existing review is
                // tracked, and its property changes are written by SaveChangesAsync without an
                // explicit update call.
                var existing = await context.BookingReviews
                    .FirstOrDefaultAsync(r => r.BookingId == _selectedBooking.Id);

                // Adding one turns the combo position into the rating value, so the default index
                // 2 saves value 3.
                var rating      = (PerformanceRating)(ReviewRatingCombo.SelectedIndex + 1);
                // All three text fields are trimmed, so a box holding only spaces saves an empty
                // string.
                var audience    = ReviewAudienceTextBox.Text.Trim();
                var professionalism = ReviewProfessionalismTextBox.Text.Trim();
                var notes       = ReviewNotesTextBox.Text.Trim();
                var wouldReturn = ReviewWouldBookAgainCheck.IsOn;

                if (existing != null)
                {
                    existing.Rating           = rating;
                    existing.AudienceReaction = audience;
                    existing.Professionalism  = professionalism;
                    existing.Notes            = notes;
                    existing.WouldBookAgain   = wouldReturn;
                    // ReviewDate is reset to local time on every save, so it records the latest
                    // edit rather than the first review.
                    existing.ReviewDate       = DateTime.Now;
                }
                else
                {
                    context.BookingReviews.Add(new BookingReview
                    {
                        BookingId       = _selectedBooking.Id,
                        Rating          = rating,
                        AudienceReaction= audience,
                        Professionalism = professionalism,
                        Notes           = notes,
                        WouldBookAgain  = wouldReturn,
                        ReviewDate      = DateTime.Now
                    });
                }

                // Nothing reaches the database until this call. An exception here or earlier goes
                // to the error dialog, and the button label stays unchanged.
                await context.SaveChangesAsync();
                // After a first insert the row exists, so the label now matches the update that
                // the next click will perform.
                SaveReviewButtonText.Text = "Update Review";

                await ShowSuccessDialog("Review Saved",
                    $"Performance review saved for this booking.\nRating: {rating}");
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Save Review Failed", ex.Message);
            }
        }

        /// <summary>
        /// Shows a dialog with poster dimensions and lets the user
        /// choose to Open &amp; Print, Edit Layout, or Cancel.
        /// Called when a poster file already exists on disk.
        /// </summary>
        private async Task ShowPosterEditDialog(Booking fullBooking)
        {
            // Get poster dimensions for display
            var posterInfo = PosterService.Instance.PosterExistsForBooking(fullBooking.Id);
            // Only the megabyte figure comes from the file, while the size and DPI text is fixed;
            // 12.46 MB shows as "12.5 MB". Without a size, the generic text is shown.
            var dimText = posterInfo.exists && posterInfo.sizeMB.HasValue
                ? $"Poster size: 18.0\" × 24.0\" @ 300 DPI  ({posterInfo.sizeMB.Value:F1} MB)"
                : "Poster file found";

            // XamlRoot ties the dialog to this page's window, and WinUI 3 needs it set before
            // ShowAsync is called.
            var dialog = new ContentDialog
            {
                Title             = "🖼️ Gig Poster",
                PrimaryButtonText = "📂 Open & Print",
                SecondaryButtonText = "✏️ Edit Layout",
                CloseButtonText   = "Cancel",
                DefaultButton     = ContentDialogButton.Primary,
                XamlRoot          = this.XamlRoot
            };

            var panel = new StackPanel { Spacing = 6 };
            // A null band or venue leaves that side of the dash blank instead of throwing.
            panel.Children.Add(new TextBlock
            {
                Text       = $"{fullBooking.Band?.Name} — {fullBooking.Venue?.Name}",
                FontSize   = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text       = dimText,
                FontSize   = 11,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray)
            });
            panel.Children.Add(new TextBlock
            {
                Text       = "Open & Print: opens PDF in Edge — use Ctrl+P to print",
                FontSize   = 11,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray),
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text       = "Edit Layout: adjust gaps then maximise/trim image → Save PDF",
                FontSize   = 11,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray),
                TextWrapping = TextWrapping.Wrap
            });
            dialog.Content = panel;

            // Primary maps to Open & Print, Secondary to Edit Layout, and None to Cancel or to
            // closing the dialog by other means.
            var result = await dialog.ShowAsync();
            // Cancel or dismissing the dialog does nothing; Edit Layout opens the customise
            // dialog (saved overrides, then a fresh poster) and skips the open step.
            if (result == ContentDialogResult.None) { return; }
            if (result == ContentDialogResult.Secondary)
            {
                await ShowCustomisePosterDialog(fullBooking);
                return;
            }

            // Primary = open existing PDF in default viewer for print
            // The file name is the one PosterService gives it, Poster_{id}_{yyyyMMdd}.pdf in the
            // posters folder.
            var pdfPath   = PosterService.Instance.GetPosterPath(fullBooking);

            // The service reports a poster on file for the booking, but this path is rebuilt from
            // the event date, so a date changed since generation leads to the not-found dialog.
            if (pdfPath != null)
            {
                await OpenPosterFile(pdfPath);
            }
            else
            {
                // The message names the folder rather than a file, because no path was returned.
                await ShowErrorDialog("Poster Not Found",
                    $"Could not find the PDF in:\n{AppPaths.PostersFolder}");
            }
        }

        /// <summary>
        /// Regenerates the poster with any saved overrides and opens the new PDF.
        /// </summary>
        private async Task RegeneratePoster(Booking fullBooking)
        {
            try
            {
                // Whatever LoadOverrides returns, null included, is passed straight into
                // GeneratePoster.
                var overrides = PosterService.Instance.LoadOverrides(fullBooking.Id);
                var posterPath = PosterService.Instance.GeneratePoster(fullBooking, overrides);
                // The success dialog is awaited first, so the PDF opens only after the user closes
                // it. A failure in generating or in opening lands in the same error dialog.
                await ShowSuccessDialog("Poster Regenerated", "Gig poster has been regenerated.");
                await OpenPosterFile(posterPath);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Poster Error", "Failed to regenerate poster:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Each MarkDirty variant exists only to match a different event delegate signature. All of
        /// them share one rule: set the flag unless suppression is on, and never clear it here.
        /// </summary>
        private void MarkDirty(object sender, RoutedEventArgs e)
        {
            if (!_suppressDirtyTracking) _hasUnsavedChanges = true;
        }

        private void MarkDirty_Text(object sender, TextChangedEventArgs e)
        {
            if (!_suppressDirtyTracking) _hasUnsavedChanges = true;
        }

        private void MarkDirty_NumberBox(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (!_suppressDirtyTracking) _hasUnsavedChanges = true;
        }

        private void MarkDirty_ComboBox(object sender, SelectionChangedEventArgs e)
        {
            if (!_suppressDirtyTracking) _hasUnsavedChanges = true;
        }

        private void MarkDirty_TimePicker(object sender, TimePickerValueChangedEventArgs e)
        {
            // The time-order error is hidden on any time change, even while tracking is
            // suppressed, because that check sits outside the suppression test.
            if (!_suppressDirtyTracking) _hasUnsavedChanges = true;

            // If error bar is showing and user has changed a time, clear it
            if (TimeOrderErrorText.Visibility == Visibility.Visible)
                TimeOrderErrorText.Visibility = Visibility.Collapsed;
        }

        private void MarkDirty_DatePicker(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
        {
            if (!_suppressDirtyTracking) _hasUnsavedChanges = true;
        }

        /// <summary>
        /// The handlers only ever set the flag to true, so a repeated subscription changes the
        /// number of calls but not the result. The review controls are not wired here; they save
        /// through their own button.
        /// </summary>
        private void WireDirtyTracking()
        {
            // Text boxes
            EventNameTextBox.TextChanged += MarkDirty_Text;
            SpecialRequirementsTextBox.TextChanged += MarkDirty_Text;
            NotesTextBox.TextChanged += MarkDirty_Text;
            // Combo boxes
            BandComboBox.SelectionChanged += MarkDirty_ComboBox;
            VenueComboBox.SelectionChanged += MarkDirty_ComboBox;
            StatusComboBox.SelectionChanged += MarkDirty_ComboBox;
            EnquirySourceComboBox.SelectionChanged += MarkDirty_ComboBox;
            // Number boxes
            AgreedFeeBox.ValueChanged += MarkDirty_NumberBox;
            DepositBox.ValueChanged += MarkDirty_NumberBox;
            CommissionPercentBox.ValueChanged += MarkDirty_NumberBox;
            CommissionFlatBox.ValueChanged += MarkDirty_NumberBox;
            TicketPriceBox.ValueChanged += MarkDirty_NumberBox;
            MemberPriceBox.ValueChanged += MarkDirty_NumberBox;
            ConcessionPriceBox.ValueChanged += MarkDirty_NumberBox;
            // Time pickers
            ArrivalTimePicker.TimeChanged += MarkDirty_TimePicker;
            StartTimePicker.TimeChanged += MarkDirty_TimePicker;
            EndTimePicker.TimeChanged += MarkDirty_TimePicker;
            // Date & toggle
            EventDatePicker.DateChanged += MarkDirty_DatePicker;
            CommissionPaidCheckBox.Toggled += MarkDirty;
            VenuePaidArtistCheckBox.Toggled += MarkDirty;
        }

        // ── Price box helpers ─────────────────────────────────────────────────

        private static void WirePriceBox(NumberBox nb)
        {
            // Select the whole value on focus so typing replaces it
            nb.GotFocus += (s, e) =>
            {
                // Selection is deferred through the DispatcherQueue so that it runs after the
                // current focus event has been handled. If FindChildTextBox finds no inner
                // TextBox, nothing is selected.
                if (s is NumberBox box)
                {
                    box.DispatcherQueue.TryEnqueue(() => FindChildTextBox(box)?.SelectAll());
                }
            };

            // Keep values to 2 decimal places
            nb.ValueChanged += (sender, args) =>
            {
                // NaN is the value of an empty NumberBox. It is left alone so that a cleared box
                // stays cleared.
                if (double.IsNaN(args.NewValue)) return;
                var rounded = Math.Round(args.NewValue, 2);
                // Typing 3.14159 rounds to 3.14, and the difference of about 0.0016 exceeds the
                // tolerance, so the value is set later. The ValueChanged that follows sees 3.14,
                // which rounds to itself, so no loop results. The tolerance absorbs floating-point
                // noise.
                if (Math.Abs(rounded - args.NewValue) > 1e-10)
                {
                    // The rounded value is queued rather than set inside the handler, so Value is
                    // not changed while ValueChanged is still running.
                    sender.DispatcherQueue.TryEnqueue(() => sender.Value = rounded);
                }
            };

            // Show two decimal places once focus leaves the box
            nb.LostFocus += (s, e) =>
            {
                if (s is not NumberBox box) return;
                box.DispatcherQueue.TryEnqueue(() =>
                {
                    if (double.IsNaN(box.Value)) return;
                    // The value is rounded again and the inner text is written with F2, so whole
                    // numbers show two decimals: 5 displays as 5.00, using the current culture's
                    // separator.
                    var value = Math.Round(box.Value, 2);
                    box.Value = value;
                    var textBox = FindChildTextBox(box);
                    if (textBox != null) textBox.Text = value.ToString("F2");
                });
            };
        }

        /// <summary>
        /// Searches depth first, visiting children in order and descending into each before its
        /// next sibling, and returns the first TextBox found. It returns null when the tree holds
        /// none, as when a control has no children yet.
        /// </summary>
        private static TextBox? FindChildTextBox(DependencyObject parent)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBox textBox) return textBox;
                var nested = FindChildTextBox(child);
                if (nested != null) return nested;
            }
            return null;
        }

        private async Task ShowErrorDialog(string title, string message)
        {
            // The message sits in a ScrollViewer capped at 400, so long text such as exception
            // messages scrolls instead of stretching the dialog.
            var dialog = new ContentDialog
            {
                Title             = title,
                Content           = new ScrollViewer
                {
                    Content = new TextBlock
                    {
                        Text         = message,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize     = 13
                    },
                    MaxHeight = 400
                },
                CloseButtonText   = "OK",
                XamlRoot          = this.XamlRoot
            };
            await dialog.ShowAsync();
        }

        private async Task ShowSuccessDialog(string title, string message)
        {
            // The title gets a check-mark prefix, and Close is the default button, so Enter
            // dismisses the dialog.
            var dialog = new ContentDialog
            {
                Title             = "✅ " + title,
                Content           = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                CloseButtonText   = "OK",
                DefaultButton     = ContentDialogButton.Close,
                XamlRoot          = this.XamlRoot
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// The booking with its band and venue, read in a context of its own; null when no
        /// booking has that id.
        /// </summary>
        private async Task<Booking?> LoadFullBooking(int bookingId)
        {
            // The context is disposed on return. The booking it yields already carries Band and
            // Venue, which the poster dialogs and the email path read. A null context also returns
            // null.
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return null;
            return await context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .FirstOrDefaultAsync(b => b.Id == bookingId);
        }

        // ── Gig Poster generation ──────────────────────────────────────────────
        private async void GigPosterButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBooking == null) { return; }

            // The booking is reloaded by id so that the band and venue names and the venue email
            // are available to the dialogs below.
            var fullBooking = await LoadFullBooking(_selectedBooking.Id);
            if (fullBooking == null) { return; }

            // Check if a poster already exists for this booking
            var (exists, sizeMB) = PosterService.Instance.PosterExistsForBooking(fullBooking.Id);
            // When a poster file is on disk, the user is sent to the edit dialog; the email and
            // print choices appear only when the service reports no file.
            if (exists)
            {
                await ShowPosterEditDialog(fullBooking);
                return;
            }

            var dialog = new ContentDialog
            {
                Title             = "🖼️ Gig Poster",
                PrimaryButtonText = "📧 Email to Venue",
                SecondaryButtonText = "🖶 Print Poster",
                CloseButtonText   = "Cancel",
                DefaultButton     = ContentDialogButton.Primary,
                XamlRoot          = this.XamlRoot
            };

            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = "🎵 " + fullBooking.Band?.Name, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = "🏛️ " + fullBooking.Venue?.Name });
            panel.Children.Add(new TextBlock { Text = "📅 " + fullBooking.EventDate.ToString("dddd, MMM d, yyyy") + "  ⏰ " + fullBooking.StartTime.ToString(@"h\:mm") });
            // A price of 0 shows "FREE EVENT", and 15 shows "Tickets: $15.00".
            panel.Children.Add(new TextBlock { Text = "🎫 " + (fullBooking.TicketPrice == 0 ? "FREE EVENT" : $"Tickets: ${fullBooking.TicketPrice:N2}"), FontSize = 12, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gold) });
            panel.Children.Add(new TextBlock { Text = "18\" × 24\" portrait PDF • Country Music theme • Canva-style layout", FontSize = 11, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray) });
            dialog.Content = panel;

            var result = await dialog.ShowAsync();

            if (result == ContentDialogResult.None) { return; }

            if (result == ContentDialogResult.Secondary)
            {
                // Check for saved overrides from a previous edit
                var posterOverrides = PosterService.Instance.LoadOverrides(fullBooking.Id);
                string posterPath;
                // Saved overrides without a poster file send the user to the edit dialog instead
                // of generating a plain poster.
                if (posterOverrides != null)
                {
                    // Use saved overrides — show the edit dialog instead of regenerating
                    await ShowPosterEditDialog(fullBooking);
                    return;
                }
                try
                {
                    // If generation throws, the catch shows the error and control falls to the
                    // Primary check, which is false for Secondary, so the method ends.
                    posterPath = PosterService.Instance.GeneratePoster(fullBooking);
                    await ShowSuccessDialog("Poster Generated", "Gig poster has been saved.");
                    await OpenPosterFile(posterPath);
                    return;
                }
                catch (Exception ex) { await ShowErrorDialog("Poster Error", "Failed to generate poster:\n" + ex.Message); }
            }

            if (result == ContentDialogResult.Primary)
            {
                var venueEmail = fullBooking.Venue?.Email;
                // A null or empty venue email stops the flow before any PDF is generated.
                if (string.IsNullOrEmpty(venueEmail))
                {
                    await ShowErrorDialog("No Email", $"No email address on file for {fullBooking.Venue?.Name}. Please update the venue record first.");
                    return;
                }
                string posterPath;
                var posterOverrides = PosterService.Instance.LoadOverrides(fullBooking.Id);
                try
                {
                    // The email path always generates a new PDF, using saved overrides when they
                    // exist. A generation failure is logged and returns before EmailPoster is
                    // called.
                    posterPath = posterOverrides != null
                        ? PosterService.Instance.GeneratePoster(fullBooking, posterOverrides)
                        : PosterService.Instance.GeneratePoster(fullBooking);
                }
                catch (Exception gEx) { Logger.Error("GigPoster generate", gEx); await ShowErrorDialog("Poster Error", $"Failed to generate poster.\n{gEx.Message}"); return; }
                // Failures in sending are shown to the user but, unlike generation failures, are
                // not logged.
                try { await EmailPoster(fullBooking, posterPath); }
                catch (Exception ex) { await ShowErrorDialog("Email Error", $"Failed to send poster email.\n{ex.Message}"); }
            }
        }

        // ── Keyboard accelerators ─────────────────────────────────────────────

        private void FocusSearchAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            SearchBox.Focus(FocusState.Programmatic);
            // Marking the event handled stops the key press from reaching other handlers.
            args.Handled = true;
        }

        private void BackToListAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            // The shortcut acts only while the details view is visible; otherwise Handled stays
            // false and the key continues to other handlers.
            if (DetailsScrollViewer.Visibility == Visibility.Visible)
            {
                // This reuses the back button's click handler, with the page as sender.
                BackToListButton_Click(this, new RoutedEventArgs());
                args.Handled = true;
            }
        }
    }
}
