/*
 * Drives the venue list and its details form: sorting the list, moving a selected row into the
 * form, validating and saving the form back to the database, and deleting, archiving or restoring
 * the selected venue. A row selection looks up the full Venue in _allVenues, asks before
 * discarding unsaved edits, then fills the form through LoadVenueDetails and shows the details
 * panel. Save, delete, archive and restore each open a short-lived database context, then reload
 * the list, hide the details panel and clear the selection. The fields _selectedVenue, _isNewVenue
 * and _hasUnsavedChanges are shared by all handlers. The two form fillers raise
 * _suppressDirtyTracking before writing any control and call ScheduleDirtyReset last.
 */
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using Windows.UI.Text;

namespace CyroTec.Pages
{
    public sealed partial class VenuesPage : Page
    {
        /// <summary>
        /// The three sort buttons behave as one radio group: the clicked button is checked and the
        /// other two are unchecked, and any sender that is neither the alphabetical nor the recent
        /// button counts as MostUsed.
        /// </summary>
        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            // SortAlphaButton stands in for all three buttons here; while it is null the handler
            // does nothing.
            if (SortAlphaButton == null) return;
            bool isAlpha = sender == SortAlphaButton;
            bool isRecent = sender == SortRecentButton;
            var newMode = isAlpha ? SortMode.Alphabetical : isRecent ? SortMode.MostRecent : SortMode.MostUsed;
            SortAlphaButton.IsChecked = isAlpha;
            SortRecentButton.IsChecked = isRecent;
            SortUsedButton.IsChecked = !isAlpha && !isRecent;
            // The checked states above are set even when the mode is unchanged, so clicking the
            // active button leaves it checked; only a real change of mode reloads the list.
            if (newMode == _sortMode) return;
            _sortMode = newMode;
            LoadVenuesAsync();
        }

