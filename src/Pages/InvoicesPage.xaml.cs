/*
 * Shows bookings as invoices, and from that list the user can assign invoice numbers, export or
 * email a PDF and record whether the invoice was sent. LoadBookings reads every booking, with its
 * band, venue and sub-agents, into _allBookings. ApplyFilter narrows that list into the ListView,
 * and a selection stores the booking in _selectedBooking and fills the details panel through
 * ShowDetails. Each write opens a short-lived database context and finds the row by Id. After
 * saving, it either updates the cached booking and calls ApplyFilter, or reloads everything.
 * _suppressToggle lets code move the sent switch without the confirmation handler reacting.
 */
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace CyroTec.Pages;

public sealed partial class InvoicesPage : Page
{
    /// <summary>
    /// Unfiltered bookings, newest event first, replaced as a whole on each load; ApplyFilter and
    /// the invoice-number picker both read from it.
    /// </summary>
    private List<Booking> _allBookings = new();
    /// <summary>
    /// Booking shown in the details panel, which is the same object held in _allBookings. Writing
    /// to it after a save therefore also changes what ApplyFilter sees.
    /// </summary>
    private Booking? _selectedBooking;
    /// <summary>
    /// Raised around code that sets the sent switch, so that InvoiceSentCheckBox_Click returns at
    /// once instead of asking for confirmation.
    /// </summary>
    private bool _suppressToggle;

    public InvoicesPage()
    {
        InitializeComponent();
        // LoadBookings is async void, so the constructor returns before the data arrives; the
        // loading panel covers the wait.
        LoadBookings();
    }

    /// <summary>
    /// Called from the constructor and, without await, after an invoice number is generated. Its
    /// exceptions are caught here and shown in a dialog, because async void would otherwise let
    /// them escape.
    /// </summary>
    private async void LoadBookings()
    {
        try
        {
            // The content stays hidden until the query and the first filter pass have finished.
            LoadingPanel.Visibility = Visibility.Visible;
            ContentGrid.Visibility = Visibility.Collapsed;

            // The context is disposed when the method ends, but the loaded objects live on in
            // _allBookings; later edits open their own contexts.
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Band, venue and sub-agents are eager-loaded because search, ShowDetails and the
            // recipient line read them from the cached objects without going back to the database.
            _allBookings = await context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .Include(b => b.BookingSubAgents)
                    .ThenInclude(bs => bs.SubAgent)
                .OrderByDescending(b => b.EventDate)
                .ToListAsync();

            // Rebuilds the visible list from the new data using the current search text and filter
            // choice.
            ApplyFilter();
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
        }
		catch (Exception ex)
		{
			// On failure the content is shown again so the page does not stay stuck behind the
			// spinner; the list keeps whatever it held before.
			LoadingPanel.Visibility = Visibility.Collapsed;
			ContentGrid.Visibility = Visibility.Visible;
			
			await ShowErrorDialog("Failed to load bookings", ex.Message);
		}
    }

