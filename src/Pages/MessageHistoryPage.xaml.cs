/*
 * Shows a read-only list of logged messages. The constructor starts an async load that reads every
 * MessageLog row, newest SentDate first, into _allMessages. ApplyFilter then builds display rows
 * from that cache. Each edit in the search box runs ApplyFilter again over the cache without
 * querying the database. It matches the text case-insensitively against name, number, type, status
 * and body. Every run binds a new list of MessageRow objects, each holding preformatted text and a
 * status brush.
 */
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace CyroTec.Pages;

/// <summary>
/// The SMS and WhatsApp messages TwilioService has logged, newest first.
/// </summary>
public sealed partial class MessageHistoryPage : Page
{
    /// <summary>
    /// Holds every message from the last load, newest first. The subtitle and the empty text
    /// compare their counts against this list.
    /// </summary>
    private List<MessageLog> _allMessages = new();

    public MessageHistoryPage()
    {
        InitializeComponent();
        // LoadData is async void, so the constructor returns before the query finishes, and the
        // loading panel stays up until it does.
        LoadData();
    }

    // ===== DATA =====
    private async void LoadData()
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;

            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            _allMessages = await context.MessageLogs
                .OrderByDescending(m => m.SentDate)
                .ToListAsync();

            // Uses the current search box text, so a search typed while loading still filters the
            // fresh list.
            ApplyFilter(SearchBox.Text ?? string.Empty);

            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // On failure the content panel is shown anyway, with whatever rows it already had, and
            // the exception text appears in a dialog.
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Visible;
            await ShowDialog("Load Failed", ex.Message);
        }
    }

    private void ApplyFilter(string search)
    {
        IEnumerable<MessageLog> filtered = _allMessages;
        // A blank or whitespace-only search keeps everything. Otherwise a message stays if any
        // field contains the text. The number is checked both raw and as PhoneHelper formats it,
        // so either form of a typed number can match.
        if (!string.IsNullOrWhiteSpace(search))
        {
            filtered = filtered.Where(m =>
                m.ToName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                m.ToNumber.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                PhoneHelper.FormatForDisplay(m.ToNumber).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                m.MessageType.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                m.Status.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) ||
                m.Body.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // The three brushes are created once per call and shared by every row that call builds.
        var failedBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 211, 47, 47));
        var sentBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 76, 175, 80));
        var queuedBrush = new SolidColorBrush(Colors.Gray);

        // The status selects the brush: Failed and Undelivered use failedBrush, Sent and Delivered
        // use sentBrush, and any other status uses queuedBrush.
        var rows = filtered.Select(m => new MessageRow
        {
            SentDate = m.SentDate.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture),
            ToName = m.ToName,
            ToNumber = PhoneHelper.FormatForDisplay(m.ToNumber),
            Channel = m.Channel.ToString(),
            MessageType = m.MessageType,
            Status = m.Status.ToString(),
            StatusBackground = m.Status switch
            {
                MessageStatus.Failed or MessageStatus.Undelivered => failedBrush,
                MessageStatus.Sent or MessageStatus.Delivered => sentBrush,
                _ => queuedBrush
            },
            ErrorMessage = m.ErrorMessage,
            ErrorVisibility = string.IsNullOrWhiteSpace(m.ErrorMessage) ? Visibility.Collapsed : Visibility.Visible,
            Body = m.Body
        }).ToList();

        MessagesListView.ItemsSource = rows;
        // Shows "5 messages" or "1 message" when nothing is filtered out, and "2 of 5 messages"
        // otherwise.
        SubtitleText.Text = rows.Count == _allMessages.Count
            ? $"{rows.Count} message{(rows.Count == 1 ? "" : "s")}"
            : $"{rows.Count} of {_allMessages.Count} messages";
        // Only an empty log shows the empty text. A search that matches nothing leaves the list
        // blank with the text hidden.
        EmptyText.Visibility = _allMessages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        ApplyFilter(sender.Text ?? string.Empty);
    }

    private void FocusSearchAccelerator_Invoked(
        Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        SearchBox.Focus(FocusState.Programmatic);
        // Marking the accelerator handled stops the key press from being processed any further.
        args.Handled = true;
    }

    // ===== DIALOGS =====
    private async Task ShowDialog(string title, string message)
    {
        // ContentDialog in WinUI needs a XamlRoot before it can show, and XamlRootHelper supplies
        // it for this page.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = XamlRootHelper.Get(this)
        };
        await dialog.ShowAsync();
    }

    // ===== NON-XAML TYPES =====
    private sealed class MessageRow
    {
        /// <summary>
        /// ApplyFilter sets every property in its projection, so these defaults apply only to a row
        /// built without them.
        /// </summary>
        public string SentDate { get; init; } = string.Empty;
        public string ToName { get; init; } = string.Empty;
        public string ToNumber { get; init; } = string.Empty;
        public string Channel { get; init; } = string.Empty;
        public string MessageType { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public SolidColorBrush StatusBackground { get; init; } = new(Colors.Gray);
        public string ErrorMessage { get; init; } = string.Empty;
        public Visibility ErrorVisibility { get; init; }
        public string Body { get; init; } = string.Empty;
    }
}
