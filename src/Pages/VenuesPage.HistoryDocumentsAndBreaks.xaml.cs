/*
 * Loads and edits the per-venue panels of the venues page: the latest bookings, attached documents
 * and break times, plus unsaved-change tracking and dialog helpers. A venue id drives both
 * loaders, which project database rows into display items bound to their ListViews. The document
 * buttons find their row by matching the button's integer Tag against that bound list. Added
 * documents are copied into AppPaths.DocumentsFolder, and only the copied file name is stored in
 * the row. Break times round-trip through one comma-separated string. Change handlers share the
 * _hasUnsavedChanges and _suppressDirtyTracking flags, and ScheduleDirtyReset clears both after a
 * short delay.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Globalization;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using DirectoryInfo = System.IO.DirectoryInfo;
using FileInfo = System.IO.FileInfo;

namespace CyroTec.Pages
{
    public sealed partial class VenuesPage : Page
    {
        // ════════════════════════════════════════════════════════
        // SECTION: Booking History (read-only)
        // ════════════════════════════════════════════════════════

        private async void LoadBookingHistory(int venueId)
        {
            try
            {
                // A fresh context is created for each load and disposed when the method ends; a
                // null context means no database is available, so the panel is left untouched.
                using var db = DatabaseService.Instance.GetContext();
                if (db == null) return;

                // Band is included so the artiste name can be read without a second query. Rows
                // are sorted newest EventDate first and cut to ten, so the list shows the ten most
                // recent bookings for the venue, whether past or future.
                var bookings = await db.Bookings
                    .Include(b => b.Band)
                    .Where(b => b.VenueId == venueId)
                    .OrderByDescending(b => b.EventDate)
                    .Take(10)
                    .ToListAsync();

                // ItemsSource is cleared in the empty case so rows from the previously selected
                // venue don't linger behind the hidden list.
                if (bookings.Count == 0)
                {
                    NoBookingsText.Visibility = Visibility.Visible;
                    BookingHistoryListView.Visibility = Visibility.Collapsed;
                    BookingHistoryListView.ItemsSource = null;
                    return;
                }

                NoBookingsText.Visibility = Visibility.Collapsed;
                BookingHistoryListView.Visibility = Visibility.Visible;

                // Each row is pre-formatted for display. The date uses the invariant culture, so
                // the month abbreviation is always English. The fee uses N0 with the current
                // culture, so 1250 shows as "£1,250" where commas group digits, and fractions are
                // rounded away. A missing band shows "(Unknown)".
                BookingHistoryListView.ItemsSource = bookings.Select(b => new VenueBookingRow
                {
                    DateText = b.EventDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
                    ArtisteName = b.Band?.Name ?? "(Unknown)",
                    EventName = b.EventName ?? "",
                    FeeText = $"£{b.AgreedFee:N0}",
                    StatusText = b.Status.ToString(),
                    StatusGlyph = StatusToGlyph(b.Status),
                    StatusColour = StatusToBrush(b.Status)
                }).ToList();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps each status to an icon-font glyph code. The default arm reuses the Enquiry glyph
        /// for any value not listed.
        /// </summary>
        private static string StatusToGlyph(BookingStatus status) => status switch
        {
            BookingStatus.Enquiry => "\uE8BD",
            BookingStatus.Provisional => "\uE823",
            BookingStatus.Confirmed => "\uE73E",
            BookingStatus.Completed => "\uE735",
            BookingStatus.Cancelled => "\uE711",
            BookingStatus.Rescheduled => "\uE8AB",
            _ => "\uE8BD"
        };

        /// <summary>
        /// Provisional and Rescheduled share orange, and any unlisted status falls back to the
        /// Enquiry grey. A new brush is created on each call.
        /// </summary>
        private static SolidColorBrush StatusToBrush(BookingStatus status) => status switch
        {
            BookingStatus.Enquiry => new SolidColorBrush(Colors.Gray),
            BookingStatus.Provisional => new SolidColorBrush(Colors.Orange),
            BookingStatus.Confirmed => new SolidColorBrush(Colors.Green),
            BookingStatus.Completed => new SolidColorBrush(Colors.DodgerBlue),
            BookingStatus.Cancelled => new SolidColorBrush(Colors.Red),
            BookingStatus.Rescheduled => new SolidColorBrush(Colors.Orange),
            _ => new SolidColorBrush(Colors.Gray)
        };

        // ════════════════════════════════════════════════════════
        // SECTION: Documents
        // ════════════════════════════════════════════════════════

        private async void LoadDocuments(int venueId)
        {
            // Any exception ends the load silently, which leaves the list showing whatever it held
            // before.
            try
            {
                using var db = DatabaseService.Instance.GetContext();
                if (db == null) return;

                // All documents for the venue are loaded, with no limit, most recently uploaded
                // first.
                var docs = await db.Documents
                    .Where(d => d.VenueId == venueId)
                    .OrderByDescending(d => d.UploadDate)
                    .ToListAsync();

                // Clearing ItemsSource here also makes the Open and Delete lookups find nothing,
                // because they only search a bound List<DocumentDisplayItem>.
                if (docs.Count == 0)
                {
                    NoDocsText.Visibility = Visibility.Visible;
                    DocsListView.Visibility = Visibility.Collapsed;
                    DocsListView.ItemsSource = null;
                    return;
                }

                NoDocsText.Visibility = Visibility.Collapsed;
                DocsListView.Visibility = Visibility.Visible;

                // The list is materialised with ToList, because OpenDocButton_Click and
                // DeleteDocButton_Click pattern-match ItemsSource as List<DocumentDisplayItem>.
                // FullPath joins the documents folder with the stored FilePath, which is only the
                // copied file name.
                DocsListView.ItemsSource = docs.Select(d => new DocumentDisplayItem
                {
                    DocumentId = d.Id,
                    FileName = d.FileName,
                    CategoryText = DocumentDisplayItem.CategoryLabel(d.Category),
                    SizeText = DocumentDisplayItem.FormatSize(d.FileSize),
                    DateText = d.UploadDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
                    TypeGlyph = DocumentDisplayItem.GlyphForExtension(Path.GetExtension(d.FileName)),
                    FullPath = Path.Combine(AppPaths.DocumentsFolder, d.FilePath)
                }).ToList();
            }
            catch (Exception) { }
        }

        private async void AddDocButton_Click(object sender, RoutedEventArgs e)
        {
            // The filter limits the picker to these PDF, image, Word and Excel extensions.
            var picker = new FileOpenPicker();
            picker.FileTypeFilter.Add(".pdf");
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".docx");
            picker.FileTypeFilter.Add(".doc");
            picker.FileTypeFilter.Add(".xlsx");
            picker.FileTypeFilter.Add(".xlsm");

            // A desktop WinUI app must bind the picker to its window handle before showing it, or
            // the picker call fails.
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker, WinRT.Interop.WindowNative.GetWindowHandle(((App)Application.Current).Window));

            // When the user cancels, the result is an empty list, so nothing is copied and the
            // list is not reloaded.
            var files = await picker.PickMultipleFilesAsync();
            if (files == null || files.Count == 0) return;

            var destFolder = AppPaths.DocumentsFolder;

            foreach (var file in files)
            {
                // Preserve the original filename (with collision suffix if needed).
                var destName = GetUniqueFileName(destFolder, file.Name);
                // The destination name may differ from file.Name. The new row keeps the original
                // name for display and the possibly suffixed name as FilePath.
                var destPath = Path.Combine(destFolder, destName);

                // System.IO.File.Copy works on local files (the FileOpenPicker returns
                // a normal NTFS path we can read directly with classic I/O).
                try
                {
                    // With overwrite set to false, a file that already exists at destPath throws
                    // instead of being replaced, and the catch below reports it and skips that
                    // file.
                    System.IO.File.Copy(file.Path, destPath, overwrite: false);
                }
                catch (Exception ex)
                {
                    await ShowErrorDialog("Couldn't Add File", $"'{file.Name}' could not be copied. {ex.Message}");
                    // Only the failed file is skipped; the remaining picked files are still
                    // processed.
                    continue;
                }

                // Insert the DB row. Category defaults to "Contract".
                await DatabaseService.Instance.AddDocumentAsync(new Document
                {
                    VenueId = _selectedVenue!.Id,
                    FileName = file.Name,
                    FilePath = destName,
                    Category = DocumentCategory.Contract,
                    FileSize = new FileInfo(destPath).Length,
                    UploadDate = DateTime.Now,
                });
            }

            // One reload after the loop picks up every file added in this batch.
            LoadDocuments(_selectedVenue!.Id);
        }

        private async void OpenDocButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the document id; anything else is ignored.
            if (sender is not Button btn || btn.Tag is not int docId) return;

            // The row is looked up in the currently bound list rather than in the database, so it
            // uses the FullPath computed by the last LoadDocuments.
            var row = DocsListView.ItemsSource
                is List<DocumentDisplayItem> list ? list.FirstOrDefault(d => d.DocumentId == docId) : null;
            if (row == null) return;

            // The file is checked before launching so that a missing copy gets a clear message
            // instead of a shell error.
            if (!System.IO.File.Exists(row.FullPath))
            {
                await ShowErrorDialog("File Missing",
                    $"The local file '{row.FileName}' could not be found. It may have been removed from outside the app.");
                return;
            }

            // Launch with the OS default handler; executable types are refused
            // as a defence-in-depth measure.
            var ext = Path.GetExtension(row.FullPath).ToLowerInvariant();
            // The extension is lower-cased above, so ".EXE" is blocked the same as ".exe".
            if (ext == ".exe" || ext == ".bat" || ext == ".cmd" || ext == ".ps1" || ext == ".vbs")
            {
                await ShowErrorDialog("Blocked File Type", "Executable files cannot be opened from the contracts list for security.");
                return;
            }

            try
            {
                // UseShellExecute hands the path to the shell, which opens it with the application
                // associated with its extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = row.FullPath,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Couldn't Open File", ex.Message);
            }
        }

        private async void DeleteDocButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not int docId) return;

            // DefaultButton is Close, so pressing Enter cancels rather than deletes.
            var dialog = new ContentDialog
            {
                Title = "Delete Document?",
                Content = "This removes the document record AND the file from your AppData folder. " +
                          "There's no undo for the file itself once the recycle bin is cleared.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            var result = await dialog.ShowAsync();
            // Closing the dialog with Esc yields None, which is treated the same as Cancel.
            if (result != ContentDialogResult.Primary) return;

            // Look up the file before deleting the DB row, so we know which path to remove from disk.
            var row = (DocumentDisplayItem?)null;
            // If the list isn't bound or holds no match, row stays null, and only the database
            // record is deleted below.
            if (DocsListView.ItemsSource is List<DocumentDisplayItem> list)
                row = list.FirstOrDefault(d => d.DocumentId == docId);

            // The row is deleted before the file, so a file that can't be removed leaves only an
            // orphaned file and no record pointing at a missing one.
            await DatabaseService.Instance.DeleteDocumentAsync(docId);

            if (row != null)
            {
                // Exists is checked first so that an already-missing file is not treated as an
                // error.
                try { if (System.IO.File.Exists(row.FullPath)) System.IO.File.Delete(row.FullPath); }
                catch { /* Best-effort; DB row is the source of truth. */ }
            }

            // The reload rebuilds the list from the database, which drops the deleted row.
            if (_selectedVenue is not null)
                LoadDocuments(_selectedVenue.Id);
        }

        /// <summary>
        /// Returns fileName unchanged if it is free; otherwise appends " (n)" before the extension,
        /// starting at 2. For example, if "Contract.pdf" and "Contract (2).pdf" both exist, the
        /// result is "Contract (3).pdf".
        /// </summary>
        private static string GetUniqueFileName(string folder, string fileName)
        {
            // The check and the later copy are separate steps, so the copy with overwrite set to
            // false still guards against a file created in between.
            if (!System.IO.File.Exists(Path.Combine(folder, fileName))) return fileName;

            var name = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            // Numbering starts at 2 because the unsuffixed name counts as the first copy.
            int n = 2;
            while (System.IO.File.Exists(Path.Combine(folder, $"{name} ({n}){ext}"))) n++;
            return $"{name} ({n}){ext}";
        }

        /// <summary>
        /// Case-insensitive linear search that returns the first matching index. When nothing
        /// matches it returns 0, not -1, so callers get the first entry as the fallback.
        /// </summary>
        private static int IndexOf(string[] arr, string value)
        {
            for (int i = 0; i < arr.Length; i++)
                if (string.Equals(arr[i], value, StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        /// <summary>
        /// Rows are shown cumulatively: index 2 shows Break1Row and Break2Row and collapses
        /// Break3Row. A SelectedIndex of -1 (no selection) collapses all three.
        /// </summary>
        private void UpdateBreakRowVisibility()
        {
            int breaks = BreaksAllowedCombo.SelectedIndex;   // 0=None, 1=One, 2=Two, 3=Three
            Break1Row.Visibility = breaks >= 1 ? Visibility.Visible : Visibility.Collapsed;
            Break2Row.Visibility = breaks >= 2 ? Visibility.Visible : Visibility.Collapsed;
            Break3Row.Visibility = breaks >= 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BreaksAllowedCombo_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            // The combo can raise SelectionChanged while the page is still being built, before the
            // break rows exist.
            if (Break1Row == null) return;  // Guard against firing before InitializeComponent finishes.
            UpdateBreakRowVisibility();
            // Only the flag is set here, and the Save label is not refreshed in this handler.
            if (!_suppressDirtyTracking) _hasUnsavedChanges = true;
        }

        /// <summary>
        /// Splits a stored "HH:MM-HH:MM, HH:MM-HH:MM, HH:MM-HH:MM" string and
        /// pre-fills the three break TimePicker pairs. Empty/unparseable values are
        /// silently ignored so the pickers keep their default times.
        /// </summary>
        private void LoadBreakTimePickers(string breakTimes)
        {
            // All six pickers are reset first, so pairs with no matching chunk fall back to the
            // defaults rather than keeping the previous venue's times.
            ClearBreakTimePickers();
            if (string.IsNullOrWhiteSpace(breakTimes)) return;

            // Empty chunks are removed and the rest trimmed, so "21:00-21:20,,22:00-22:20 " yields
            // two chunks.
            var chunks = breakTimes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var pickerPairs = new[]
            {
                (Break1FromPicker, Break1ToPicker),
                (Break2FromPicker, Break2ToPicker),
                (Break3FromPicker, Break3ToPicker),
            };

            // A chunk's position decides its pair, so an unparseable first chunk leaves pair 1 at
            // defaults while the second chunk still fills pair 2. Chunks after the third are
            // ignored.
            for (int i = 0; i < Math.Min(chunks.Length, 3); i++)
            {
                // Hyphen, en dash and em dash are all accepted as separators. For "21:00-21:20"
                // the parts are "21:00" and "21:20", and any parts after the second are ignored.
                var parts = chunks[i].Split(new[] { '-', '–', '—' }, StringSplitOptions.TrimEntries);
                if (parts.Length >= 2
                    && TimeSpan.TryParse(parts[0], out var from)
                    && TimeSpan.TryParse(parts[1], out var to))
                {
                    pickerPairs[i].Item1.Time = from;
                    pickerPairs[i].Item2.Time = to;
                }
            }
        }

        /// <summary>Resets all three pairs to their default times.</summary>
        private void ClearBreakTimePickers()
        {
            // Setting Time raises TimeChanged, so once handlers are wired these resets reach
            // MarkDirty_TimePicker and mark the form dirty unless _suppressDirtyTracking is set.
            Break1FromPicker.Time = new TimeSpan(21, 0, 0);
            Break1ToPicker.Time   = new TimeSpan(21, 20, 0);
            Break2FromPicker.Time = new TimeSpan(22, 0, 0);
            Break2ToPicker.Time   = new TimeSpan(22, 20, 0);
            Break3FromPicker.Time = new TimeSpan(23, 0, 0);
            Break3ToPicker.Time   = new TimeSpan(23, 20, 0);
        }

        /// <summary>
        /// Builds a comma-separated "HH:MM-HH:MM, ..." string from just the
        /// enabled pairs (those visible per the Breaks Allowed combo). Hidden pairs
        /// retain whatever their pickers hold in memory but aren't included.
        /// </summary>
        private string SerialiseBreakTimes()
        {
            int breaks = BreaksAllowedCombo.SelectedIndex; // 0=None, 1=One, 2=Two, 3=Three
            // None, or no selection (-1), serialises to an empty string, which
            // LoadBreakTimePickers treats as nothing to load.
            if (breaks <= 0) return string.Empty;

            var pairs = new[]
            {
                (Break1FromPicker, Break1ToPicker),
                (Break2FromPicker, Break2ToPicker),
                (Break3FromPicker, Break3ToPicker),
            };

            var parts = new List<string>();
            // Only the first SelectedIndex pairs are written, in order. With two breaks at the
            // default times the result is "21:00-21:20, 22:00-22:20".
            for (int i = 0; i < breaks; i++)
                parts.Add($"{pairs[i].Item1.Time:hh\\:mm}-{pairs[i].Item2.Time:hh\\:mm}");

            // The ", " separator matches what LoadBreakTimePickers splits on and trims, so the
            // string round-trips.
            return string.Join(", ", parts);
        }

        // ════════════════════════════════════════════════════════
        // SECTION: Dirty tracking
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Flags the form as having unsaved changes and updates the Save
        /// button's star indicator (label changes to "Save *" when dirty).
        /// </summary>
        private void MarkDirty(object sender, RoutedEventArgs e)
        {
            // Each MarkDirty variant has the same body; they differ only because each control
            // event needs its own handler signature. Checkbox Checked and Unchecked, and the
            // Toggled events, use this one.
            if (_suppressDirtyTracking) return;
            _hasUnsavedChanges = true;
            UpdateSaveIndicator();
        }

        private void MarkDirty_Text(object sender, TextChangedEventArgs e)
        {
            if (_suppressDirtyTracking) return;
            _hasUnsavedChanges = true;
            UpdateSaveIndicator();
        }

        private void MarkDirty_NumberBox(NumberBox sender, NumberBoxValueChangedEventArgs args)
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

        private void MarkDirty_TimePicker(object sender, TimePickerValueChangedEventArgs e)
        {
            // Suppression only stops the dirty flag; the error-message hiding below still runs
            // during programmatic loads.
            if (!_suppressDirtyTracking)
            {
                _hasUnsavedChanges = true;
                UpdateSaveIndicator();
            }

            // Clear either validation message as soon as either side changes — whichever
            // the user just fixed is enough to make the pair consistent again.
            if (PlayingTimesErrorText.Visibility == Visibility.Visible)
                PlayingTimesErrorText.Visibility = Visibility.Collapsed;
            // Both messages are hidden on any picker change, including break pickers that neither
            // message is about.
            if (ArrivalTimesErrorText.Visibility == Visibility.Visible)
                ArrivalTimesErrorText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Called after every widget has been populated. Change events fired
        /// off the freshly-set controls are ignored: this method re-enables
        /// tracking and clears the dirty flag after a short delay.
        /// </summary>
        private void ScheduleDirtyReset()
        {
            // Stopping the previous timer means repeated calls restart the 250 ms window, and only
            // the latest timer clears the flags.
            _dirtyResetTimer?.Stop();
            _dirtyResetTimer = new Microsoft.UI.Xaml.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            // The delay lets change events queued by populating the controls arrive while
            // suppression is still on. This method only turns suppression off, so the caller must
            // have turned it on before filling the form.
            _dirtyResetTimer.Tick += (_, _) =>
            {
                // Stopping in the handler makes the reset run once rather than every 250 ms.
                _dirtyResetTimer.Stop();
                _suppressDirtyTracking = false;
                _hasUnsavedChanges     = false;
                UpdateSaveIndicator();
            };
            _dirtyResetTimer.Start();
        }

        /// <summary>
        /// Updates the Save button's text. The button content is a StackPanel
        /// containing an icon and a label TextBlock —
        /// we look up the TextBlock and toggle between "Save" and "Save *"
        /// without rebuilding the whole content.
        /// </summary>
        private void UpdateSaveIndicator()
        {
            // If SaveButton is null or its content isn't a StackPanel with a TextBlock as its
            // second child, the label is left unchanged.
            if (SaveButton?.Content is not StackPanel panel) return;
            // The first child is the icon, the second is our label.
            var label = panel.Children.Count >= 2 ? panel.Children[1] as TextBlock : null;
            if (label == null) return;
            label.Text = _hasUnsavedChanges ? "Save *" : "Save";
        }

        /// <summary>
        /// Attaches every dirty-tracking event handler.
        /// </summary>
        private void WireDirtyTracking()
        {
            // Handlers are only added here. Each call adds one more subscription per event, so
            // repeated calls make each change raise the handler more than once.
            NameTextBox.TextChanged           += MarkDirty_Text;
            VenuePhoneTextBox.TextChanged     += MarkDirty_Text;
            AddressTextBox.TextChanged        += MarkDirty_Text;
            CityTextBox.TextChanged           += MarkDirty_Text;
            PostCodeTextBox.TextChanged       += MarkDirty_Text;
            ContactPersonTextBox.TextChanged  += MarkDirty_Text;
            ContactAddressTextBox.TextChanged += MarkDirty_Text;
            EmailTextBox.TextChanged          += MarkDirty_Text;
            PhoneTextBox.TextChanged          += MarkDirty_Text;
            PhoneAltTextBox.TextChanged       += MarkDirty_Text;
            FrequencyTextBox.TextChanged      += MarkDirty_Text;
            ContractInfoTextBox.TextChanged   += MarkDirty_Text;
            VenueTypeTextBox.TextChanged      += MarkDirty_Text;
            FacilitiesTextBox.TextChanged     += MarkDirty_Text;
            NotesTextBox.TextChanged          += MarkDirty_Text;

            RegionCombo.SelectionChanged          += MarkDirty_ComboBox;
            ContactSaluteCombo.SelectionChanged   += MarkDirty_ComboBox;
            StyleCombo.SelectionChanged           += MarkDirty_ComboBox;
            TypeCombo.SelectionChanged            += MarkDirty_ComboBox;
            PaymentCombo.SelectionChanged         += MarkDirty_ComboBox;

            BudgetBox.ValueChanged   += MarkDirty_NumberBox;
            CapacityBox.ValueChanged += MarkDirty_NumberBox;

            // These four pickers also clear the playing-times and arrival-times error messages
            // through MarkDirty_TimePicker.
            PlayingFromPicker.TimeChanged  += MarkDirty_TimePicker;
            PlayingToPicker.TimeChanged    += MarkDirty_TimePicker;
            ArrivalAfterPicker.TimeChanged += MarkDirty_TimePicker;
            SetUpByPicker.TimeChanged      += MarkDirty_TimePicker;

            // Break-time pickers — only enabled pairs get serialised,
            // but every picker's change still needs to flip the dirty flag.
            Break1FromPicker.TimeChanged += MarkDirty_TimePicker;
            Break1ToPicker.TimeChanged   += MarkDirty_TimePicker;
            Break2FromPicker.TimeChanged += MarkDirty_TimePicker;
            Break2ToPicker.TimeChanged   += MarkDirty_TimePicker;
            Break3FromPicker.TimeChanged += MarkDirty_TimePicker;
            Break3ToPicker.TimeChanged   += MarkDirty_TimePicker;

            // Checked and Unchecked are both wired because a checkbox raises one or the other,
            // never a single change event.
            HasPASystemCheckBox.Checked   += MarkDirty;
            HasPASystemCheckBox.Unchecked += MarkDirty;
            HasStageCheckBox.Checked      += MarkDirty;
            HasStageCheckBox.Unchecked    += MarkDirty;
            HasParkingCheckBox.Checked    += MarkDirty;
            HasParkingCheckBox.Unchecked  += MarkDirty;
            IsActiveCheckBox.Toggled      += MarkDirty;
            OnCCListCheckBox.Toggled      += MarkDirty;
        }

        /// <summary>
        /// Presents a Yes/No confirmation if there are unsaved changes.
        /// Returns true if the user is allowed to continue (either because
        /// there are no changes, or because they confirmed discard).
        /// </summary>
        private async Task<bool> CheckDiscardChangesAsync()
        {
            // When the form is clean, the method returns true without showing a dialog.
            if (!_hasUnsavedChanges) return true;

            // Close is the default button, so Enter and Esc both keep the changes, and only an
            // explicit Discard returns true.
            var dialog = new ContentDialog
            {
                Title             = "Unsaved Changes",
                Content           = "You have unsaved changes. Discard them?",
                PrimaryButtonText = "Discard",
                CloseButtonText   = "Cancel",
                DefaultButton     = ContentDialogButton.Close,
                XamlRoot          = this.XamlRoot
            };
            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        }

        /// <summary>
        /// AsTask turns the WinRT dialog operation into a Task that callers can await. XamlRoot
        /// must be set, or a WinUI dialog cannot be shown.
        /// </summary>
        private Task ShowErrorDialog(string title, string message)
            => new ContentDialog
            {
                Title = title, Content = message,
                CloseButtonText = "OK", XamlRoot = this.XamlRoot
            }.ShowAsync().AsTask();

        /// <summary>
        /// Matches ShowErrorDialog except for its name, and is awaited the same way.
        /// </summary>
        private Task ShowSuccessDialog(string title, string message)
            => new ContentDialog
            {
                Title = title, Content = message,
                CloseButtonText = "OK", XamlRoot = this.XamlRoot
            }.ShowAsync().AsTask();

        /// <summary>True only when the user picks OK; Cancel and Esc return false.</summary>
        private async Task<bool> ShowConfirmDialog(string title, string message)
            => await new ContentDialog
            {
                Title = title, Content = message,
                PrimaryButtonText = "OK", CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close, XamlRoot = this.XamlRoot
            }.ShowAsync() == ContentDialogResult.Primary;

        private void FocusSearchAccelerator_Invoked(KeyboardAccelerator sender,
            KeyboardAcceleratorInvokedEventArgs args)
        {
            // Marking the event handled stops the key from reaching other handlers.
            SearchBox.Focus(FocusState.Programmatic);
            args.Handled = true;
        }

        private void BackToListAccelerator_Invoked(KeyboardAccelerator sender,
            KeyboardAcceleratorInvokedEventArgs args)
        {
            // The shortcut only acts while the details view is visible; otherwise Handled stays
            // false and the key passes on to other handlers.
            if (DetailsScrollViewer.Visibility == Visibility.Visible)
            {
                BackToListButton_Click(this, new RoutedEventArgs());
                args.Handled = true;
            }
        }
    }
}
