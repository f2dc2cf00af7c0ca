using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using CyroTec.Data;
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
                ReviewSection.Visibility = Visibility.Collapsed;
                return;
            }

            // Shown before the database read, so the fields are visible while the await runs.
            ReviewSection.Visibility = Visibility.Visible;

            try
            {
                // A null context ends the method with the section already visible and the fields
                // holding whatever the previously shown booking left in them.
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) { return; }

                // At most one review per booking is read here; the first match by BookingId fills
                // the form.
                var existing = await context.BookingReviews
                    .FirstOrDefaultAsync(r => r.BookingId == booking.Id);

                if (existing != null)
                {
                    // The combo's indexes run one below the rating value, so index 0 is rating 1;
                    // SaveReviewButton_Click adds the 1 back when storing.
                    ReviewRatingCombo.SelectedIndex    = (int)existing.Rating - 1;
                    ReviewAudienceTextBox.Text         = existing.AudienceReaction;
                    ReviewProfessionalismTextBox.Text  = existing.Professionalism;
                    ReviewNotesTextBox.Text            = existing.Notes;
                    ReviewWouldBookAgainCheck.IsOn     = existing.WouldBookAgain;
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
            if (_selectedBooking == null) { return; }

            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) { return; }

                // Looks up the same BookingId as the load step, so an existing review is updated
                // in place rather than a second one being added.
                var existing = await context.BookingReviews
                    .FirstOrDefaultAsync(r => r.BookingId == _selectedBooking.Id);

                // Inverse of the load mapping: combo index 2 stores rating 3. An index of -1 with
                // nothing selected would store 0.
                var rating      = (PerformanceRating)(ReviewRatingCombo.SelectedIndex + 1);
                var audience    = ReviewAudienceTextBox.Text.Trim();
                var profess     = ReviewProfessionalismTextBox.Text.Trim();
                var notes       = ReviewNotesTextBox.Text.Trim();
                var wouldReturn = ReviewWouldBookAgainCheck.IsOn;

                if (existing != null)
                {
                    existing.Rating           = rating;
                    existing.AudienceReaction = audience;
                    existing.Professionalism  = profess;
                    existing.Notes            = notes;
                    existing.WouldBookAgain   = wouldReturn;
                    // The review date is reset on every save, so it records the last edit rather
                    // than when the review was first written.
                    existing.ReviewDate       = DateTime.Now;
                }
                else
                {
                    context.BookingReviews.Add(new BookingReview
                    {
                        BookingId       = _selectedBooking.Id,
                        Rating          = rating,
                        AudienceReaction= audience,
                        Professionalism = profess,
                        Notes           = notes,
                        WouldBookAgain  = wouldReturn,
                        ReviewDate      = DateTime.Now
                    });
                }

                // Both the update and the insert branch are committed by this single call; the
                // button label changes only after it returns without throwing.
                await context.SaveChangesAsync();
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
            var dimText = posterInfo.exists && posterInfo.sizeMB.HasValue
                ? $"Poster size: 18.0\" × 24.0\" @ 300 DPI  ({posterInfo.sizeMB.Value:F1} MB)"
                : "Poster file found";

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
            panel.Children.Add(new TextBlock
            {
                Text       = $"{fullBooking.BandName} — {fullBooking.VenueName}",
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

            var result = await dialog.ShowAsync();
            // Cancel or dismissing the dialog does nothing; Edit Layout hands off to the poster
            // service and skips the open step.
            if (result == ContentDialogResult.None) { return; }
            if (result == ContentDialogResult.Secondary)
            {
                PosterService.Instance.EditPoster(fullBooking);
                return;
            }

            // Primary = open existing PDF in default viewer for print
            var appFolder = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
            // The file name must match the one used when the poster was generated: spaces become
            // underscores, "&" becomes "and", apostrophes are dropped and "/" becomes "-". For
            // example "Tom & Jo's Band" on the 5th of March 2025 gives
            // GigPoster_Tom_and_Jos_Band_20250305.pdf.
            var safeBand  = fullBooking.BandName.Replace(" ", "_").Replace("&", "and").Replace("'", "").Replace("/", "-");
            var pdfPath   = System.IO.Path.Combine(appFolder, $"GigPoster_{safeBand}_{fullBooking.EventDate:yyyyMMdd}.pdf");

            // The service reports a poster on file, but this path is rebuilt from band name and
            // date, so a band or date changed since generation leads to the not-found dialog.
            if (System.IO.File.Exists(pdfPath))
            {
                await OpenPosterFile(pdfPath);
            }
            else
            {
                await ShowErrorDialog("Poster Not Found",
                    $"Could not find the PDF at:\n{pdfPath}");
            }
        }

        /// <summary>
        /// Regenerates the poster with any saved overrides and opens the new PDF.
        /// </summary>
        private async Task RegeneratePoster(Booking fullBooking)
        {
            try
            {
                var overrides = PosterService.Instance.LoadOverrides(fullBooking.Id);
                var posterPath = PosterService.Instance.GeneratePoster(fullBooking, overrides);
                await ShowSuccessDialog("Poster Regenerated", "Gig poster has been regenerated.");
                await OpenPosterFile(posterPath);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Poster Error", "Failed to regenerate poster:\n" + ex.Message);
            }
        }

        private async Task OpenPosterFile(string filePath)
        {
            try
            {
                // File is already a PDF — open directly with the system PDF viewer for printing
                await Launcher.LaunchUriAsync(new Uri("file:///" + filePath.Replace("\\", "/")));
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Open Failed", "Poster saved but could not open file: " + ex.Message);
            }
        }

        private async Task EmailPosterToVenue(Booking fullBooking, string posterPath)
        {
            var venueEmail = fullBooking.Venue?.Email;
            // A missing venue or contact name falls back to the greeting "Hi Venue,"; a missing
            // email stays null and is passed on as is.
            var venueContact = fullBooking.Venue?.ContactPersonName ?? "Venue";
            var subject = $"Gig Poster - {fullBooking.BandName} @ {fullBooking.EventName}";
            var body = string.Join("\r\n",
                $"Hi {venueContact},",
                "",
                $"Please find attached the gig poster for {fullBooking.BandName}'s upcoming performance at {fullBooking.VenueName}.",
                "",
                $"📅 Date: {fullBooking.NzDate:dddd, MMM d, yyyy}",
                $"⏰ Start Time: {fullBooking.StartTime.ToString(@"h\:mm")}",
                $"🏛️ Venue: {fullBooking.VenueName}",
                "",
                "Could you please print this on 18\" x 24\" poster paper and display it in a prominent position at the venue?",
                "Please send a photo of the display back to confirm it is in place.",
                "",
                "Tning to name here - professionally creating Hbdy Mkesic Events did byjdgj"
            );
            var posterFileName = System.IO.Path.GetFileName(posterPath);

            string? bodyMimeB64 = null;
            string? attachmentB64 = null;
            await ShowSuccessDialog("Ready to Send", "Sending...");

            try
            {
                var uiBodyBytes = System.Text.Encoding.UTF8.GetBytes(
                    "<!DOCTYPE html><html><head>" +
                    "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">" +
                    "</head><body style=\"font-family:Arial,sans-serif;font-size:18px;color:#2D2117;padding:24px\">" +
                    $"<div style='font-size:22px;font-weight:bold;color:#1F7A1F;margin-bottom:16px'>Hi {venueContact},</div>" +
                    $"<p style='margin-bottom:8px'>Please find attached the gig poster for <strong>{fullBooking.BandName}</strong>'s upcoming performance at <strong>{fullBooking.VenueName}</strong>.</p>" +
                    $"<p style='margin-bottom:24px'>Please print on 18&quot; &times; 24&quot; poster paper and display it prominently at the venue.</p>" +
                    $"<div style='background:#D9B804;border-radius:14px;padding:20px 28px'>" +
                    $"<div style='font-size:22px;font-weight:bold;color:#2D2117;margin-bottom:8px'>&#127925; {fullBooking.BandName}</div>" +
                    $"<div style='font-size:18px;color:#2D2117;margin-bottom:6px'>&#128197; {fullBooking.NzDate:dddd, MMM d, yyyy} &nbsp;&nbsp;&#9200; {fullBooking.StartTime.ToString(@"h\:mm")}</div>" +
                    $"<div style='font-size:18px;color:#2D2117'>&#127968; {fullBooking.VenueName}</div>" +
                    "</div></body></html>"
                );
                // The HTML body is base64 encoded from its UTF-8 bytes, matching the charset
                // declared in its meta tag.
                bodyMimeB64 = Convert.ToBase64String(uiBodyBytes);

                // With no poster file on disk the attachment stays null and the send goes ahead
                // without it.
                if (File.Exists(posterPath))
                {
                    var posterBytes = File.ReadAllBytes(posterPath);
                    attachmentB64 = Convert.ToBase64String(posterBytes);
                }
            }
            catch { }
            // DEBUG: confirm bodyMimeB64 and attachmentB64 were set
            await ShowSuccessDialog("DEBUG", $"bodyMimeB64={( bodyMimeB64 != null ? "SET" : "NULL")}, attachmentB64={(attachmentB64 != null ? "SET" : "NULL")}");

            byte[]? logoBytes = null;
            string logoFileName = "DortaNiaLogo.png";
            try
            {
                var logoPath = @"D:\Dev\MusicBookingApp\MusicBookingApp\Assets\DortaNiaLogo.png";
                if (File.Exists(logoPath))
                    logoBytes = File.ReadAllBytes(logoPath);
            }
            catch { }

            // DEBUG: check what was collected before sending
            await ShowSuccessDialog("DEBUG", $"logoBytes={(logoBytes!=null?"SET":"NULL")}, posterPath={(File.Exists(posterPath)?"EXISTS":$"MISSING:{posterPath}")}, venueEmail={venueEmail}");

            // The plain text body, the base64 HTML body, the attachment and the logo bytes all go
            // to one call; any of the last three may be null.
            bool sent = await EmailService.Instance.SendBookingEmailAsync(
                venueEmail, subject, body,
                fullBooking.BandName,
                fullBooking.EventName,
                fullBooking.NzDate,
                fullBooking.StartTime,
                fullBooking.VenueName,
                attachmentB64,
                posterFileName,
                bodyMimeB64,
                logoBytes,
                logoFileName
            );

            // A false result, as opposed to an exception, is reported as a draft needing a manual
            // send with the poster path shown.
            if (sent)
            {
                await ShowSuccessDialog("✅ Poster Sent!", $"Gig poster emailed to {fullBooking.VenueName} ({venueEmail}).");
            }
            else
            {
                await ShowErrorDialog("Manual Send Required",
                    $"The app could not attach your email. A draft has been opened in Outlook/Mail.\n\n" +
                    $"Please click SEND in your email app, then attach this file manually:\n{posterPath}");
            }
        }

        private void MarkDirty(object sender, RoutedEventArgs e)
        {
            // Changes made while _suppressDirtyTracking is set, such as filling the form in code,
            // do not count as user edits.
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
        /// Each field that should trigger the leave warning has to be attached here; a field left
        /// out can be changed and then lost without a prompt.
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

        // ── Pre-navigation guard ──────────────────────────────────────────────
        //
        // Returns true to cancel navigation, false to allow it.
        // In the clean case we return false straight away.
        // In the dirty case the user decides via dialog whether to discard, save or stay.

        private async Task<bool> CheckDiscardChangesAsync()
        {
            // Always proceed if there are no unsaved changes
            if (!_hasUnsavedChanges) return false; // false = don't cancel

            // Also proceed if the form is empty — a "new booking" that was never at
            // risk of losing real work (e.g. accidentally pressed Add New Booking then
            // immediately switched to Inbox without typing anything)
            bool formIsEmpty = BandComboBox.SelectedItem == null
                && VenueComboBox.SelectedItem == null
                && string.IsNullOrWhiteSpace(EventNameTextBox.Text);
            // Band, venue and event name are the only fields checked, so a form with just a fee or
            // notes typed in is still treated as empty and left without asking.
            if (formIsEmpty) return false;   // allow navigation, nothing to lose

            ContentDialogResult result = await ShowDiscardDialog();

            // Discard clears the flag so that further checks during the same navigation pass
            // straight through.
            if (result == ContentDialogResult.Primary)
            {
                _hasUnsavedChanges = false;
                return false;  // false = don't cancel, navigation proceeds
            }

            if (result == ContentDialogResult.Secondary)
            {
                // After Save, navigation goes ahead only if the save succeeded; a failed save
                // keeps the user on the page.
                bool saved = await SaveCurrentBooking();
                return !saved;  // if save failed, stay; if succeeded, let nav proceed
            }

            return true;   // true = cancel, user chose Stay
        }

        // ── Price box helpers ─────────────────────────────────────────────────

        private static void WirePriceBox(NumberBox nb)
        {
            // Select the whole value on focus so typing replaces it
            nb.GotFocus += (s, e) =>
            {
                if (s is NumberBox box)
                {
                    // Selection is queued on the dispatcher so it runs after the box has finished
                    // handling focus, and the inner TextBox is found by walking the visual tree.
                    box.DispatcherQueue.TryEnqueue(() => FindChildTextBox(box)?.SelectAll());
                }
            };

            // Keep values to 2 decimal places
            nb.ValueChanged += (sender, args) =>
            {
                // A cleared NumberBox reports NaN, which is left alone rather than rounded.
                if (double.IsNaN(args.NewValue)) return;
                var rounded = Math.Round(args.NewValue, 2);
                // Writing the rounded value back raises ValueChanged again, but the second pass
                // has nothing to round, so the loop stops. For example 12.345 becomes 12.34 under
                // the default banker's rounding, and 12.34 then passes unchanged.
                if (Math.Abs(rounded - args.NewValue) > 1e-10)
                {
                    sender.DispatcherQueue.TryEnqueue(() => sender.Value = rounded);
                }
            };

            // Show two decimal places once focus leaves the box
            nb.LostFocus += (s, e) =>
            {
                if (s is not NumberBox box) return;
                // Queued so the formatted text is written after the control has committed what was
                // typed; "5" is shown as "5.00".
                box.DispatcherQueue.TryEnqueue(() =>
                {
                    if (double.IsNaN(box.Value)) return;
                    var value = Math.Round(box.Value, 2);
                    box.Value = value;
                    var textBox = FindChildTextBox(box);
                    if (textBox != null) textBox.Text = value.ToString("F2");
                });
            };
        }

        /// <summary>
        /// Depth first search that returns the first TextBox found in the template, or null when
        /// there is none.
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
            // The message sits in a scroll viewer capped at 400 pixels so long exception text
            // stays inside the dialog.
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

        // ── Gig Poster generation ──────────────────────────────────────────────
        private async void GigPosterButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBooking == null) { return; }

            var fullBooking = await LoadFullBooking(_selectedBooking.Id);
            if (fullBooking == null) { return; }

            // Check if a poster already exists for this booking
            var (exists, sizeMB) = PosterService.Instance.PosterExistsForBooking(fullBooking.Id);
            // When a poster already exists the open or edit dialog is shown in place of the create
            // dialog.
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
            panel.Children.Add(new TextBlock { Text = "🎵 " + fullBooking.BandName, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = "🏛️ " + fullBooking.VenueName });
            panel.Children.Add(new TextBlock { Text = "📅 " + fullBooking.NzDate.ToString("dddd, MMM d, yyyy") + "  ⏰ " + fullBooking.StartTime.ToString(@"h\:mm") });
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
                // When saved overrides exist, Print goes to the edit dialog so that a plain
                // regeneration does not discard the layout.
                if (posterOverrides != null)
                {
                    // Use saved overrides — show the edit dialog instead of regenerating
                    await ShowPosterEditDialog(fullBooking);
                    return;
                }
                try
                {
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
                // The email check happens before generation, so no poster is written for a venue
                // without an address.
                if (string.IsNullOrEmpty(venueEmail))
                {
                    await ShowErrorDialog("No Email", $"No email address on file for {fullBooking.VenueName}. Please update the venue record first.");
                    return;
                }
                string posterPath;
                var posterOverrides2 = PosterService.Instance.LoadOverrides(fullBooking.Id);
                try
                {
                    // Email always regenerates the poster, using the saved overrides when there
                    // are any, so the attachment matches the current booking details.
                    posterPath = posterOverrides2 != null
                        ? PosterService.Instance.GeneratePoster(fullBooking, posterOverrides2)
                        : PosterService.Instance.GeneratePoster(fullBooking);
                }
                catch (Exception gEx) { Logger.Error("GigPoster generate", gEx); await ShowErrorDialog("Poster Error", $"Failed to generate poster.\n{gEx.Message}"); return; }
                try { await EmailPosterToVenue(fullBooking, posterPath); }
                catch (Exception ex) { await ShowErrorDialog("Email Error", $"Failed to send poster email.\n{ex.Message}"); }
            }
        }

        // ── Keyboard accelerators ─────────────────────────────────────────────

        private void FocusSearchAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            SearchBox.Focus(FocusState.Programmatic);
            args.Handled = true;
        }

        private void BackToListAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            // Escape back only acts while the details view is shown; otherwise the key is left
            // unhandled for other handlers.
            if (DetailsScrollViewer.Visibility == Visibility.Visible)
            {
                BackToListButton_Click(this, new RoutedEventArgs());
                args.Handled = true;
            }
        }
    }
}