    /// <summary>
    /// Runs on each filter change, each search keystroke and after each save, always starting again
    /// from the full _allBookings list.
    /// </summary>
    private void ApplyFilter()
    {
        // Selection and text events can reach this method before the named controls exist, so it
        // does nothing until all three are set.
        if (SearchBox == null || FilterComboBox == null || InvoicesListView == null) 
            return;

        // Null text counts as empty, and trimming stops stray spaces from blocking matches.
        string searchText = SearchBox.Text?.Trim() ?? "";
        int filterIndex = FilterComboBox.SelectedIndex;

        // The chain is lazy, so nothing is evaluated until ToList at the end.
        var filtered = _allBookings.AsEnumerable();

        // Apply filter based on selection
        switch (filterIndex)
        {
            // Indices follow the order of the combo's items, so reordering those items changes
            // which filter each position applies.
            case 1: // Invoice Not Sent
                filtered = filtered.Where(b => !b.InvoiceSent);
                break;
            case 2: // Invoice Sent
                filtered = filtered.Where(b => b.InvoiceSent);
                break;
            // A subset of case 2: a booking that is sent and paid appears under cases 2 and 4, but
            // not under case 3.
            case 3: // Sent, awaiting payment
                filtered = filtered.Where(b => b.InvoiceSent && !b.VenuePaidArtiste);
                break;
            case 4: // Payment Received
                filtered = filtered.Where(b => b.VenuePaidArtiste);
                break;
            // Also covers -1, so with no selection nothing is filtered.
            default: // All Invoices (index 0)
                break;
        }

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Case-insensitive substring match on four fields, where null fields become empty and
            // never match. "jazz" matches an event "Jazz Night" or a band "The Jazz Trio".
            filtered = filtered.Where(b =>
                (b.EventName ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (b.Band?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (b.Venue?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (b.InvoiceNumber ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase)
            );
        }

        // The query is materialised into a new list so the view binds to a fixed snapshot rather
        // than a deferred query.
        InvoicesListView.ItemsSource = filtered.ToList();
    }

    /// <summary>
    /// A null or non-Booking selection changes nothing here; clearing the details is left to
    /// HideDetails.
    /// </summary>
    private void InvoicesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (InvoicesListView.SelectedItem is Booking booking)
        {
            _selectedBooking = booking;
            ShowDetails(booking);
            // Export is enabled even without an invoice number, and its handler checks for one.
            // Mark Sent is enabled only while the invoice is unsent, and Email only when a number
            // exists.
            ExportPdfButton.IsEnabled = true;
            MarkSentButton.IsEnabled = !booking.InvoiceSent;
            EmailInvoiceButton.IsEnabled = !string.IsNullOrWhiteSpace(booking.InvoiceNumber);
        }
    }

    /// <summary>Narrow (&lt;900px): list hidden while details are shown, DetailsScrollViewer replaces it.</summary>
    private bool IsNarrowMode()
    {
        // A missing window counts as wide mode.
        var win = ((App)Application.Current).Window;
        // The threshold is strict: a width of 900 is wide, while 899.5 is narrow.
        return win != null && win.Bounds.Width < 900;
    }

    /// <summary>Clears selection and restores the list in narrow mode; resets panel visibility in wide mode.</summary>
    private void HideDetails()
    {
        // The wide layout keeps both columns and only swaps the detail contents for the empty
        // placeholder.
        EmptyState.Visibility          = Visibility.Visible;
        DetailsScrollViewer.Visibility = Visibility.Collapsed;
        ActionBar.Visibility           = Visibility.Collapsed;

        if (IsNarrowMode())
        {
            MasterPanel.Visibility  = Visibility.Visible;
            MasterColumn.Width      = new GridLength(1, GridUnitType.Star);
            DetailPanel.Visibility  = Visibility.Collapsed;
            DetailColumn.Width      = new GridLength(0);
            MasterPanel.Margin      = new Thickness(0);
            BackToListButton.Visibility = Visibility.Collapsed;
        }

        // With nothing selected, every action is turned off until the next selection turns them on
        // again.
        ExportPdfButton.IsEnabled  = false;
        MarkSentButton.IsEnabled   = false;
        EmailInvoiceButton.IsEnabled = false;
    }

    private void BackToListButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection fires SelectionChanged with null, which does nothing, so
        // HideDetails performs the reset.
        InvoicesListView.SelectedItem = null;
        _selectedBooking = null;
        HideDetails();
    }

