/*
 * Drives the artiste list and its details form: sort toggles, list selection, filling and clearing
 * the form, the master/detail layout, saving with postcode geocoding, archive/restore dispatch and
 * the photo buttons. Selecting a row, pressing Add, Back or Cancel first awaits
 * CheckDiscardChangesAsync whenever there may be unsaved edits. LoadBandDetails or ClearForm then
 * write every control between raising and lowering _suppressDirtyTracking, and finish with
 * ResetDirtyState. SaveButton_Click reads the controls back into a Band from a fresh context and
 * may geocode and save again. It then reloads the list and hides the details. State shared across
 * these handlers is _selectedBand, _isNewBand, _hasUnsavedChanges, _sortMode and _allBands.
 */
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyroTec.Pages;

public sealed partial class BandsPage : Page
{
    // ── sort toggle ───────────────────────────────────────────────────────────
    private void SortButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops the handler while SortAlphaButton is unset, since the lines below dereference it.
        if (SortAlphaButton is null) return;

        bool isAlpha  = sender == SortAlphaButton;
        bool isRecent = sender == SortRecentButton;
        // Any sender that is neither the alphabetical nor the recent button maps to MostUsed; for
        // example SortUsedButton makes both flags false and yields MostUsed.
        var newMode   = isAlpha ? SortMode.Alphabetical : isRecent ? SortMode.MostRecent : SortMode.MostUsed;

        // All three check states are rewritten on every click, so re-clicking the active button
        // still leaves exactly that one checked.
        SortAlphaButton.IsChecked  = isAlpha;
        SortRecentButton.IsChecked = isRecent;
        SortUsedButton.IsChecked   = !isAlpha && !isRecent;

