/*
 * Builds and shows a dialog that lets the user edit the text, prices and background photo of a
 * booking's gig poster, then saves those edits and generates the poster from them. Each field is
 * pre-filled from the booking's saved poster overrides when present, otherwise from the booking,
 * its band and venue, or the agent settings. A local helper appends text boxes to one shared
 * StackPanel, so fields appear in the order they are created. Nothing is saved unless the primary
 * button is pressed; then the new overrides are stored, the poster is generated from them, a
 * success message is shown and the file is opened.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Windows.AppNotifications.Builder;
using System.Net.Mail;
using System.Net.Mime;
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using System.Linq;
using Windows.Storage;
using Windows.Storage.Pickers;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Vml.Office;
using CyroTec.Helpers;
using DocumentFormat.OpenXml.Office2010.ExcelAc;

namespace CyroTec.Pages;

public sealed partial class BookingsPage : Page
{
		private async Task ShowCustomisePosterDialog(Booking fullBooking)
        {
            // Agent settings supply the fallback values for the four agent fields further down.
            var agent = AgentSettings.Load();
            // The result may be null when no overrides exist for this booking, which is why every
            // read below goes through `overrides?.` and falls back with `??`.
            var overrides = PosterService.Instance.LoadOverrides(fullBooking.Id);

            // ---------------------------------------------------------------
            var form = new StackPanel { Spacing = 12, MinWidth = 420 };

            // Each call appends a new box to `form` and returns it, so the order of calls sets the
            // on-screen order and the returned box is read again after the dialog closes.
            TextBox AddField(string header, string value)
            {
                var box = new TextBox { Header = header, Text = value };
                form.Children.Add(box);
                return box;
            }

            // ---------------------------------------------------------------
            //  Photo choice
            //
            //  The artiste's default photo is always listed; any alternative
            //  photos for the band can be picked as the poster background.
            // ---------------------------------------------------------------
            ComboBox? photoCombo = null;
            // With no band there is no photo section at all, and `photoCombo` stays null so the
            // default photo is used later.
            if (fullBooking.Band != null)
            {
                var defaultPhoto = AppPaths.GetBandPhotoPath(fullBooking.Band.Name);
                var alternatives = AppPaths.GetBandAltPhotoPaths(fullBooking.Band.Name);

                if (defaultPhoto != null)
                {
                    form.Children.Add(new TextBlock
                    {
                        Text = "Artiste Photo",
                        FontWeight = FontWeights.SemiBold
                    });

                    photoCombo = new ComboBox { Header = "Photo for poster background" };
                    photoCombo.HorizontalAlignment = HorizontalAlignment.Stretch;

                    // Item 0 is always the default photo and items 1..n follow the order of
                    // `alternatives`; the index mapping after the dialog closes depends on this
                    // layout.
                    photoCombo.Items.Add(Path.GetFileName(defaultPhoto) + "  (default)");
                    foreach (var alt in alternatives)
                        photoCombo.Items.Add(Path.GetFileName(alt));

                    // Remembered choice: if the last time we generated a custom
                    // poster used an alt photo, pre-select it again rather than
                    // snapping back to the default.
                    int selected = 0;
                    // A null saved path means the default was chosen last time, so the selection
                    // stays at 0.
                    if (overrides?.PhotoPath != null)
                    {
                        var previousName = Path.GetFileName(overrides.PhotoPath);
                        for (int i = 0; i < alternatives.Count; i++)
                        {
                            // Only file names are compared, ignoring case. If the saved file is no
                            // longer among the alternatives, no match is found and the default
                            // stays selected.
                            if (string.Equals(Path.GetFileName(alternatives[i]), previousName, StringComparison.OrdinalIgnoreCase))
                            {
                                // Offset by one because item 0 is the default. For example, a
                                // match on the second alternative (i = 1) selects item 2.
                                selected = i + 1;
                                break;
                            }
                        }
                    }
                    photoCombo.SelectedIndex = selected;

                    form.Children.Add(photoCombo);

                    // The hint is shown only when the combo holds just the default entry.
                    if (alternatives.Count == 0)
                    {
                        form.Children.Add(new TextBlock
                        {
                            Text = "Add alternative photos on the Artistes page to choose between them here.",
                            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                            Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"],
                            TextWrapping = TextWrapping.Wrap
                        });
                    }
                }
                else
                {
                    form.Children.Add(new TextBlock
                    {
                        Text = "No artiste photo found — the poster will use a plain background.",
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Colors.Orange),
                        TextWrapping = TextWrapping.Wrap
                    });
                }
            }

            // ---------------------------------------------------------------
            form.Children.Add(new TextBlock { Text = "Event Details", FontWeight = FontWeights.SemiBold });

            // A saved override wins even when it is an empty string, because `??` only skips null.
            // A field cleared and saved earlier therefore reopens blank rather than reverting to
            // the booking's value.
            var eventNameBox = AddField("Event Name",
                overrides?.EventName ?? fullBooking.EventName ?? "LIVE MUSIC");

            var artisteNameBox = AddField("Artiste Name",
                overrides?.ArtisteName ?? fullBooking.Band?.Name ?? "TBA");

            var genreBox = AddField("Genre",
                overrides?.Genre ?? fullBooking.Band?.Genre ?? "");

            // With no override, the booking date is formatted in invariant culture and
            // upper-cased. The result has the full weekday name, the day without a leading zero,
            // the full month name and a four-digit year.
            var dateBox = AddField("Date Display",
                overrides?.EventDate
                    ?? fullBooking.EventDate.ToString("dddd d MMMM yyyy",
                           System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant());

            // The default line reads "Doors HH:MM · Music HH:MM – HH:MM", using the arrival, start
            // and end times with two-digit hours and minutes.
            var timesBox = AddField("Times",
                overrides?.Times
                    ?? $"Doors {fullBooking.ArrivalTime:hh\\:mm}  ·  Music {fullBooking.StartTime:hh\\:mm} – {fullBooking.EndTime:hh\\:mm}");

            // ---- ticket prices, three columns ----
            form.Children.Add(new TextBlock
            {
                Text = "Ticket Prices",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 0)
            });

            // The five columns are three equal star columns separated by two fixed 8-pixel
            // gutters. The price boxes go in columns 0, 2 and 4.
            var priceRow = new Grid();
            priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Prices are converted to double because NumberBox.Value is a double, and rounded to
            // two places for display.
            var ticketVal = Math.Round((double)(overrides?.TicketPrice ?? fullBooking.TicketPrice), 2);
            var memberVal = Math.Round((double)(overrides?.MemberPrice ?? fullBooking.MemberPrice), 2);
            var concessionVal = Math.Round((double)(overrides?.ConcessionPrice ?? fullBooking.ConcessionPrice), 2);

            var ticketBox = new NumberBox
            {
                Header = "Standard (£)",
                // Bounded, so a stray wheel/arrow-key nudge can't behave oddly.
                Minimum = 0,
                Maximum = 1000,
                SmallChange = 0.10,
                LargeChange = 1.00,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
            };
            WirePriceBox(ticketBox);
            // The rounded value is assigned in the Loaded handler, after WirePriceBox has been
            // applied, rather than in the initialiser.
            ticketBox.Loaded += (s, _) => ((NumberBox)s).Value = ticketVal;
            Grid.SetColumn(ticketBox, 0);
            priceRow.Children.Add(ticketBox);

            var memberBox = new NumberBox
            {
                Header = "Members (£)",
                // Bounded, so a stray wheel/arrow-key nudge can't behave oddly.
                Minimum = 0,
                Maximum = 1000,
                SmallChange = 0.10,
                LargeChange = 1.00,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
            };
            WirePriceBox(memberBox);
            memberBox.Loaded += (s, _) => ((NumberBox)s).Value = memberVal;
            Grid.SetColumn(memberBox, 2);
            priceRow.Children.Add(memberBox);

            var concessionBox = new NumberBox
            {
                Header = "Concessions (£)",
                // Bounded, so a stray wheel/arrow-key nudge can't behave oddly.
                Minimum = 0,
                Maximum = 1000,
                SmallChange = 0.10,
                LargeChange = 1.00,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
            };
            WirePriceBox(concessionBox);
            concessionBox.Loaded += (s, _) => ((NumberBox)s).Value = concessionVal;
            Grid.SetColumn(concessionBox, 4);
            priceRow.Children.Add(concessionBox);

            form.Children.Add(priceRow);

            // ---------------------------------------------------------------
            form.Children.Add(new TextBlock
            {
                Text = "Venue Details",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 0)
            });

            // The venue fields fall back to an empty string when the booking has no venue.
            var venueNameBox = AddField("Venue Name",
                overrides?.VenueName ?? fullBooking.Venue?.Name ?? "");
            // When no override exists, the address text comes from PosterService's formatter
            // applied to the booking's venue.
            var venueAddressBox = AddField("Address",
                overrides?.VenueAddress ?? PosterService.FormatVenueAddress(fullBooking.Venue));
            var venuePhoneBox = AddField("Venue Phone",
                overrides?.VenuePhone ?? fullBooking.Venue?.VenuePhone ?? "");
            var venueEmailBox = AddField("Venue Email",
                overrides?.VenueEmail ?? fullBooking.Venue?.Email ?? "");

            // ---------------------------------------------------------------
            form.Children.Add(new TextBlock
            {
                Text = "Agent Details",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 8, 0, 0)
            });

            var agentNameBox = AddField("Agency Name",
                overrides?.AgentName ?? agent.Name);
            var agentPhoneBox = AddField("Agent Phone",
                overrides?.AgentPhone ?? agent.Phone);
            var agentEmailBox = AddField("Agent Email",
                overrides?.AgentEmail ?? agent.Email);
            var agentWebsiteBox = AddField("Agent Website",
                overrides?.AgentWebsite ?? agent.Website);

            // ---------------------------------------------------------------
            var scroller = new ScrollViewer
            {
                Content = form,
                MaxHeight = 500,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // A WinUI ContentDialog needs a XamlRoot before ShowAsync can display it. The
            // ScrollViewer caps the form at 500 pixels tall and scrolls the rest.
            var dialog = new ContentDialog
            {
                Title = "Customise Poster",
                Content = scroller,
                PrimaryButtonText = "Generate Poster",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRootHelper.Get(this)
            };

            var result = await dialog.ShowAsync();
            // Cancel or dismissing the dialog returns here, so nothing is saved or generated.
            if (result != ContentDialogResult.Primary) return;

            // ----- work out which photo is to be used -----------------------
            //    Index 0 is the default (null = use the artiste's own photo);
            //    anything after that is one of the spares, in order.
            string? chosenPhoto = null;
            // Index 0, or no combo at all, leaves `chosenPhoto` null, which tells the poster to
            // use the artiste's own photo.
            if (photoCombo != null && fullBooking.Band != null && photoCombo.SelectedIndex > 0)
            {
                // The alternative list is read again from disk, and the bounds check means an
                // index outside the fresh list also falls back to the default.
                var alternatives = AppPaths.GetBandAltPhotoPaths(fullBooking.Band.Name);
                // Removes the default entry's offset. For example, selected item 3 becomes
                // pickIndex 2, the third alternative.
                var pickIndex = photoCombo.SelectedIndex - 1;
                if (pickIndex >= 0 && pickIndex < alternatives.Count)
                    chosenPhoto = alternatives[pickIndex];
            }

            // Every text value is trimmed and stored as entered, so an emptied box is saved as an
            // empty string and not as null.
            var newOverrides = new PosterOverrides
            {
                PhotoPath = chosenPhoto,
                EventName = eventNameBox.Text.Trim(),
                ArtisteName = artisteNameBox.Text.Trim(),
                Genre = genreBox.Text.Trim(),
                EventDate = dateBox.Text.Trim(),
                Times = timesBox.Text.Trim(),
                // Guard against NaN.
                TicketPrice = double.IsNaN(ticketBox.Value) ? 0m : Math.Round((decimal)ticketBox.Value, 2),
                MemberPrice = double.IsNaN(memberBox.Value) ? 0m : Math.Round((decimal)memberBox.Value, 2),
                ConcessionPrice = double.IsNaN(concessionBox.Value) ? 0m : Math.Round((decimal)concessionBox.Value, 2),
                VenueName = venueNameBox.Text.Trim(),
                VenueAddress = venueAddressBox.Text.Trim(),
                VenuePhone = venuePhoneBox.Text.Trim(),
                VenueEmail = venueEmailBox.Text.Trim(),
                AgentName = agentNameBox.Text.Trim(),
                AgentPhone = agentPhoneBox.Text.Trim(),
                AgentEmail = agentEmailBox.Text.Trim(),
                AgentWebsite = agentWebsiteBox.Text.Trim()
            };

            // ----- generate using the overrides ------------------------------
            PosterService.Instance.SaveOverrides(fullBooking.Id, newOverrides);
            // Overrides are saved before generation, so reopening this dialog later pre-fills it
            // with exactly these values. The generated file reference is then passed on to be
            // opened.
            var pdf = PosterService.Instance.GeneratePoster(fullBooking, newOverrides);
            // The success message is awaited before the poster file is opened.
            await ShowSuccessDialog("Poster Generated", "Customised gig poster created successfully.");
            await OpenPosterFile(pdf);
        }
}