        // Selecting a list row loads the full Venue into the details form.
        private async void VenuesListView_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            // A null selection, such as after code clears SelectedItem, fails this pattern and the
            // handler does nothing.
            if (VenuesListView.SelectedItem is VenueListRow row)
            {
                // The list row carries only an Id; the full entity comes from the cached
                // _allVenues, and a row with no match leaves the form as it was.
                var venue = _allVenues.FirstOrDefault(v => v.Id == row.Id);
                if (venue == null) return;

                if (_hasUnsavedChanges)
                {
                    if (!await CheckDiscardChangesAsync())
                    {
                        // The handler is detached while the selection is put back, so reverting it
                        // does not re-enter this method and ask the discard question a second
                        // time.
                        VenuesListView.SelectionChanged -= VenuesListView_SelectionChanged;
                        if (_selectedVenue != null)
                        {
                            // The previous row is matched by Id rather than by reference; if
                            // ItemsSource is not an IList, the selection ends up cleared.
                            var previous = VenuesListView.ItemsSource is System.Collections.IList items
                                ? items.Cast<VenueListRow>().FirstOrDefault(r => r.Id == _selectedVenue.Id)
                                : null;
                            VenuesListView.SelectedItem = previous;
                        }
                        else
                        {
                            VenuesListView.SelectedItem = null;
                        }
                        // The handler is attached again on both paths before returning, so later
                        // clicks still reach it.
                        VenuesListView.SelectionChanged += VenuesListView_SelectionChanged;
                        return;
                    }
                }

                // The selection is committed only after the discard check has passed or was not
                // needed.
                _selectedVenue = venue;
                _isNewVenue = false;
                LoadVenueDetails(venue);
                ShowDetailsPanel();
            }
        }

        // ============================================================
        // LOAD / CLEAR FORM
        // ============================================================

        private void LoadVenueDetails(Venue venue)
        {
            // Set before any control is written, and the matching reset is the ScheduleDirtyReset
            // call at the end of this method.
            _suppressDirtyTracking = true;
            NameTextBox.Text = venue.Name;
            VenuePhoneTextBox.Text = venue.VenuePhone;
            // Stored strings are turned back into combo indexes through IndexOf against the same
            // lists that SaveButton_Click indexes into.
            RegionCombo.SelectedIndex = IndexOf(Regions, venue.Region);
            AddressTextBox.Text = venue.Address;
            CityTextBox.Text = venue.City;
            PostCodeTextBox.Text = venue.PostCode;
            ContactSaluteCombo.SelectedIndex = IndexOf(Salutes, venue.ContactSalute);
            ContactPersonTextBox.Text = venue.ContactPerson;
            ContactAddressTextBox.Text = venue.ContactAddress;
            EmailTextBox.Text = venue.Email;
            PhoneTextBox.Text = venue.Phone;
            PhoneAltTextBox.Text = venue.PhoneAlt;
            // The enum value is used directly as the combo index, so the combo items must stay in
            // the same order as the ContactPreference values.
            PreferredContactCombo.SelectedIndex = (int)venue.PreferredContact;
            PlayingFromPicker.Time = venue.PlayingFrom;
            PlayingToPicker.Time = venue.PlayingTo;
            ArrivalAfterPicker.Time = venue.ArrivalAfter;
            SetUpByPicker.Time = venue.SetUpBy;
            BreaksAllowedCombo.SelectedIndex = IndexOf(BreakOptions, venue.BreaksAllowed);
            // The break time pickers are filled before the row visibility is updated, so the rows
            // shown match the loaded BreaksAllowed value.
            LoadBreakTimePickers(venue.BreakTimes);
            UpdateBreakRowVisibility();   // show/hide break rows
            StyleCombo.SelectedIndex = IndexOf(Styles, venue.Style);
            TypeCombo.SelectedIndex = IndexOf(Types, venue.Type);
            PaymentCombo.SelectedIndex = IndexOf(Payments, venue.Payment);
            // Budget is stored as decimal and converted to double for the number box;
            // SaveButton_Click converts it back.
            BudgetBox.Value = (double)venue.Budget;
            FrequencyTextBox.Text = venue.Frequency;
            ContractInfoTextBox.Text = venue.ContractInfo;
            VenueTypeTextBox.Text = venue.VenueType;
            CapacityBox.Value = venue.Capacity;
            HasPASystemCheckBox.IsChecked = venue.HasPASystem;
            HasStageCheckBox.IsChecked = venue.HasStage;
            HasParkingCheckBox.IsChecked = venue.HasParking;
            FacilitiesTextBox.Text = venue.Facilities;
            NotesTextBox.Text = venue.Notes;
            IsActiveCheckBox.IsOn = venue.IsActive;
            OnCCListCheckBox.IsOn = venue.OnCCList;
            // Only a saved venue gets the Delete and Archive buttons and the documents panel;
            // ClearForm collapses them for a new form.
            DeleteButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ArchiveButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            // The button label names the action it will take: an active venue offers Archive and
            // an archived one offers Restore.
            ArchiveButtonText.Text = venue.IsActive ? "Archive" : "Restore";
            DocsSaveFirstInfoBar.IsOpen = false;
            DocsPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            // Documents and booking history are loaded by the venue's Id, so they refer to the row
            // now shown.
            LoadDocuments(venue.Id);
            LoadBookingHistory(venue.Id);
            // Called last so that every control write above happens before it.
            ScheduleDirtyReset();
        }

        /// <summary>
        /// Resets every control to the blank state of a new venue, using the same suppress flag and
        /// reset call as LoadVenueDetails.
        /// </summary>
        private void ClearForm()
        {
            _suppressDirtyTracking = true;
            NameTextBox.Text = string.Empty;
            VenuePhoneTextBox.Text = string.Empty;
            RegionCombo.SelectedIndex = 0;
            AddressTextBox.Text = string.Empty;
            CityTextBox.Text = string.Empty;
            PostCodeTextBox.Text = string.Empty;
            ContactSaluteCombo.SelectedIndex = 0;
            ContactPersonTextBox.Text = string.Empty;
            ContactAddressTextBox.Text = string.Empty;
            EmailTextBox.Text = string.Empty;
            PhoneTextBox.Text = string.Empty;
            PhoneAltTextBox.Text = string.Empty;
            PreferredContactCombo.SelectedIndex = 0;
            // The default times pass both Save checks: arrival at 17:00 comes before set-up by
            // 19:30, and playing runs from 20:00 to 23:00.
            PlayingFromPicker.Time = new TimeSpan(20, 0, 0);
            PlayingToPicker.Time = new TimeSpan(23, 0, 0);
            ArrivalAfterPicker.Time = new TimeSpan(17, 0, 0);
            SetUpByPicker.Time = new TimeSpan(19, 30, 0);
            BreaksAllowedCombo.SelectedIndex = 0;
            ClearBreakTimePickers();
            UpdateBreakRowVisibility();
            StyleCombo.SelectedIndex = 0;
            TypeCombo.SelectedIndex = 0;
            PaymentCombo.SelectedIndex = 0;
            BudgetBox.Value = 0;
            FrequencyTextBox.Text = string.Empty;
            ContractInfoTextBox.Text = string.Empty;
            VenueTypeTextBox.Text = string.Empty;
            CapacityBox.Value = 0;
            HasPASystemCheckBox.IsChecked = false;
            HasStageCheckBox.IsChecked = false;
            HasParkingCheckBox.IsChecked = false;
            FacilitiesTextBox.Text = string.Empty;
            NotesTextBox.Text = string.Empty;
            IsActiveCheckBox.IsOn = true;
            OnCCListCheckBox.IsOn = false;
            // A blank form has no stored row yet, so the delete, archive and documents controls
            // are hidden and both lists are emptied with their empty-state text shown.
            DeleteButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            ArchiveButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DocsPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DocsSaveFirstInfoBar.IsOpen = false;
            DocsListView.ItemsSource = null;
            DocsListView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            NoDocsText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            BookingHistoryListView.ItemsSource = null;
            BookingHistoryListView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            NoBookingsText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            // Leftover error texts from an earlier failed save are hidden so a fresh form starts
            // clean.
            ClearValidationErrors();
            ScheduleDirtyReset();
        }

        // ============================================================
        // VALIDATION
        // ============================================================

        private void ShowFieldError(Control field, TextBlock errorText)
        {
            // The error text is shown and focus moves to the field, so the user lands on the
            // control that needs fixing.
            errorText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            field.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Only these three error texts exist; SaveButton_Click calls this first so errors from an
        /// earlier attempt don't linger.
        /// </summary>
        private void ClearValidationErrors()
        {
            NameErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            PlayingTimesErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            ArrivalTimesErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// Hides the name error as soon as the text changes at all, even if the new text is still
        /// blank; Save checks it again.
        /// </summary>
        private void NameTextBox_ValidationClear(object sender, TextChangedEventArgs e)
        {
            if (NameErrorText.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
                NameErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        // ============================================================
        // LAYOUT HELPERS
        // ============================================================

        private bool IsNarrowMode()
        {
            // With no window available the layout counts as wide.
            var win = ((App)Application.Current).Window;
            if (win == null) return false;
            // The cut-off is strict: a width of 899 is narrow and 900 is wide.
            return win.Bounds.Width < 900;
        }

        private void ShowDetailsPanel()
        {
            EmptyState.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DetailsScrollViewer.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ActionBar.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            TabStrip.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

            // In wide mode the column widths are left as they are; in narrow mode the list column
            // is collapsed to zero and the details column takes all the width.
            if (IsNarrowMode())
            {
                MasterPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                MasterColumn.Width = new GridLength(0);
                DetailPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                DetailColumn.Width = new GridLength(1, GridUnitType.Star);
                DetailPanel.Margin = new Thickness(0);
                BackToListButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
        }

        private void HideDetailsPanel()
        {
            EmptyState.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            DetailsScrollViewer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            ActionBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            TabStrip.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

            // This reverses the narrow-mode layout of ShowDetailsPanel: the list takes the full
            // width and the back button is hidden.
            if (IsNarrowMode())
            {
                MasterPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                MasterColumn.Width = new GridLength(1, GridUnitType.Star);
                DetailPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                DetailColumn.Width = new GridLength(0);
                MasterPanel.Margin = new Thickness(0);
                BackToListButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
        }

        private void DetailTab_Changed(object sender, RoutedEventArgs e)
        {
            // The tab contents may not exist yet when the first Checked event arrives, so the
            // handler returns until they do.
            if (DetailsTabContent == null) return;
            // Each tab's content is shown only when its button's IsChecked is exactly true; a null
            // state counts as unchecked.
            DetailsTabContent.Visibility = TabDetails.IsChecked == true ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            BookingTabContent.Visibility = TabBooking.IsChecked == true ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            HistoryTabContent.Visibility = TabHistory.IsChecked == true ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            FacilitiesTabContent.Visibility = TabFacilities.IsChecked == true ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            // Scroll back to top whenever the tab changes
            DetailsScrollViewer.ChangeView(null, 0, null);
        }

        private async void BackToListButton_Click(object sender, RoutedEventArgs e)
        {
            // If the user keeps their edits, nothing below runs and the form stays open.
            if (!await CheckDiscardChangesAsync()) return;
            _hasUnsavedChanges = false;
            UpdateSaveIndicator();
            // Clearing the selection fires SelectionChanged, which does nothing for a null item,
            // so the form is not reloaded.
            VenuesListView.SelectedItem = null;
            _selectedVenue = null;
            HideDetailsPanel();
        }

        // ============================================================
        // TOOLBAR ACTIONS
        // ============================================================

        private async void AddVenueButton_Click(object sender, RoutedEventArgs e)
        {
            // The discard prompt comes first, so unsaved edits to the current venue are never
            // silently cleared.
            if (!await CheckDiscardChangesAsync()) return;
            _isNewVenue = true;
            _selectedVenue = null;
            // The selection is cleared after _isNewVenue is set; the SelectionChanged handler
            // ignores a null item.
            VenuesListView.SelectedItem = null;
            ClearForm();
            // ClearForm closes this info bar and collapses the documents panel, so the bar must be
            // opened after it; documents can only be attached once the venue is saved.
            DocsSaveFirstInfoBar.IsOpen = true;
            DocsPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            ShowDetailsPanel();
            NameTextBox.Focus(FocusState.Programmatic);
        }

        // ============================================================
        // SAVE
        // ============================================================

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // All three error texts are hidden before checking, so only errors from this attempt
            // are shown.
            ClearValidationErrors();

            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            { ShowFieldError(NameTextBox, NameErrorText); return; }

            bool hasInvalidTimes = false;
            // Both time checks run before returning, so both errors can show at once; equal times
            // fail, so playing from 20:00 to 20:00 is rejected, and so is a span past midnight
            // such as 22:00 to 01:00.
            if (PlayingToPicker.Time <= PlayingFromPicker.Time)
            {
                PlayingTimesErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                hasInvalidTimes = true;
            }
            if (SetUpByPicker.Time <= ArrivalAfterPicker.Time)
            {
                ArrivalTimesErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                hasInvalidTimes = true;
            }
            if (hasInvalidTimes) return;

            try
            {
                // The context lives until the end of the try block and is shared by all the saves
                // below.
                using var context = DatabaseService.Instance.GetContext();
                // A null context ends the save with no message and leaves the form open.
                if (context == null) return;

                Venue? venueToSave;
                // A new venue is stamped with the local creation time and added to the context; an
                // existing one is fetched fresh by Id so that the property writes below are
                // tracked and saved.
                if (_isNewVenue)
                { venueToSave = new Venue { CreatedDate = DateTime.Now }; context.Venues.Add(venueToSave); }
                else
                {
                    if (_selectedVenue == null) return;
                    venueToSave = await context.Venues.FindAsync(_selectedVenue.Id);
                    if (venueToSave == null) { await ShowErrorDialog("Error", "Venue not found in database."); return; }
                }

                venueToSave.Name = NameTextBox.Text.Trim();
                venueToSave.VenuePhone = VenuePhoneTextBox.Text.Trim();
                // SelectedIndex is -1 when nothing is picked; here that gives an empty region,
                // while the other combos below fall back to a fixed default value.
                venueToSave.Region = RegionCombo.SelectedIndex >= 0 ? Regions[RegionCombo.SelectedIndex] : string.Empty;
                venueToSave.Address = AddressTextBox.Text.Trim();
                venueToSave.City = CityTextBox.Text.Trim();
                venueToSave.PostCode = PostCodeTextBox.Text.Trim();
                // Math.Max turns an index of -1 into 0, so the first salutation is stored when
                // none is picked.
                venueToSave.ContactSalute = Salutes[Math.Max(0, ContactSaluteCombo.SelectedIndex)];
                venueToSave.ContactPerson = ContactPersonTextBox.Text.Trim();
                venueToSave.ContactAddress = ContactAddressTextBox.Text.Trim();
                venueToSave.Email = EmailTextBox.Text.Trim();
                venueToSave.Phone = PhoneTextBox.Text.Trim();
                venueToSave.PhoneAlt = PhoneAltTextBox.Text.Trim();
                venueToSave.PreferredContact = (ContactPreference)(PreferredContactCombo.SelectedIndex >= 0 ? PreferredContactCombo.SelectedIndex : 0);
                venueToSave.PlayingFrom = PlayingFromPicker.Time;
                venueToSave.PlayingTo = PlayingToPicker.Time;
                venueToSave.ArrivalAfter = ArrivalAfterPicker.Time;
                venueToSave.SetUpBy = SetUpByPicker.Time;
                venueToSave.BreaksAllowed = BreaksAllowedCombo.SelectedIndex >= 0 ? BreakOptions[BreaksAllowedCombo.SelectedIndex] : "None";
                venueToSave.BreakTimes = SerialiseBreakTimes();
                venueToSave.Style = StyleCombo.SelectedIndex >= 0 ? Styles[StyleCombo.SelectedIndex] : "Across the Board";
                venueToSave.Type = TypeCombo.SelectedIndex >= 0 ? Types[TypeCombo.SelectedIndex] : "Open";
                venueToSave.Payment = PaymentCombo.SelectedIndex >= 0 ? Payments[PaymentCombo.SelectedIndex] : "Bank";
                // A number box holds NaN when it is empty, which is stored as 0.
                venueToSave.Budget = double.IsNaN(BudgetBox.Value) ? 0 : (decimal)BudgetBox.Value;
                venueToSave.Frequency = FrequencyTextBox.Text.Trim();
                venueToSave.ContractInfo = ContractInfoTextBox.Text.Trim();
                venueToSave.VenueType = VenueTypeTextBox.Text.Trim();
                // The cast to int drops the fraction, so a capacity of 150.7 is stored as 150.
                venueToSave.Capacity = double.IsNaN(CapacityBox.Value) ? 0 : (int)CapacityBox.Value;
                venueToSave.HasPASystem = HasPASystemCheckBox.IsChecked == true;
                venueToSave.HasStage = HasStageCheckBox.IsChecked == true;
                venueToSave.HasParking = HasParkingCheckBox.IsChecked == true;
                venueToSave.Facilities = FacilitiesTextBox.Text.Trim();
                venueToSave.Notes = NotesTextBox.Text.Trim();
                venueToSave.IsActive = IsActiveCheckBox.IsOn;
                venueToSave.OnCCList = OnCCListCheckBox.IsOn;
                // This first save writes every field above before any geocoding is tried.
                await context.SaveChangesAsync();

                // ---- Geocode: resolve lat/lon from postcode ----
                // Fires when: lat is missing, or the postcode changed on an existing venue.
                var geocodeQuery = venueToSave.PostCode?.Trim() ?? "";
                // A postcode that trims to empty goes to the else branch, which clears the stored
                // coordinates.
                if (!string.IsNullOrEmpty(geocodeQuery))
                {
                    // _selectedVenue still holds the values from before this edit, so its postcode
                    // is the old one; the compare trims and ignores case, so 'ab1 2cd' against
                    // 'AB1 2CD' is no change. For a new venue _selectedVenue is null and only a
                    // missing latitude matters.
                    bool needsGeocode = venueToSave.Latitude == null ||
                        (_selectedVenue != null &&
                        !string.Equals(_selectedVenue.PostCode?.Trim(), geocodeQuery, StringComparison.OrdinalIgnoreCase));

                    if (needsGeocode)
                    {
                        // A second save happens only when coordinates come back; otherwise the
                        // stored latitude and longitude are left as they were.
                        var coords = await GeocodingService.Instance.GeocodeAsync(geocodeQuery);
                        if (coords.HasValue)
                        {
                            venueToSave.Latitude = coords.Value.lat;
                            venueToSave.Longitude = coords.Value.lng;
                            await context.SaveChangesAsync();
                        }
                    }
                }
                else
                {
                    // PostCode was cleared — clear stored coords too.
                    venueToSave.Latitude  = null;
                    // Clearing the coordinates needs its own save, because the first save ran
                    // before this branch.
                    venueToSave.Longitude = null;
                    await context.SaveChangesAsync();
                }

                // Picks the success wording for a new or an existing venue.
                var wasNew = _isNewVenue;
                _hasUnsavedChanges = false;
                UpdateSaveIndicator();
                // After a save the list reloads, the details panel closes and the selection is
                // cleared, so the user returns to the list.
                LoadVenuesAsync();
                HideDetailsPanel();
                VenuesListView.SelectedItem = null;
                var message = wasNew ? "Venue added successfully!" : "Venue updated successfully!";
                await ShowSuccessDialog("Saved", message);
            }
            catch (Exception ex) { await ShowErrorDialog("Save Failed", ex.Message); }
        }

        /// <summary>
        /// Unlike BackToListButton_Click, this leaves _selectedVenue set and only hides the panel.
        /// </summary>
        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await CheckDiscardChangesAsync()) return;
            _hasUnsavedChanges = false;
            UpdateSaveIndicator();
            VenuesListView.SelectedItem = null;
            HideDetailsPanel();
        }

        // ============================================================
        // MAP / DELETE
        // ============================================================

        private async void ShowMapButton_Click(object sender, RoutedEventArgs e)
        {
            // The address, city, selected region and postcode are joined with spaces and escaped
            // as one search term; a missing region adds nothing but a space.
            var query = Uri.EscapeDataString($"{AddressTextBox.Text} {CityTextBox.Text} {RegionCombo.SelectedItem} {PostCodeTextBox.Text}");
            // Opens a Google Maps search URL with the system's default handler; a failure is
            // written to the debug log and reported in a dialog.
            try { await Windows.System.Launcher.LaunchUriAsync(new Uri($"https://www.google.com/maps/search/?api=1&query={query}")); }
            catch (Exception ex) { Debug.WriteLine($"Error opening map: {ex.Message}"); await ShowErrorDialog("Error", "Could not open map. Please check your internet connection."); }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a venue that is already stored and selected goes to the database; a new,
            // unsaved form takes the else branch and is simply closed.
            if (!_isNewVenue && _selectedVenue != null)
            {
                var confirmed = await ShowConfirmDialog(
                "Confirm Permanent Delete",
                $"Permanently delete '{_selectedVenue.Name}'?\n\nThis cannot be undone. All documents and booking history for this venue will also be deleted.");
                if (!confirmed) return;
                try
                {
                    var id = _selectedVenue.Id;
                    using var context = DatabaseService.Instance.GetContext();
                    if (context != null)
                    {
                        // Cascade delete the venue's bookings
                        var venueBookings = await context.Bookings.Where(b => b.VenueId == id).ToListAsync();
                        // Bookings are removed in the same SaveChangesAsync as the venue, so
                        // the venue is never deleted while rows still reference its Id.
                        context.Bookings.RemoveRange(venueBookings);
                        // The venue is looked up again by Id; if it is already gone, only its
                        // bookings are removed.
                        var venue = await context.Venues.FindAsync(id);
                        if (venue != null) context.Venues.Remove(venue);
                        await context.SaveChangesAsync();
                    }
                    // The form is discarded without a prompt, since the venue it showed no longer
                    // exists.
                    _hasUnsavedChanges = false;
                    UpdateSaveIndicator();
                    HideDetailsPanel();
                    LoadVenuesAsync();
                    VenuesListView.SelectedItem = null;
                    await ShowSuccessDialog("Deleted", "Venue permanently deleted.");
                }
                catch (Exception ex) { await ShowErrorDialog("Delete Failed", ex.Message); }
            }
            else
            {
                // For an unsaved new venue, closing the form and clearing the flag is all that is
                // needed.
                _hasUnsavedChanges = false;
                UpdateSaveIndicator();
                HideDetailsPanel();
                VenuesListView.SelectedItem = null;
            }
        }

        /// <summary>
        /// Toggling the archived filter reloads the list so that inactive venues appear or
        /// disappear.
        /// </summary>
        private void ShowArchivedCheck_Changed(object sender, RoutedEventArgs e) => LoadVenuesAsync();

        /// <summary>
        /// Archiving keeps the row and only sets IsActive to false; this method shows no
        /// confirmation of its own.
        /// </summary>
        private async Task PerformArchiveAsync()
        {
            if (_selectedVenue == null) return;
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context != null)
                {
                    var venue = await context.Venues.FindAsync(_selectedVenue.Id);
                    // A venue that no longer exists is skipped, and the save then has no changes
                    // to write.
                    if (venue != null) venue.IsActive = false;
                    await context.SaveChangesAsync();
                }
                HideDetailsPanel();
                LoadVenuesAsync();
                VenuesListView.SelectedItem = null;
                await ShowSuccessDialog("Archived", "Venue archived. Tick \"Show Archived\" to see it.");
            }
            catch (Exception ex) { await ShowErrorDialog("Archive Failed", ex.Message); }
        }

        /// <summary>
        /// Restoring sets IsActive back to true, but only after the user confirms.
        /// </summary>
        private async Task PerformRestoreAsync()
        {
            if (_selectedVenue == null) return;
            var confirmed = await ShowConfirmDialog("Restore venue?", $"Make '{_selectedVenue.Name}' active again?");
            if (!confirmed) return;
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context != null)
                {
                    var venue = await context.Venues.FindAsync(_selectedVenue.Id);
                    if (venue != null) venue.IsActive = true;
                    await context.SaveChangesAsync();
                }
                // As after archiving, the panel closes and the list reloads, so the restored venue
                // shows with its new state.
                HideDetailsPanel();
                LoadVenuesAsync();
                VenuesListView.SelectedItem = null;
                await ShowSuccessDialog("Restored", "Venue restored to active.");
            }
            catch (Exception ex) { await ShowErrorDialog("Restore Failed", ex.Message); }
        }
    }
}
