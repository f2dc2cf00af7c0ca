/*
 * Provides the band page's secondary features: moving an alternate photo into the main photo slot,
 * the TOB-sent toggle, opening the band's address in Google Maps, the recent-bookings list, and
 * importing, opening and removing band documents. Bookings and documents are read through
 * short-lived contexts from DatabaseService and projected into row objects that are bound to list
 * views. Imported files are copied under AppPaths.DocumentsFolder with only a relative path
 * stored, and the list and delete code rebuild the full path from that root. Form edits go through
 * MarkDirty handlers that set _hasUnsavedChanges unless _suppressDirtyTracking is on, and
 * UpdateSaveIndicator shows that flag on the Save button. Most handlers read the shared
 * _selectedBand field, and the import handler checks it again after its awaits before refreshing
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Input;
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;


namespace CyroTec.Pages
{
    public sealed partial class BandsPage : Page
    {
        //---Alt Photo Promotion---//

        /// <summary>
        /// If the band has an alt photo, promote the first one to the main photo slot.
        /// Call after the current main photo has been deleted.
        /// </summary>
        private void PromoteFirstAltToMain()
        {
            // With no band selected there is no photo folder to work on, so nothing happens.
            if (_selectedBand == null) return;

            var altPaths = AppPaths.GetBandAltPhotoPaths(_selectedBand.Name);
            // An empty list means the band has no alternate photos, so the main slot stays empty.
            if (altPaths.Count == 0) return;

            // Any file-system failure here is swallowed, so the photos are left where they were
            // and the caller gets no signal.
            try
            {
                // Rename the first alt photo to become the main photo
                string bandFolder = AppPaths.GetBandPhotoFolder(_selectedBand.Name);
                // The move keeps the alternate photo's own file name and only changes its folder
                // to the band photo folder.
                string oldPath = altPaths[0];
                string newPath = System.IO.Path.Combine(bandFolder, System.IO.Path.GetFileName(oldPath));
                System.IO.File.Move(oldPath, newPath);
            }
            catch { }
        }





        //---TOB Visibility---'//

        private void TobSentCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // The handler can fire while the date picker field is still null, so it returns early
            // instead of throwing.
            if (TobSentDatePicker == null) return;

            bool sent = TobSentCheckBox.IsOn;
            // The date picker is enabled only while the toggle is on, so a date can't be edited
            // for a TOB that isn't marked sent.
            TobSentDatePicker.IsEnabled = sent;

            // Default to today if checking and no date set
            if (sent && TobSentDatePicker.Date == DateTimeOffset.MinValue)
                TobSentDatePicker.Date = DateTimeOffset.Now;
        }





        //---Show Map--- //

        private async void ShowMapButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBand == null) return;

            // Blank or whitespace-only parts are dropped, so the joined text has no empty segments
            // between commas. For example, with only the town filled in, the query becomes
            // "<town>, United Kingdom".
            var addressParts = new[]
            {
                AddressTextBox.Text?.Trim(),
                TownTextBox.Text?.Trim(),
                PostcodeTextBox.Text?.Trim(),
                "United Kingdom"
            }.Where(s => !string.IsNullOrWhiteSpace(s));

            var address = string.Join(", ", addressParts);
            // The country is always appended, so a result equal to just the country means every
            // address field was blank.
            if (address == "United Kingdom" || string.IsNullOrWhiteSpace(address))
            {
                await ShowErrorDialog("No Address", "Add an address to this band to use the map.");
                return;
            }

            // EscapeDataString encodes the spaces and commas, so the whole address travels as a
            // single query value.
            var url = $"https://www.google.com/maps/search/?api=1&query={Uri.EscapeDataString(address)}";
            // The URI is passed to the system's default handler, normally the browser.
            await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
        }





        //---Load Booking History.
        private async void LoadBookingHistory(int bandId)
        {
            // This is async void, so any database or UI error is caught below and silently
            // dropped, leaving the list as it was.
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                // A null context means no database is available, and the history panel is left
                // unchanged.
                if (context == null) return;

                // Only the ten most recent bookings by event date are fetched. Venue is included
                // so each row can show the venue name without another query.
                var bookings = await context.Bookings
                    .Where(b => b.BandId == bandId)
                    .Include(b => b.Venue)
                    .OrderByDescending(b => b.EventDate)
                    .Take(10)
                    .ToListAsync();

                if (bookings.Count == 0)
                {
                    NoBookingsText.Visibility = Visibility.Visible;
                    BookingHistoryListView.Visibility = Visibility.Collapsed;
                    // Clearing ItemsSource stops rows from a previously selected band lingering in
                    // the hidden list.
                    BookingHistoryListView.ItemsSource = null;
                }
                else
                {
                    NoBookingsText.Visibility = Visibility.Collapsed;
                    BookingHistoryListView.Visibility = Visibility.Visible;
                    // Each booking is flattened into a display row. Dates use the invariant
                    // culture, so month names stay in English. The fee uses N0, which rounds to
                    // whole units with the current culture's grouping, e.g. 1250.4 shows as
                    // "£1,250".
                    BookingHistoryListView.ItemsSource = bookings.Select(b => new BandBookingRow
                    {
                        DateText = b.EventDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
                        VenueName = b.Venue?.Name ?? "(Unknown)",
                        EventName = b.EventName ?? "",
                        FeeText = $"£{b.AgreedFee:N0}",
                        StatusText = b.Status.ToString(),
                        StatusGlyph = StatusToGlyph(b.Status),
                        StatusColour = StatusToBrush(b.Status)
                    }).ToList();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps a booking status to an icon-font glyph. Any status not listed falls back to the
        /// same glyph as Enquiry.
        /// </summary>
        private static string StatusToGlyph(BookingStatus status) => status switch
        {
            BookingStatus.Enquiry => "\uE8BD",
            BookingStatus.Provisional => "\uE823",  // Clock
            BookingStatus.Confirmed => "\uE73E",    // Checkmark
            BookingStatus.Completed => "\uE735",    // Favourite star
            BookingStatus.Cancelled => "\uE711",    // Cancel
            BookingStatus.Rescheduled => "\uE8AB",
            _ => "\uE8BD"
        };

        /// <summary>
        /// A new brush is created on every call. Provisional and Rescheduled share orange, and
        /// unlisted statuses fall back to Enquiry's gray.
        /// </summary>
        private static SolidColorBrush StatusToBrush(BookingStatus status) => status switch
        {
            BookingStatus.Enquiry => new SolidColorBrush(Microsoft.UI.Colors.Gray),
            BookingStatus.Provisional => new SolidColorBrush(Microsoft.UI.Colors.Orange),
            BookingStatus.Confirmed => new SolidColorBrush(Microsoft.UI.Colors.Green),
            BookingStatus.Completed => new SolidColorBrush(Microsoft.UI.Colors.DodgerBlue),
            BookingStatus.Cancelled => new SolidColorBrush(Microsoft.UI.Colors.Red),
            BookingStatus.Rescheduled => new SolidColorBrush(Microsoft.UI.Colors.Orange),
            _ => new SolidColorBrush(Microsoft.UI.Colors.Gray)
        };

        //---Load Documents---//
        private async void LoadDocuments(int bandId)
        {
            // As with the booking history, failures are swallowed, so a broken query leaves the
            // document list showing its previous state.
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                // All of the band's documents are loaded, newest upload first, with no limit on
                // the count.
                var docs = await context.Documents
                    .Where(d => d.BandId == bandId)
                    .OrderByDescending(d => d.UploadDate)
                    .ToListAsync();

                if (docs.Count == 0)
                {
                    NoDocsText.Visibility = Visibility.Visible;
                    DocsListView.Visibility = Visibility.Collapsed;
                    DocsListView.ItemsSource = null;
                }
                else
                {
                    NoDocsText.Visibility = Visibility.Collapsed;
                    DocsListView.Visibility = Visibility.Visible;
                    // FullPath joins the stored relative path to the documents root. DocumentId
                    // and FullPath are carried on each row for the row buttons, whose Tag the open
                    // and delete handlers read as a string path and an int id.
                    DocsListView.ItemsSource = docs.Select(d => new DocumentDisplayItem
                    {
                        DocumentId = d.Id,
                        FileName = d.FileName,
                        CategoryText = DocumentDisplayItem.CategoryLabel(d.Category),
                        SizeText = DocumentDisplayItem.FormatSize(d.FileSize),
                        DateText = d.UploadDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
                        TypeGlyph = DocumentDisplayItem.GlyphForExtension(System.IO.Path.GetExtension(d.FileName)),
                        FullPath = System.IO.Path.Combine(AppPaths.DocumentsFolder, d.FilePath)
                    }).ToList();
                }
            }
            catch (Exception) { }
        }

        private async void AddDocButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBand == null) return;

            // These strings are both the choices shown and the names parsed into DocumentCategory
            // further down.
            var categories = new[] { "Contract", "Insurance", "Gigography", "Rider", "General" };

            var panel = new StackPanel { Spacing = 12 };
            var combo = new Microsoft.UI.Xaml.Controls.ComboBox
            {
                PlaceholderText = "Select category",
                SelectedIndex = 0
            };
            foreach (var cat in categories) combo.Items.Add(cat);
            panel.Children.Add(new TextBlock { Text = "Category:", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(combo);

            var dialog = new ContentDialog
            {
                Title = "Add Document",
                Content = panel,
                PrimaryButtonText = "Browse & Import",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            // Cancelling the category dialog ends the import before any file picker is shown.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            // In a desktop WinUI app the picker must be tied to the main window's handle before it
            // can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker,
                WinRT.Interop.WindowNative.GetWindowHandle(((App)Application.Current).Window));
            picker.FileTypeFilter.Add(".pdf");
            picker.FileTypeFilter.Add(".doc");
            picker.FileTypeFilter.Add(".docx");
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");

            var file = await picker.PickSingleFileAsync();
            // A null file means the user closed the picker without choosing anything.
            if (file == null) return;

            try
            {
                // The band id is captured before the awaits below, because the user may select
                // another band while the copy and save are running.
                int bandId = _selectedBand.Id;
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                string bandFolder = AppPaths.GetBandDocumentsFolder(bandId);
                // A free name is chosen so an existing file with the same name is never replaced.
                string destFileName = GetUniqueFileName(bandFolder, file.Name);
                string destPath = System.IO.Path.Combine(bandFolder, destFileName);

                // The copy runs off the UI thread. Because overwrite is false, a file that appears
                // under the chosen name in the meantime makes the copy throw, which is reported as
                // an import failure.
                await Task.Run(() => System.IO.File.Copy(file.Path, destPath, overwrite: false));

                long fileSize = new System.IO.FileInfo(destPath).Length;
                // A missing selection is treated as General.
                string category = combo.SelectedItem?.ToString() ?? "General";
                // The stored path is relative to the documents root (Artistes/{id}/file), so
                // LoadDocuments and the delete handler rebuild the full path by combining it with
                // AppPaths.DocumentsFolder.
                string relativePath = System.IO.Path.GetRelativePath(AppPaths.DocumentsFolder, destPath);

                var doc = new Document
                {
                    BandId = bandId,
                    FileName = destFileName,
                    FilePath = relativePath,
                    Category = Enum.TryParse(category, out DocumentCategory dc) ? dc : DocumentCategory.Other,
                    FileSize = fileSize,
                    UploadDate = DateTime.Now
                };

                context.Documents.Add(doc);
                await context.SaveChangesAsync();

                // The list is refreshed only if the same band is still selected, so another band's
                // list isn't overwritten with this band's documents.
                if (_selectedBand?.Id == bandId)
                    LoadDocuments(bandId);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Import Failed", ex.Message);
            }
        }

        private async void OpenDocButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the document's full path as a string; otherwise the click
            // does nothing.
            if (sender is not Microsoft.UI.Xaml.Controls.Button btn || btn.Tag is not string path) return;
            try
            {
                // UseShellExecute opens the file with whatever application the system links to its
                // extension.
                await Task.Run(() => System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }));
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Couldn't Open File", ex.Message);
            }
        }

        private async void DeleteDocButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the document id as an int; otherwise the click does
            // nothing.
            if (sender is not Microsoft.UI.Xaml.Controls.Button btn || btn.Tag is not int docId) return;

            var confirm = new ContentDialog
            {
                Title = "Remove Document",
                Content = "Remove this document record? The file will be deleted too.",
                PrimaryButtonText = "Remove",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                var doc = await context.Documents.FindAsync(docId);
                // A record that is already gone ends the handler quietly.
                if (doc == null) return;

                string fullPath = System.IO.Path.Combine(AppPaths.DocumentsFolder, doc.FilePath);
                // The file is deleted before the record is removed. A file that is already missing
                // is skipped, so the record can still be removed.
                await Task.Run(() => { if (System.IO.File.Exists(fullPath)) System.IO.File.Delete(fullPath); });

                context.Documents.Remove(doc);
                await context.SaveChangesAsync();

                // The list is reloaded for whichever band is selected now.
                if (_selectedBand != null)
                    LoadDocuments(_selectedBand.Id);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Delete Failed", ex.Message);
            }
        }

        /// <summary>
        /// Returns the name unchanged if it is free. Otherwise it appends an increasing number
        /// starting at 2, e.g. "rider.pdf" becomes "rider (2).pdf", then "rider (3).pdf".
        /// </summary>
        private static string GetUniqueFileName(string folder, string fileName)
        {
            if (!System.IO.File.Exists(System.IO.Path.Combine(folder, fileName))) return fileName;

            string nameOnly = System.IO.Path.GetFileNameWithoutExtension(fileName);
            // GetExtension keeps the leading dot and returns an empty string for names without
            // one, so "notes" becomes "notes (2)".
            string extension = System.IO.Path.GetExtension(fileName);
            int count = 2;

            while (System.IO.File.Exists(System.IO.Path.Combine(folder, $"{nameOnly} ({count}){extension}")))
                count++;

            return $"{nameOnly} ({count}){extension}";
        }

        /// <summary>
        /// Matches ignoring case and returns the first matching index. It also returns 0 when
        /// nothing matches, so a caller can't tell "first item" from "not found" and the first
        /// entry acts as the default.
        /// </summary>
        private static int IndexOf(string[] arr, string value)
        {
            for (int i = 0; i < arr.Length; i++)
                if (string.Equals(arr[i], value, StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        //---Dirty Tracking---//

        private void MarkDirty(object sender, RoutedEventArgs e)
        {
            // The suppress flag lets the page fill the form in code without the programmatic
            // changes counting as user edits.
            if (_suppressDirtyTracking) return;
            _hasUnsavedChanges = true;
            UpdateSaveIndicator();
        }

        /// <summary>
        /// The typed variants below repeat the same logic, because each control event has its own
        /// delegate signature.
        /// </summary>
        private void MarkDirty_Text(object sender, TextChangedEventArgs e)
        {
            if (_suppressDirtyTracking) return;
            _hasUnsavedChanges = true;
            UpdateSaveIndicator();
        }

        private void MarkDirty_NumberBox(NumberBox sender,
            NumberBoxValueChangedEventArgs args)
        {
            if (_suppressDirtyTracking) return;
            _hasUnsavedChanges = true;
            UpdateSaveIndicator();
        }

        private void MarkDirty_DatePicker(CalendarDatePicker sender,
            CalendarDatePickerDateChangedEventArgs args)
        {
            if (_suppressDirtyTracking) return;
            _hasUnsavedChanges = true;
            UpdateSaveIndicator();
        }
        private void MarkDirty_ComboBox(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressDirtyTracking) return;
            _hasUnsavedChanges = true;
            UpdateSaveIndicator();
        }
        private void MarkDirty_TimePicker(object sender,
            Microsoft.UI.Xaml.Controls.TimePickerValueChangedEventArgs e)
        {
            if (_suppressDirtyTracking) return;
            _hasUnsavedChanges = true;
            UpdateSaveIndicator();
        }

        /// <summary>
        /// Attaches dirty-tracking event handlers to all editable fields.
        /// Called once after the page has been populated.
        /// </summary>
        private void WireDirtyTracking()
        {
            // Text fields
            NameTextBox.TextChanged += MarkDirty_Text;
            ContactPersonTextBox.TextChanged += MarkDirty_Text;
            PhoneTextBox.TextChanged += MarkDirty_Text;
            PhoneAltTextBox.TextChanged += MarkDirty_Text;
            PhoneEmergencyTextBox.TextChanged += MarkDirty_Text;
            EmailTextBox.TextChanged += MarkDirty_Text;
            AddressTextBox.TextChanged += MarkDirty_Text;
            TownTextBox.TextChanged += MarkDirty_Text;
            PostcodeTextBox.TextChanged += MarkDirty_Text;
            GoogleCalendarIdBox.TextChanged += MarkDirty_Text;
            PaymentDetailsTextBox.TextChanged += MarkDirty_Text;
            EquipmentTextBox.TextChanged += MarkDirty_Text;
            NotesTextBox.TextChanged += MarkDirty_Text;

            // ComboBoxes
            GenreCombo.SelectionChanged += MarkDirty_ComboBox;
            // Submitting custom genre text also counts as an edit. This handler sets only the flag
            // and does not refresh the Save label.
            GenreCombo.TextSubmitted += (s, e) => { if (!_suppressDirtyTracking) _hasUnsavedChanges = true; };
            MembersCombo.SelectionChanged += MarkDirty_ComboBox;
            RatingCombo.SelectionChanged += MarkDirty_ComboBox;
            RegionCombo.SelectionChanged += MarkDirty_ComboBox;

            // NumberBoxes
            MinWeekendFeeBox.ValueChanged += MarkDirty_NumberBox;
            MinMidWeekFeeBox.ValueChanged += MarkDirty_NumberBox;

            // ToggleSwitches
            IsActiveCheckBox.Toggled += MarkDirty;
            OnMailingListCheckBox.Toggled += MarkDirty;

            IsVatRegisteredCheckBox.Toggled += MarkDirty;
            TobSentCheckBox.Toggled += MarkDirty;

            // Radio buttons
            RadioSolo.Checked += MarkDirty;
            RadioDuo.Checked += MarkDirty;
            RadioGroup.Checked += MarkDirty;
        }

        /// <summary>
        /// Returns true when the caller may go ahead, either because nothing is unsaved or because
        /// the user chose to discard. It returns false when the user chooses to keep editing.
        /// </summary>
        private async Task<bool> CheckDiscardChangesAsync()
        {
            if (!_hasUnsavedChanges) return true;

            var dialog = new ContentDialog
            {
                Title = "Unsaved Changes",
                Content = "You have unsaved changes. Discard them?",
                PrimaryButtonText = "Discard",
                CloseButtonText = "Keep Editing",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                _hasUnsavedChanges = false;
                UpdateSaveIndicator();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called when the form again matches what is stored, so the Save label loses its marker.
        /// </summary>
        private void ResetDirtyState()
        {
            _hasUnsavedChanges = false;
            UpdateSaveIndicator();
        }

        /// <summary>
        /// Updates the save button label when its content is a StackPanel
        /// containing an icon glyph + text.
        /// </summary>
        private void UpdateSaveIndicator()
        {
            // The label is changed only when the button's content is a panel whose second child is
            // a TextBlock; any other layout is left untouched.
            if (SaveButton?.Content is not StackPanel panel || panel.Children.Count < 2) return;
            if (panel.Children[1] is TextBlock label)
                label.Text = _hasUnsavedChanges ? "Save *" : "Save";
        }

        //---Error Dialog---//

        private async Task ShowErrorDialog(string title, string message)
        {
            // A ContentDialog needs the page's XamlRoot to know where to appear.
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                PrimaryButtonText = "OK",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }

        //---Success Dialog---//

        private async Task ShowSuccessDialog(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                PrimaryButtonText = "OK",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }

        private void FocusSearchAccelerator_Invoked(
            KeyboardAccelerator sender,
            KeyboardAcceleratorInvokedEventArgs args)
        {
            // Programmatic focus moves input to the search box, and marking the event handled
            // stops other accelerators from acting on it.
            SearchBox.Focus(FocusState.Programmatic);
            args.Handled = true;
        }

        private void BackToListAccelerator_Invoked(
            KeyboardAccelerator sender,
            KeyboardAcceleratorInvokedEventArgs args)
        {
            // The shortcut only acts while the details view is showing. Otherwise Handled stays
            // false, so the key press can reach other handlers.
            if (DetailsScrollViewer.Visibility == Visibility.Visible)
            {
                BackToListButton_Click(this, new RoutedEventArgs());
                args.Handled = true;
            }
        }
    }
}