    /// <summary>
    /// Fills the panel only from the cached booking, with no database access, so it shows whatever
    /// the last load or in-memory sync left there.
    /// </summary>
    private void ShowDetails(Booking booking)
    {
        EmptyState.Visibility          = Visibility.Collapsed;
        DetailsScrollViewer.Visibility = Visibility.Visible;
        ActionBar.Visibility           = Visibility.Visible;

        // The narrow layout collapses the list column to zero width and gives the details the
        // whole width, and HideDetails reverses it.
        if (IsNarrowMode())
        {
            MasterPanel.Visibility    = Visibility.Collapsed;
            MasterColumn.Width        = new GridLength(0);
            DetailPanel.Visibility    = Visibility.Visible;
            DetailColumn.Width        = new GridLength(1, GridUnitType.Star);
            DetailPanel.Margin        = new Thickness(0);
            BackToListButton.Visibility = Visibility.Visible;
        }

        // 1. Top Header Information
        InvoiceNumberTextBox.Text = booking.InvoiceNumber;
        // The raw enum name is shown, and its colour comes from GetStatusBrush.
        BookingStatusText.Text = booking.Status.ToString();
        BookingStatusText.Foreground = GetStatusBrush(booking.Status);

        // 2. Event Details
        EventNameText.Text = booking.EventName;
        BandVenueText.Text = $"{booking.Band?.Name ?? "Unknown Band"} @ {booking.Venue?.Name ?? "Unknown Venue"}";
        // The invariant culture keeps day and month names in English whatever the system locale
        // is.
        EventDateText.Text = booking.EventDate.ToString("dddd dd MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

        // 3. Commission Details & Fee Status
        decimal commAmount = booking.CommissionAmount;
        bool hasSubAgent = booking.HasSubAgent;
        // A flat commission above zero is labelled as a flat fee; otherwise the percentage is
        // shown to one decimal place. With no flat fee, a 12.5 percent rate and an amount of 150,
        // this gives "£150.00 (12.5%)".
        string commText = booking.CommissionFlat > 0
            ? $"£{commAmount:N2} (Flat fee)"
            : $"£{commAmount:N2} ({booking.CommissionPercent:N1}%)";

        AgreedFeeText.Text = $"£{booking.AgreedFee:N2}";
        CommissionText.Text = commText;

        // Accent colour brushes
        var orangeBrush      = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["InvoicesBrush"];
        // The accent brush cast throws if the resource is missing. The card background falls back
        // to a faint translucent grey when its theme resource is absent.
        var cardBgBrush      = Application.Current.Resources.ContainsKey("CardBackgroundFillColorSecondaryBrush")
                                ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorSecondaryBrush"]
                                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(15, 128, 128, 128));

        // The row that is emphasised depends on the sub-agent. With one, the fee row is
        // highlighted and its badge follows VenuePaidArtiste; without one, the commission row is
        // highlighted and its badge follows CommissionPaid.
        if (hasSubAgent)
        {
            // Sub-agent involved - Performance Fee is the focus, commission is reference only
            FeeLabel.Text                  = "Agreed Performance Fee";
            FeeLabel.FontWeight            = FontWeights.SemiBold;
            AgreedFeeText.FontWeight       = FontWeights.SemiBold;
            AgreedFeeText.Foreground       = orangeBrush;
            FeeRow.Background              = cardBgBrush;
            FeeStatusBadge.Visibility      = Visibility.Visible;
            FeeStatusBadge.Text            = booking.VenuePaidArtiste ? "PAID" : "DUE";
            FeeStatusBadge.Foreground      = booking.VenuePaidArtiste
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Green)
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed);