        // The list is reloaded only when the mode really changes; re-clicking the current mode
        // just restores the check marks.
        if (newMode == _sortMode) return;
        _sortMode = newMode;
        LoadBands();
    }
    private async void BandsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Deselection (SelectedItem null) and foreign items exit here, which is why clearing
        // SelectedItem elsewhere does not run this handler's logic. The form is filled from the
        // Band in _allBands matching the row's Id; if none matches nothing happens.
        if (BandsListView.SelectedItem is not BandListRow row) return;

        var band = _allBands.FirstOrDefault(b => b.Id == row.Id);
        if (band == null) return;

        if (_hasUnsavedChanges)
        {
            bool proceed = await CheckDiscardChangesAsync();
            if (!proceed)
            {
                // The handler is detached while selection is put back on the previous band, so
                // that programmatic change cannot re-enter here and prompt again. If that band's
                // row is not in the current ItemsSource, selectedRow is null and the list ends
                // with nothing selected.
                BandsListView.SelectionChanged -= BandsListView_SelectionChanged;
                if (_selectedBand != null)
                {
                    var selectedRow = (BandsListView.ItemsSource as System.Collections.IList)?.Cast<BandListRow>()
                        .FirstOrDefault(r => r.Id == _selectedBand.Id);
                    BandsListView.SelectedItem = selectedRow;
                }
                else
                    BandsListView.SelectedItem = null;
                BandsListView.SelectionChanged += BandsListView_SelectionChanged;
                return;
            }
        }

        // State switches only after the discard check passes; _isNewBand false makes
        // SaveButton_Click update this record. _selectedBand must be set before LoadBandDetails,
        // because UpdatePhotoButtonState reads it.
        _selectedBand   = band;
        _isNewBand      = false;
        LoadBandDetails(band);
        ShowDetailsPanel();
    }

    private void LoadBandDetails(Band band)
    {
        // Raised around the programmatic control writes below and lowered before ResetDirtyState,
        // so the form starts clean after loading.
        _suppressDirtyTracking = true;

        NameTextBox.Text            = band.Name;
        RadioSolo.IsChecked         = band.ArtisteType == ArtisteType.Solo;
        RadioDuo.IsChecked          = band.ArtisteType == ArtisteType.Duo;
        RadioGroup.IsChecked        = band.ArtisteType == ArtisteType.Group;
        SetMonikerValue(band.Moniker);
        ContactPersonTextBox.Text   = band.ContactPerson;
        PhoneTextBox.Text           = band.Phone;
        PhoneAltTextBox.Text        = band.PhoneAlt;
        PhoneEmergencyTextBox.Text  = band.PhoneEmergency;
        EmailTextBox.Text           = band.Email;
        // The enum value is used directly as the combo index, so the combo's item order must match
        // ContactPreference's value order; RatingCombo relies on the same rule.
        PreferredContactCombo.SelectedIndex = (int)band.PreferredContact;
        AddressTextBox.Text         = band.Address;
        TownTextBox.Text            = band.Town;
        PostcodeTextBox.Text        = band.Postcode;
        // A null Genre shows "Classic Country", the same default SaveButton_Click stores for blank
        // text.
        GenreCombo.Text             = band.Genre ?? "Classic Country";
        // Members maps to index Members-1 clamped to 0..7: Members 0 shows index 0 (one member),
        // Members 12 shows index 7. Saving writes SelectedIndex+1 back, so out-of-range counts
        // become 1 or 8 on the next save.
        MembersCombo.SelectedIndex  = Math.Clamp(band.Members - 1, 0, 7);
        RatingCombo.SelectedIndex   = (int)band.Rating;
        // Region is located by its position in Regions, the same list SaveButton_Click indexes
        // when writing it back.
        RegionCombo.SelectedIndex   = IndexOf(Regions, band.Region);
        GoogleCalendarIdBox.Text    = band.GoogleCalendarId;
        MinWeekendFeeBox.Value      = (double)band.MinWeekendFee;
        MinMidWeekFeeBox.Value      = (double)band.MinMidWeekFee;
        PaymentDetailsTextBox.Text  = band.PaymentDetails;
        EquipmentTextBox.Text       = band.Equipment;
        NotesTextBox.Text           = band.Notes;
        IsActiveCheckBox.IsOn       = band.IsActive;
        OnMailingListCheckBox.IsOn  = band.OnMailingList;
        IsVatRegisteredCheckBox.IsOn = band.IsVatRegistered;
        TobSentCheckBox.IsOn        = band.TobSent;
        // The picker is usable only while TobSent is on; with no stored date it shows today, and
        // saving keeps a date only when TobSent is on.
        TobSentDatePicker.IsEnabled = band.TobSent;
        if (band.TobSentDate.HasValue)
            TobSentDatePicker.Date  = new DateTimeOffset(band.TobSentDate.Value);
        else
            TobSentDatePicker.Date  = DateTimeOffset.Now;

        // Delete and Archive appear only for an existing artiste, and ClearForm collapses them. An
        // inactive artiste gets "Restore", matching the branch in ArchiveButton_Click.
        DeleteButton.Visibility = Visibility.Visible;
        ArchiveButton.Visibility = Visibility.Visible;
        ArchiveButtonText.Text = band.IsActive ? "Archive" : "Restore";
        DocsSaveFirstInfoBar.IsOpen = false;
        DocsPanel.Visibility        = Visibility.Visible;
        // Documents, photo state, booking history and review summary are all loaded by this
        // artiste's Id.
        LoadDocuments(band.Id);
        UpdatePhotoButtonState();
        LoadBookingHistory(band.Id);
        LoadReviewSummaryForBandAsync(band.Id);

        // Lowered before ResetDirtyState so the reset sees the freshly loaded values as the clean
        // baseline.
        _suppressDirtyTracking = false;
        ResetDirtyState();
    }

    private void ClearForm()
    {
        // Same suppression pattern as LoadBandDetails, here writing the defaults for a new
        // artiste.
        _suppressDirtyTracking = true;

        NameTextBox.Text            = string.Empty;
        // Group leaves MembersCombo untouched in ArtisteTypeRadio_Changed; index 0 is set
        // explicitly further down.
        RadioGroup.IsChecked        = true;
        MonikerComboBox.SelectedItem = null;
        MonikerComboBox.Text        = "";
        ContactPersonTextBox.Text   = string.Empty;
        PhoneTextBox.Text           = string.Empty;
        PhoneAltTextBox.Text        = string.Empty;
        PhoneEmergencyTextBox.Text  = string.Empty;
        EmailTextBox.Text           = string.Empty;
        PreferredContactCombo.SelectedIndex = 0; // Phone
        AddressTextBox.Text         = string.Empty;
        TownTextBox.Text            = string.Empty;
        PostcodeTextBox.Text        = string.Empty;
        GenreCombo.Text             = "Classic Country";
        MembersCombo.SelectedIndex  = 0;         // 1 member
        RatingCombo.SelectedIndex   = 2;         // 3 stars default
        RegionCombo.SelectedIndex   = 0;         // Nationwide
        GoogleCalendarIdBox.Text    = string.Empty;
        MinWeekendFeeBox.Value      = 0;
        MinMidWeekFeeBox.Value      = 0;
        PaymentDetailsTextBox.Text  = string.Empty;
        EquipmentTextBox.Text       = string.Empty;
        NotesTextBox.Text           = string.Empty;
        IsActiveCheckBox.IsOn       = true;
        OnMailingListCheckBox.IsOn  = false;
        IsVatRegisteredCheckBox.IsOn = false;
        TobSentCheckBox.IsOn        = false;
        TobSentDatePicker.IsEnabled = false;
        TobSentDatePicker.Date      = DateTimeOffset.Now;

        // Delete, Archive and documents stay hidden for an unsaved artiste; AddBandButton_Click
        // then opens DocsSaveFirstInfoBar in their place.
        DeleteButton.Visibility = Visibility.Collapsed;
        ArchiveButton.Visibility = Visibility.Collapsed;
        DocsPanel.Visibility        = Visibility.Collapsed;
        DocsSaveFirstInfoBar.IsOpen = false;
        DocsListView.ItemsSource    = null;
        DocsListView.Visibility     = Visibility.Collapsed;
        NoDocsText.Visibility       = Visibility.Visible;

        // Matches the no-selection branch of UpdatePhotoButtonState: camera glyph and both photo
        // buttons disabled.
        PhotoButtonText.Text = "No Photo";
        PhotoButtonIcon.Glyph = "\uE722";
        ArtistePhotoButton.IsEnabled = false;
        AddPhotoButton.IsEnabled = false;

        BookingHistoryListView.ItemsSource = null;
        BookingHistoryListView.Visibility  = Visibility.Collapsed;
        NoBookingsText.Visibility          = Visibility.Visible;
        ReviewSummarySection.Visibility    = Visibility.Collapsed;

        ClearValidationErrors();

        _suppressDirtyTracking = false;
        ResetDirtyState();
    }

    /// <summary>
    /// Shows the error text and moves focus to the offending field so the user lands on it.
    /// </summary>
    private void ShowFieldError(Control field, TextBlock errorText)
    {
        errorText.Visibility = Visibility.Visible;
        field.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// NameErrorText is the only error text this code shows, so it is the only one hidden.
    /// </summary>
    private void ClearValidationErrors()
    {
        NameErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Hides the name error as soon as the user types after a failed save.
    /// </summary>
    private void NameTextBox_ValidationClear(object sender, TextChangedEventArgs e)
    {
        if (NameErrorText.Visibility == Visibility.Visible)
            NameErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Looks for a ComboBoxItem whose content matches case-insensitively and selects it. If none
    /// matches, the value goes into Text with no selected item, the case SaveButton_Click reads
    /// back through MonikerComboBox.Text.
    /// </summary>
    private void SetMonikerValue(string moniker)
    {
        MonikerComboBox.SelectedItem = null;
        for (int i = 0; i < MonikerComboBox.Items.Count; i++)
        {
            if (MonikerComboBox.Items[i] is ComboBoxItem cbi &&
                string.Equals(cbi.Content?.ToString(), moniker, StringComparison.OrdinalIgnoreCase))
            {
                MonikerComboBox.SelectedIndex = i;
                return;
            }
        }
        MonikerComboBox.Text = moniker;
    }

    // ── narrow mode ──────────────────────────────────────────────────────────
    private bool IsNarrowMode()
    {
        // Narrow means the app window is under 900 pixels wide; with no window the wide layout is
        // used.
        var win = ((App)Application.Current).Window;
        if (win == null) return false;
        return win.Bounds.Width < 900;
    }

    /// <summary>
    /// In narrow mode the list column collapses to 0 and the details take the full width, with the
    /// Back button as the way back to the list.
    /// </summary>
    private void ShowDetailsPanel()
    {
        EmptyState.Visibility = Visibility.Collapsed;
        DetailsScrollViewer.Visibility = Visibility.Visible;
        ActionBar.Visibility = Visibility.Visible;
        TabStrip.Visibility = Visibility.Visible;

        if (IsNarrowMode())
        {
            MasterPanel.Visibility = Visibility.Collapsed;
            MasterColumn.Width = new GridLength(0);
            DetailPanel.Visibility = Visibility.Visible;
            DetailColumn.Width = new GridLength(1, GridUnitType.Star);
            DetailPanel.Margin = new Thickness(0);
            BackToListButton.Visibility = Visibility.Visible;
        }
        else
        {
            RestoreWideLayout();
        }
    }

    /// <summary>
    /// Wide layout: a fixed 360-pixel list column with a 16-pixel right margin beside a star-sized
    /// details column.
    /// </summary>
    private void RestoreWideLayout()
    {
        MasterPanel.Visibility = Visibility.Visible;
        MasterColumn.Width = new GridLength(360);
        MasterPanel.Margin = new Thickness(0, 0, 16, 0);
        DetailPanel.Visibility = Visibility.Visible;
        DetailColumn.Width = new GridLength(1, GridUnitType.Star);
        DetailPanel.Margin = new Thickness(0);
        BackToListButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the empty state; in narrow mode the list takes the whole width and the details column
    /// collapses to 0.
    /// </summary>
    private void HideDetailsPanel()
    {
        EmptyState.Visibility = Visibility.Visible;
        DetailsScrollViewer.Visibility = Visibility.Collapsed;
        ActionBar.Visibility = Visibility.Collapsed;
        TabStrip.Visibility = Visibility.Collapsed;

        if (IsNarrowMode())
        {
            MasterPanel.Visibility = Visibility.Visible;
            MasterColumn.Width = new GridLength(1, GridUnitType.Star);
            DetailPanel.Visibility = Visibility.Collapsed;
            DetailColumn.Width = new GridLength(0);
            MasterPanel.Margin = new Thickness(0);
            BackToListButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            RestoreWideLayout();
        }
    }

    private void DetailTab_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while DetailsTabContent is unset, so the visibility writes below never
        // dereference a null panel.
        if (DetailsTabContent == null) return;
        // Each panel is visible only while its own tab toggle is checked, and the details view
        // scrolls back to the top on every switch.
        DetailsTabContent.Visibility = TabDetails.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ProfessionalTabContent.Visibility = TabProfessional.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        HistoryTabContent.Visibility = TabHistory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        NotesTabContent.Visibility = TabNotes.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        DetailsScrollViewer.ChangeView(null, 0, null);
    }

    private async void BackToListButton_Click(object sender, RoutedEventArgs e)
    {
        // After the discard check, clearing SelectedItem hits the early exit in
        // BandsListView_SelectionChanged, and _selectedBand is dropped so photo and archive
        // handlers see no selection.
        var proceed = await CheckDiscardChangesAsync();
        if (!proceed) return;

        ResetDirtyState();
        BandsListView.SelectedItem = null;
        _selectedBand = null;
        HideDetailsPanel();
    }

    // ── button handlers ──────────────────────────────────────────────────────

    private async void AddBandButton_Click(object sender, RoutedEventArgs e)
    {
        // _isNewBand true with _selectedBand null makes SaveButton_Click insert a new Band instead
        // of updating one.
        var proceed = await CheckDiscardChangesAsync();
        if (!proceed) return;
        _isNewBand      = true;
        _selectedBand   = null;
        BandsListView.SelectedItem = null;
        ClearForm();
        // Opened after ClearForm because ClearForm closes this info bar.
        DocsSaveFirstInfoBar.IsOpen = true;
        DocsPanel.Visibility        = Visibility.Collapsed;
        ShowDetailsPanel();
        NameTextBox.Focus(FocusState.Programmatic);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Clear all previous errors
        ClearValidationErrors();

        // Validate required fields
        if (string.IsNullOrWhiteSpace(NameTextBox.Text))
        {
            ShowFieldError(NameTextBox, NameErrorText);
            return;
        }

        try
        {
            // A fresh context is used per save, and the handler returns silently if none is
            // available. A new Band is added so SaveChanges inserts it, while an existing one is
            // fetched with FindAsync so the assignments below update that tracked row.
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            Band bandToSave;

            if (_isNewBand)
            {
                bandToSave = new Band { CreatedDate = DateTime.Now };
                context.Bands.Add(bandToSave);
            }
            else if (_selectedBand != null)
            {
                bandToSave = await context.Bands.FindAsync(_selectedBand.Id)!;
                if (bandToSave == null)
                {
                    await ShowErrorDialog("Error", "Artiste not found in database.");
                    return;
                }
            }
            else return;

            bandToSave.Name         = NameTextBox.Text.Trim();
            bandToSave.ArtisteType  = RadioSolo.IsChecked == true ? ArtisteType.Solo
                                    : RadioDuo.IsChecked  == true ? ArtisteType.Duo
                                    : ArtisteType.Group;
            // The moniker comes from the selected item's content, or from the typed text when
            // nothing is selected.
            bandToSave.Moniker      = MonikerComboBox.SelectedItem is ComboBoxItem cbi
                                        ? cbi.Content?.ToString() ?? ""
                                        : MonikerComboBox.Text?.Trim() ?? "";
            bandToSave.ContactPerson= ContactPersonTextBox.Text.Trim();
            bandToSave.Phone        = PhoneTextBox.Text.Trim();
            bandToSave.PhoneAlt     = PhoneAltTextBox.Text.Trim();
            bandToSave.PhoneEmergency = PhoneEmergencyTextBox.Text.Trim();
            bandToSave.Email        = EmailTextBox.Text.Trim();
            // SelectedIndex is -1 when nothing is selected, which falls back to the first
            // preference.
            bandToSave.PreferredContact = (ContactPreference)(PreferredContactCombo.SelectedIndex >= 0
                                        ? PreferredContactCombo.SelectedIndex : 0);
            bandToSave.Address      = AddressTextBox.Text.Trim();
            bandToSave.Town         = TownTextBox.Text.Trim();
            bandToSave.Postcode     = PostcodeTextBox.Text.Trim();
            bandToSave.Genre        = !string.IsNullOrWhiteSpace(GenreCombo.Text)
                                        ? GenreCombo.Text.Trim() : "Classic Country";
            // Inverse of the Members-1 mapping used when loading: index 0 is stored as 1 member.
            bandToSave.Members      = MembersCombo.SelectedIndex + 1;
            // Clamped to 0..5, so an empty selection (-1) is stored as the lowest rating.
            bandToSave.Rating       = (ArtisteRating)Math.Clamp(RatingCombo.SelectedIndex, 0, 5);
            bandToSave.Region       = RegionCombo.SelectedIndex >= 0
                                        ? Regions[RegionCombo.SelectedIndex] : "Nationwide";
            bandToSave.GoogleCalendarId = GoogleCalendarIdBox.Text.Trim();
            // A cleared number box reports NaN, which is stored as a fee of 0.
            bandToSave.MinWeekendFee= double.IsNaN(MinWeekendFeeBox.Value)
                                        ? 0m : (decimal)MinWeekendFeeBox.Value;
            bandToSave.MinMidWeekFee= double.IsNaN(MinMidWeekFeeBox.Value)
                                        ? 0m : (decimal)MinMidWeekFeeBox.Value;
            // StandardFee always mirrors the weekend minimum.
            bandToSave.StandardFee  = bandToSave.MinWeekendFee;
            bandToSave.PaymentDetails = PaymentDetailsTextBox.Text.Trim();
            bandToSave.Equipment    = EquipmentTextBox.Text.Trim();
            bandToSave.Notes        = NotesTextBox.Text.Trim();
            bandToSave.IsActive     = IsActiveCheckBox.IsOn;
            bandToSave.OnMailingList = OnMailingListCheckBox.IsOn;
            bandToSave.IsVatRegistered= IsVatRegisteredCheckBox.IsOn;
            bandToSave.TobSent      = TobSentCheckBox.IsOn;
            // The date is kept only when TobSent is on; otherwise it is stored as null.
            bandToSave.TobSentDate  = bandToSave.TobSent ? TobSentDatePicker.Date.DateTime : null;

            // Edits are persisted before any network call, so the geocoding step below never holds
            // back the form data.
            await context.SaveChangesAsync();

            // ── Geocode if new or postcode changed ───────────────────────────
            var postcode = bandToSave.Postcode?.Trim() ?? "";
            if (!string.IsNullOrEmpty(postcode))
            {
                // Geocodes when no latitude is stored, or when the postcode differs
                // case-insensitively from _selectedBand's, the list copy loaded before editing.
                // For example, "ab1 2cd" changed to "AB1 2CD" counts as unchanged.
                bool needsGeocode = bandToSave.Latitude == null ||
                    (_selectedBand != null &&
                     !string.Equals(_selectedBand.Postcode?.Trim(), postcode, StringComparison.OrdinalIgnoreCase));

                if (needsGeocode)
                {
                    var geo = await GeocodingService.Instance.GeocodeAsync(postcode);
                    // Coordinates are written, and a second save is made, only when GeocodeAsync
                    // returns a value.
                    if (geo.HasValue)
                    {
                        bandToSave.Latitude  = geo.Value.lat;
                        bandToSave.Longitude = geo.Value.lng;
                        await context.SaveChangesAsync();
                    }
                }
            }
            else
            {
                // Postcode cleared – invalidate stored coordinates
                bandToSave.Latitude  = null;
                // An empty postcode clears both coordinates and saves again.
                bandToSave.Longitude = null;
                await context.SaveChangesAsync();
            }

            // The success message uses _isNewBand as it stood for this save; the list is then
            // reloaded and the details hidden.
            var wasNew = _isNewBand;
            ResetDirtyState();
            LoadBands();
            HideDetailsPanel();
            BandsListView.SelectedItem = null;
            var saveMsg = wasNew ? "Artiste added successfully!" : "Artiste updated successfully!";
            await ShowSuccessDialog("Saved", saveMsg);
        }
        catch (Exception ex)
        {
            // Any exception from the database, geocoding or dialogs ends up in this message.
            await ShowErrorDialog("Save Failed", ex.Message);
        }
    }

    private async void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike BackToListButton_Click, _selectedBand is left as it was.
        var proceed = await CheckDiscardChangesAsync();
        if (!proceed) return;
        ResetDirtyState();
        BandsListView.SelectedItem = null;
        HideDetailsPanel();
    }

    // ── Archive / Restore ──────────────────────────────────────────────────────
    private void ShowArchivedCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Reloads the list whenever the show-archived toggle changes.
        LoadBands();
    }

    private async void ArchiveButton_Click(object sender, RoutedEventArgs e)
    {
        // Branches on the in-memory IsActive, the same flag that set the button's Archive/Restore
        // label.
        if (_selectedBand == null) return;

        if (!_selectedBand.IsActive)
        {
            // ── RESTORE path ────────────────────────────────────────────────
            await PerformRestoreAsync();
            return;
        }

        // ── ARCHIVE path ────────────────────────────────────────────────────
        await PerformArchiveAsync();
    }

    // ── ArtisteType radio: auto-set members ─────────────────────────────────
    private void ArtisteTypeRadio_Changed(object sender, RoutedEventArgs e)
    {
        if (MembersCombo == null) return; // fired before XAML is ready (InitializeComponent)
        // Only Solo and Duo force a member count; Group leaves the current choice.
        if (RadioSolo.IsChecked == true) MembersCombo.SelectedIndex = 0; // 1 member
        else if (RadioDuo.IsChecked == true) MembersCombo.SelectedIndex = 1; // 2 members
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  PHOTO BUTTON
    // ═══════════════════════════════════════════════════════════════════════════

    private void UpdatePhotoButtonState()
    {
        if (ArtistePhotoButton == null) return; // guard before XAML ready
        // With no selection or an unsaved artiste, photos are disabled, since the paths below are
        // looked up by a saved artiste's name.
        if (_selectedBand == null || _isNewBand)
        {
            PhotoButtonText.Text         = "No Photo";
            PhotoButtonIcon.Glyph        = "\uE722";
            ArtistePhotoButton.IsEnabled = false;
            AddPhotoButton.IsEnabled     = false;
            return;
        }

        // Photos can always be added now (primary or alternate)
        ArtistePhotoButton.IsEnabled = true;
        AddPhotoButton.IsEnabled     = true;

        // Button label reflects total photo count
        var primaryPath = Helpers.AppPaths.GetBandPhotoPath(_selectedBand.Name);
        var altPaths    = Helpers.AppPaths.GetBandAltPhotoPaths(_selectedBand.Name);
        int total       = (primaryPath != null ? 1 : 0) + altPaths.Count;

        if (primaryPath != null)
        {
            PhotoButtonText.Text  = total == 1 ? "1 Photo" : $"{total} Photos";
            PhotoButtonIcon.Glyph = "\uE8B9"; // PictureIcon — indicates photo present
        }
        else
        {
            PhotoButtonText.Text  = "No Photo";
            PhotoButtonIcon.Glyph = "\uE722"; // Camera icon
        }
    }

    private async void AddPhotoButton_Click(object sender, RoutedEventArgs e)
    {
        // Same condition that disables the button in UpdatePhotoButtonState; PickAndAddPhoto
        // handles choosing and storing the photo.
        if (_selectedBand == null || _isNewBand) return;
        await PickAndAddPhoto();
    }
}
