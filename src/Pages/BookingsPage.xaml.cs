/*
 * Loads active bands, active venues and all bookings from a database context and binds them to the
 * page's combo boxes and list view. Construction wires the three price boxes and dirty tracking
 * before starting the load. The load fills the band and venue lists before it requests the
 * bookings. Two static flags let other code ask, once, for a blank new-booking form or for a given
 * booking to be selected on the next load, and each is reset as soon as it is read.
 */
using CyroTec.Data;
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
using TimeSpan = System.TimeSpan;

namespace CyroTec.Pages
{
    public sealed partial class BookingsPage : Page
    {
        /// <summary>
        /// Cached lists are replaced whole on each load, and _allBookings and _allVenues are bound
        /// directly as item sources.
        /// </summary>
        private List<Booking> _allBookings = new();
        private List<Band> _allBands = new();
        private List<Venue> _allVenues = new();
        private Booking? _selectedBooking;
        private bool _isNewBooking;
        private bool _suppressCommissionEvents = false;
        private bool _hasUnsavedChanges = false;
        private bool _suppressDirtyTracking = false;

        private BookingStatus? _originalStatus;

        internal static bool OpenNewOnNextLoad { get; set; }
        internal static int? SelectBookingIdOnNextLoad { get; set; }

        private List<SessionRow> _currentSessions = new();

        public BookingsPage()
        {
            this.InitializeComponent();
            WirePriceBox(TicketPriceBox);
            WirePriceBox(MemberPriceBox);
            WirePriceBox(ConcessionPriceBox);
            WireDirtyTracking();
            LoadData();
        }

        /// <summary>
        /// Because this is async void, the constructor gets control back at the first await, and
        /// exceptions are caught here and shown in a dialog instead of reaching the caller.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                ContentGrid.Visibility = Visibility.Collapsed;

                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                _allBands = await context.Bands.Where(b => b.IsActive).OrderBy(b => b.Name).ToListAsync();
                _allVenues = await context.Venues.Where(v => v.IsActive).OrderBy(v => v.Name).ToListAsync();

                VenueComboBox.ItemsSource = _allVenues;
                RefreshBandComboBox(null, false);

                LoadBookings();

                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;

                if (OpenNewOnNextLoad)
                {
                    // The flag is cleared before the form opens, so a later load of the page shows
                    // the list instead of opening another blank form.
                    OpenNewOnNextLoad = false;
                    _isNewBooking = true;
                    _selectedBooking = null;
                    BookingsListView.SelectedItem = null;
                    ClearForm();
                    ShowDetailsPanel();
                    EventNameTextBox.Focus(FocusState.Programmatic);
                }
            }
            catch (Exception ex)
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;
                await ShowErrorDialog("Failed to load data", ex.Message);
            }
        }

        private async void LoadBookings()
        {
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                // Band, Venue and Sessions are loaded eagerly because the context is disposed when
                // the method ends, and the newest event dates come first.
                _allBookings = await context.Bookings
                    .Include(b => b.Band)
                    .Include(b => b.Venue)
                    .Include(b => b.Sessions)
                    .OrderByDescending(b => b.EventDate)
                    .ToListAsync();

                BookingsListView.ItemsSource = _allBookings;
                if (ListCountText != null)
                {
                    var count = _allBookings.Count;
                    // Pluralises the label, so a count of 1 gives "1 booking" and a count of 0 or
                    // 3 gives "0 bookings" or "3 bookings".
                    ListCountText.Text = $"{count} booking{(count == 1 ? "" : "s")}";
                }

                if (SelectBookingIdOnNextLoad is int targetId)
                {
                    // The request is used up even when no booking has that id, and in that case
                    // the current selection is left as it was.
                    SelectBookingIdOnNextLoad = null;
                    var match = _allBookings.FirstOrDefault(b => b.Id == targetId);
                    if (match != null)
                        BookingsListView.SelectedItem = match;
                }
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Failed to load bookings", ex.Message);
            }
        }
    }
}