            CommissionLabel.Text           = "Agent Commission";
            CommissionLabel.FontWeight     = FontWeights.Normal;
            CommissionText.FontWeight      = FontWeights.Normal;
            // Because the same controls are reused for every selection, each branch undoes every
            // property the other branch sets. ClearValue restores the styled foreground rather
            // than forcing a colour.
            CommissionText.ClearValue(TextBlock.ForegroundProperty);
            CommissionRow.Background       = null;
            CommissionStatusBadge.Visibility = Visibility.Collapsed;
        }
        else
        {
            // No sub-agent - Agent Commission is the focus
            FeeLabel.Text                  = "Agreed Performance Fee (for reference)";
            FeeLabel.FontWeight            = FontWeights.Normal;
            AgreedFeeText.FontWeight       = FontWeights.Normal;
            // Same reset as in the other branch: the orange set for an earlier booking without a
            // sub-agent must not carry over.
            AgreedFeeText.ClearValue(TextBlock.ForegroundProperty);
            FeeRow.Background              = null;
            FeeStatusBadge.Visibility      = Visibility.Collapsed;

            CommissionLabel.Text           = "Agent Commission Due";
            CommissionLabel.FontWeight     = FontWeights.SemiBold;
            CommissionText.FontWeight      = FontWeights.SemiBold;
            CommissionText.Foreground      = orangeBrush;
            CommissionRow.Background       = cardBgBrush;
            CommissionStatusBadge.Visibility = Visibility.Visible;
            CommissionStatusBadge.Text       = booking.CommissionPaid ? "PAID" : "OUTSTANDING";
            CommissionStatusBadge.Foreground = booking.CommissionPaid
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Green)
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
        }

        // 4. Invoice Recipient
        if (hasSubAgent)
        {
            // Only the first sub-agent is named. An empty link list falls back to "Sub-Agent".
            string agentName = booking.BookingSubAgents.FirstOrDefault()?.SubAgent?.Name ?? "Sub-Agent";
            // The invoice goes to the venue when a sub-agent is involved and to the band
            // otherwise, the same split the email handler uses to pick an address.
            InvoiceRecipientText.Text = $"To: {booking.Venue?.Name ?? "Venue"}  (via {agentName})";
        }
        else
        {
            InvoiceRecipientText.Text = $"To: {booking.Band?.Name ?? "Artiste"}";
        }

        // 5. Sent Status
        _suppressToggle = true;
        // Set inside the suppress flag so that loading a booking never triggers the
        // confirm-and-save path.
        InvoiceSentCheckBox.IsOn = booking.InvoiceSent;
        _suppressToggle = false;
        // The date line appears only when the invoice is marked sent and a date is stored.
        if (booking.InvoiceSent && booking.InvoiceSentDate.HasValue)
        {
            InvoiceSentDateText.Text = $"Sent on {booking.InvoiceSentDate.Value:dd MMM yyyy}";
            InvoiceSentDateText.Visibility = Visibility.Visible;
        }
        else
        {
            InvoiceSentDateText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns a new brush on each call; any status not listed is shown grey.
    /// </summary>
    private Microsoft.UI.Xaml.Media.SolidColorBrush GetStatusBrush(BookingStatus status)
    {
        return status switch
        {
            BookingStatus.Confirmed  => new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Green),
            BookingStatus.Completed  => new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.SteelBlue),
            BookingStatus.Cancelled  => new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red),
            BookingStatus.Provisional => new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange),
            _ => new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray)
        };
    }

    private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each filter change rebuilds the list from the full set.
        ApplyFilter();
    }

    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
    {
        // Runs on every text change, so the list narrows as the user types.
        ApplyFilter();
    }

	/// <summary>
	/// Only assigns an invoice number; the sent status, the PDF and the email are left to the other
	/// actions.
	/// </summary>
	private async void GenerateInvoiceButton_Click(object sender, RoutedEventArgs e)
	{
		// 1. Filter to only confirmed or completed bookings that don't have an invoice number.
		var eligibleBookings = _allBookings
			.Where(b =>
				(b.Status == BookingStatus.Confirmed || b.Status == BookingStatus.Completed) &&
				string.IsNullOrWhiteSpace(b.InvoiceNumber))
			.OrderBy(b => b.EventDate)
			.ToList();

		// Eligible means Confirmed or Completed with a blank number, sorted oldest event first so
		// the earliest unbilled booking is preselected.
		if (eligibleBookings.Count == 0)
		{
			await ShowInfoDialog(
				"No Eligible Bookings",
				"All confirmed or completed bookings already have invoice numbers, or there are no confirmed/completed bookings yet.\n\n" +
				"To create an invoice, first confirm a booking in the Bookings section.");
			return;
		}

		// 2. Build the booking picker
		var bookingComboBox = new ComboBox
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			DisplayMemberPath = "EventName"
		};

		// Each item is an anonymous object whose EventName holds the combined display text. The
		// choice is mapped back by index, not by Id, so the item order must match
		// eligibleBookings.
		foreach (var booking in eligibleBookings)
		{
			bookingComboBox.Items.Add(new
			{
				booking.Id,
				EventName = $"{booking.EventName} - {booking.Band?.Name} @ {booking.Venue?.Name} ({booking.EventDate:dd MMM yyyy})"
			});
		}

		// The list is never empty here, so index 0 always exists.
		bookingComboBox.SelectedIndex = 0;

		// 3. Suggest the next invoice number
		int nextNumber = _allBookings.Count(b => !string.IsNullOrWhiteSpace(b.InvoiceNumber)) + 1;
		// The suggestion counts the loaded bookings that already have numbers and adds one, padded
		// to at least three digits with the current year. Seven numbered bookings give a suffix of
		// 008, while 1234 gives 1235.
		string suggestedInvoice = $"INV-{DateTime.Now.Year}-{nextNumber:D3}";

		var invoiceNumberTextBox = new TextBox
		{
			Text = suggestedInvoice,
			PlaceholderText = "e.g., INV-2024-001",
			HorizontalAlignment = HorizontalAlignment.Stretch
		};

		var stackPanel = new StackPanel { Spacing = 12 };
		stackPanel.Children.Add(new TextBlock { Text = "Select Booking:" });
		stackPanel.Children.Add(bookingComboBox);
		stackPanel.Children.Add(new TextBlock { Text = "Invoice Number:" });
		stackPanel.Children.Add(invoiceNumberTextBox);

		var dialog = new ContentDialog
		{
			Title = "Generate Invoice",
			Content = stackPanel,
			PrimaryButtonText = "Generate",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary,
			XamlRoot = CyroTec.Helpers.XamlRootHelper.Get(this)
		};

		var result = await dialog.ShowAsync();
		// Cancelling or dismissing the dialog saves nothing.
		if (result != ContentDialogResult.Primary)
			return;

		// The check runs after the dialog has closed, so correcting the number means opening the
		// dialog again.
		if (string.IsNullOrWhiteSpace(invoiceNumberTextBox.Text))
		{
			await ShowErrorDialog("Validation Error", "Please enter an invoice number.");
			return;
		}

		// An index of -1 means nothing is picked.
		var selectedIndex = bookingComboBox.SelectedIndex;
		if (selectedIndex < 0 || selectedIndex >= eligibleBookings.Count)
			return;

		// Only the Id and the event name are used from the cached booking; the write goes to a
		// freshly found row.
		var selectedBooking = eligibleBookings[selectedIndex];

		try
		{
			using var context = DatabaseService.Instance.GetContext();
			if (context == null) return;

			var booking = await context.Bookings.FindAsync(selectedBooking.Id);
			if (booking == null) return;

			// 4. Save invoice number only — sent status is set separately by user action
			booking.InvoiceNumber = invoiceNumberTextBox.Text.Trim();
			// Only InvoiceNumber changes on this row, and the stored value is the trimmed text.
			await context.SaveChangesAsync();

			// Not awaited, so the reload runs while the success dialog is showing; it replaces
			// _allBookings with new objects.
			LoadBookings();

			await ShowSuccessDialog("Invoice Number Assigned",
				$"Invoice {booking.InvoiceNumber} has been assigned to '{selectedBooking.EventName}'.\n\n" +
				"Select it from the list and click 'Export PDF' to generate the PDF file.");
		}
		catch (Exception ex)
		{
			await ShowErrorDialog("Error", ex.Message);
		}
	}

	/// <summary>
	/// Builds the PDF from a fresh database read rather than the cached booking, so it reflects the
	/// stored values.
	/// </summary>
	private async void ExportPdfButton_Click(object sender, RoutedEventArgs e)
	{
		if (_selectedBooking == null) return;

		// The invoice number is required because both the file name and the PDF depend on it.
		if (string.IsNullOrWhiteSpace(_selectedBooking.InvoiceNumber))
		{
			await ShowErrorDialog(
				"No Invoice Number",
				"Please assign an invoice number before exporting.\n\n" +
				"Type an invoice number in the field above (it saves automatically), or use 'Generate Invoice'.");
			return;
		}

		var savePicker = new Windows.Storage.Pickers.FileSavePicker();

		// Initialize with window handle
		var window = ((App)Application.Current).Window;
		// In a desktop WinUI app the picker must be tied to the window handle before it is shown.
		var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
		WinRT.Interop.InitializeWithWindow.Initialize(savePicker, hwnd);

		// Set options
		savePicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
		savePicker.FileTypeChoices.Add("PDF Document", new List<string>() { ".pdf" });
		// The name is "Invoice_" plus the number and the event date as yyyyMMdd; the picker adds
		// the .pdf extension from FileTypeChoices.
		savePicker.SuggestedFileName = $"Invoice_{_selectedBooking.InvoiceNumber}_{_selectedBooking.EventDate:yyyyMMdd}";

		// Returns null when the user cancels, in which case nothing happens.
		var file = await savePicker.PickSaveFileAsync();

		if (file != null)
		{
			try
			{
				using var context = DatabaseService.Instance.GetContext();
				if (context == null) return;

				// Reloads the related band, venue and sub-agents so the PDF generator has
				// everything it reads.
				var booking = await context.Bookings
					.Include(b => b.Band)
					.Include(b => b.Venue)
					.Include(b => b.BookingSubAgents)
						.ThenInclude(bs => bs.SubAgent)
					.FirstOrDefaultAsync(b => b.Id == _selectedBooking.Id);

				// Generation is called synchronously on this thread, and its exceptions land in
				// the catch below.
				if (booking != null)
				{
					// Generate PDF at the chosen location
					PdfService.Instance.GenerateInvoiceTo(booking, file.Path);

					// The folder opens only after the success dialog has been dismissed.
					await ShowSuccessDialog("PDF Exported", $"Invoice saved to:\n{file.Path}");

					// Open folder containing the file
					var folder = Path.GetDirectoryName(file.Path);
					// Path.GetDirectoryName returns null for a root path; in that case no folder
					// is opened.
					if (folder != null)
						await Windows.System.Launcher.LaunchFolderPathAsync(folder);
				}
			}
			catch (Exception ex)
			{
				await ShowErrorDialog("PDF Export Failed", ex.Message);
			}
		}
	}

	/// <summary>
	/// Unlike the switch, this button saves at once without asking for confirmation.
	/// </summary>
	private async void MarkSentButton_Click(object sender, RoutedEventArgs e)
	{
		if (_selectedBooking == null) return;
		await SetInvoiceSentAsync(_selectedBooking, true);
	}

	/// <summary>
	/// The checks run in order (email settings, then invoice number, then recipient address), so
	/// the first one that is missing is the one reported.
	/// </summary>
	private async void EmailInvoiceButton_Click(object sender, RoutedEventArgs e)
	{
		if (_selectedBooking == null) return;

		// Checked before the database is touched, so a missing email setup costs no query.
		if (!EmailService.Instance.IsConfigured())
		{
			await ShowErrorDialog("Email Not Configured",
				"Please configure your SMTP email settings first.\n\n" +
				"Go to Settings (gear icon in the navigation).");
			return;
		}

		if (string.IsNullOrWhiteSpace(_selectedBooking.InvoiceNumber))
		{
			await ShowErrorDialog("No Invoice Number",
				"Please assign an invoice number before emailing.\n\n" +
				"Use 'Generate Invoice' or edit the Invoice Number field.");
			return;
		}

		try
		{
			using var context = DatabaseService.Instance.GetContext();
			if (context == null) return;

			// A fresh read with relations supplies the recipient details and the PDF contents.
			var booking = await context.Bookings
				.Include(b => b.Band)
				.Include(b => b.Venue)
				.Include(b => b.BookingSubAgents)
					.ThenInclude(bs => bs.SubAgent)
				.FirstOrDefaultAsync(b => b.Id == _selectedBooking.Id);

			if (booking == null) return;

			bool hasSubAgent = booking.HasSubAgent;
			// The recipient follows the same rule as ShowDetails: the venue when a sub-agent is
			// involved, otherwise the band.
			string? recipientEmail = hasSubAgent
				? booking.Venue?.Email
				: booking.Band?.Email;

			string recipientName = hasSubAgent
				? (booking.Venue?.Name ?? "Venue")
				: (booking.Band?.Name ?? "Artiste");

			if (string.IsNullOrWhiteSpace(recipientEmail))
			{
				string recipientType = hasSubAgent ? "venue" : "artiste";
				string recipientLibrary = hasSubAgent ? "Venues" : "Artistes";
				// Capitalises the type for the title, so "venue" gives "No Venue Email" and
				// "artiste" gives "No Artiste Email".
				await ShowErrorDialog($"No {char.ToUpper(recipientType[0])}{recipientType.Substring(1)} Email",
					$"The selected {recipientType} does not have an email address.\n\n" +
					$"Please add one in the {recipientLibrary} section first.");
				return;
			}

			var dialog = new ContentDialog
			{
				Title = "Email Invoice",
				Content = $"Send invoice {booking.InvoiceNumber} to {recipientName} ({recipientEmail}) with PDF attached?",
				PrimaryButtonText = "Send",
				CloseButtonText = "Cancel",
				DefaultButton = ContentDialogButton.Primary,
				XamlRoot = CyroTec.Helpers.XamlRootHelper.Get(this)
			};

			var result = await dialog.ShowAsync();
			if (result != ContentDialogResult.Primary) return;

			// Generate PDF
			string pdfPath = Path.Combine(Path.GetTempPath(),
				$"Invoice_{booking.InvoiceNumber}_{booking.EventDate:yyyyMMdd}.pdf");
			// The PDF is written to the temp folder only as an attachment. If sending throws, the
			// catch runs and the booking is not marked sent. After a successful send, the cached
			// _selectedBooking is marked so the list and details update. A failure to delete the
			// temp file is ignored because the email has already gone.
			PdfService.Instance.GenerateInvoiceTo(booking, pdfPath);

			// Send email
			await EmailService.Instance.SendInvoiceEmailAsync(booking, pdfPath);

			// Mark as sent
			await SetInvoiceSentAsync(_selectedBooking, true);

			// Clean up temp file
			try { File.Delete(pdfPath); } catch { }

			// Reports the address the email was sent to and confirms that the sent flag was saved.
			await ShowSuccessDialog("Invoice Emailed",
				$"Invoice {booking.InvoiceNumber} has been emailed to {recipientName} ({recipientEmail}) with PDF attached.\n\n" +
				"Booking marked as invoice sent.");
		}
		catch (Exception ex)
		{
			await ShowErrorDialog("Email Failed", ex.Message);
		}
	}

	/// <summary>Called when the "Invoice Sent" switch is toggled in details panel.</summary>
	private async void InvoiceSentCheckBox_Click(object sender, RoutedEventArgs e)
	{
		// Ignores changes made by code and changes made with nothing selected.
		if (_suppressToggle || _selectedBooking == null) return;
		// IsOn already holds the new position here, which is why the revert below sets the
		// opposite value.
		bool isSent = InvoiceSentCheckBox.IsOn;

		string message = isSent
			? "Mark this invoice as sent? This will record today's date."
			: "Mark this invoice as not sent? This will clear the sent date.";

		if (!await ConfirmAsync("Invoice Status", message))
		{
			// Revert the toggle without triggering the event again
			_suppressToggle = true;
			// Declining puts the switch back with the suppress flag raised, so the handler does
			// not run again.
			InvoiceSentCheckBox.IsOn = !isSent;
			_suppressToggle = false;
			return;
		}

		await SetInvoiceSentAsync(_selectedBooking, isSent);
	}

	/// <summary>Shared helper: persist InvoiceSent + InvoiceSentDate to database and refresh UI.</summary>
	private async Task SetInvoiceSentAsync(Booking booking, bool sent)
	{
		// Always called with the cached booking, so a successful save updates both the database
		// and the in-memory list; on failure neither changes.
		try
		{
			using var context = DatabaseService.Instance.GetContext();
			if (context == null) return;

			// A missing row or context leaves the cached booking and the UI unchanged.
			var dbBooking = await context.Bookings.FindAsync(booking.Id);
			if (dbBooking == null) return;

			dbBooking.InvoiceSent = sent;
			// Clearing the sent flag also clears the date, and marking it sent again stamps a new
			// current time.
			dbBooking.InvoiceSentDate = sent ? DateTime.Now : null;
			await context.SaveChangesAsync();

			// Keep in-memory object in sync
			booking.InvoiceSent = sent;
			// The date is copied from the saved entity so the cache matches exactly what was
			// stored.
			booking.InvoiceSentDate = dbBooking.InvoiceSentDate;

			// Update UI
			_suppressToggle = true;
			// Moving the switch inside the suppress flag keeps the Mark Sent button and email
			// paths from raising a confirmation.
			InvoiceSentCheckBox.IsOn = sent;
			_suppressToggle = false;
			// Mark Sent becomes available again once the invoice is set back to unsent.
			MarkSentButton.IsEnabled = !sent;
			if (sent)
			{
				InvoiceSentDateText.Text = $"Sent on {DateTime.Now:dd MMM yyyy}";
				InvoiceSentDateText.Visibility = Visibility.Visible;
			}
			else
			{
				InvoiceSentDateText.Visibility = Visibility.Collapsed;
			}

			// Refiltering moves the booking into or out of views such as "Invoice Not Sent".
			ApplyFilter();
		}
		catch (Exception ex)
		{
			await ShowErrorDialog("Update Failed", ex.Message);
		}
	}

	/// <summary>Saves the invoice number from the inline text box.</summary>
	private async void SaveInvoiceNumberButton_Click(object sender, RoutedEventArgs e)
	{
		// Saves the number typed into the detail field; the same field is what the export prompt
		// points users to.
		if (_selectedBooking == null) return;

		string invoiceNumber = InvoiceNumberTextBox.Text.Trim();

		// A null number compares as empty, so a blank box on an unnumbered booking skips the
		// database and only flashes the indicator.
		if (invoiceNumber == (_selectedBooking.InvoiceNumber ?? string.Empty))
		{
			FlashSavedIndicator();
			return;
		}

		try
		{
			using var context = DatabaseService.Instance.GetContext();
			if (context == null) return;

			var booking = await context.Bookings.FindAsync(_selectedBooking.Id);
			if (booking == null) return;

			// A blank box stores an empty string, which clears the number. The booking then counts
			// as eligible in the Generate Invoice picker again.
			booking.InvoiceNumber = invoiceNumber;
			await context.SaveChangesAsync();

			// Keep in-memory object in sync
			_selectedBooking.InvoiceNumber = invoiceNumber;

			// Enable/disable Email button based on whether number is present
			EmailInvoiceButton.IsEnabled = !string.IsNullOrWhiteSpace(invoiceNumber);

			// Refiltering lets a search by invoice number see the new value at once.
			ApplyFilter();
			FlashSavedIndicator();
		}
		catch (Exception ex)
		{
			await ShowErrorDialog("Save Failed", ex.Message);
		}
	}

	/// <summary>Briefly shows the "Saved!" indicator then hides it.</summary>
	private async void FlashSavedIndicator()
	{
		// The indicator is checked for null both before and after the delay.
		if (InvoiceNumberSavedText == null) return;
		InvoiceNumberSavedText.Visibility = Visibility.Visible;
		// Each call hides the indicator two seconds after that call started, even if a later call
		// showed it more recently.
		await Task.Delay(2000);
		if (InvoiceNumberSavedText != null)
			InvoiceNumberSavedText.Visibility = Visibility.Collapsed;
	}

	// Dialog helpers (using ContentDialog)

	private async Task ShowErrorDialog(string title, string message)
	{
		// The error, success and info helpers differ only in their callers' wording; each waits
		// until the user presses OK.
		var dialog = new ContentDialog
		{
			Title = title,
			Content = message,
			CloseButtonText = "OK",
			XamlRoot = CyroTec.Helpers.XamlRootHelper.Get(this)
		};
		await dialog.ShowAsync();
	}

	private async Task ShowSuccessDialog(string title, string message)
	{
		var dialog = new ContentDialog
		{
			Title = title,
			Content = message,
			CloseButtonText = "OK",
			XamlRoot = CyroTec.Helpers.XamlRootHelper.Get(this)
		};
		await dialog.ShowAsync();
	}

	private async Task ShowInfoDialog(string title, string message)
	{
		var dialog = new ContentDialog
		{
			Title = title,
			Content = message,
			CloseButtonText = "OK",
			XamlRoot = CyroTec.Helpers.XamlRootHelper.Get(this)
		};
		await dialog.ShowAsync();
	}

	private async Task<bool> ConfirmAsync(string title, string message)
	{
		// Unlike the other dialogs, this one takes this.XamlRoot directly. Its default button is
		// No, so pressing Enter declines.
		var dialog = new ContentDialog
		{
			Title = title,
			Content = message,
			PrimaryButtonText = "Yes",
			CloseButtonText = "No",
			DefaultButton = ContentDialogButton.Close,
			XamlRoot = this.XamlRoot
		};

		var result = await dialog.ShowAsync();
		return result == ContentDialogResult.Primary;
	}

    private void NavPill_Click(object sender, RoutedEventArgs e)
    {
        // Only toggle buttons whose Tag is a string navigate; any other sender is ignored.
        if (sender is Microsoft.UI.Xaml.Controls.Primitives.ToggleButton btn && btn.Tag is string tag)
            MainWindow.NavigateToTag(this, tag);
    }

    // Keyboard accelerators
    private void FocusSearchAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marking the event handled stops the key from reaching other handlers.
        SearchBox.Focus(FocusState.Programmatic);
        args.Handled = true;
    }
    private void BackToListAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Acts only while details are visible; otherwise the key is left unhandled for other
        // listeners.
        if (DetailsScrollViewer.Visibility == Visibility.Visible)
        {
            BackToListButton_Click(this, new RoutedEventArgs());
            args.Handled = true;
        }
    }
}
