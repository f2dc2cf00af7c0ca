/*
 * Lets the user choose an audience (bands on the mailing list, venues on the CC list, or both),
 * write a subject and plain-text message, preview it, and send the same HTML email to each
 * recipient in turn, with progress and a stop button. It also loads, saves and deletes named
 * templates. When the page loads, it counts recipients and then loads templates. The count sets
 * _validRecipientCount, which UpdateSendButtonState combines with the two text boxes to enable or
 * disable Send. Send queries the recipients again, asks for confirmation, then runs SendAllAsync
 * under a CancellationTokenSource that the Stop button cancels. Every database operation here
 * opens its own context from DatabaseService inside a using declaration.
 */
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyroTec.Pages
{
    public sealed partial class MailingListPage : Page
    {
        /// <summary>
        /// Set for the whole of SendAllAsync. While it is set, SendButton_Click returns at once and
        /// UpdateSendButtonState changes nothing, so editing the text during a send cannot
        /// re-enable Send.
        /// </summary>
        private bool _isSending;
        /// <summary>
        /// Number of flagged recipients with a non-blank email from the last successful count. It
        /// starts at 0, so Send stays disabled until the first count finishes.
        /// </summary>
        private int _validRecipientCount;
        /// <summary>
        /// Created for each confirmed send, cancelled by the Stop button, then disposed and set to
        /// null when SendAllAsync ends. While it is null, the Stop handler's null-conditional call
        /// does nothing.
        /// </summary>
        private CancellationTokenSource? _sendCts;

        public MailingListPage()
        {
            this.InitializeComponent();
            // The count runs before the template load, so the Send state is settled first. The
            // lambda runs when the page enters the visual tree, not inside the constructor.
            this.Loaded += async (_, _) =>
            {
                await UpdateRecipientCountAsync();
                await LoadTemplatesAsync();
            };
        }

        // Update the recipient count when the audience selection changes
        private async void AudienceRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Guard against the Checked event firing during InitializeComponent
            // before the rest of the page has been constructed.
            if (RecipientCountText == null)
                return;

            // Each audience change queries the database again. Counts can overlap when the user
            // switches quickly, and whichever finishes last sets the text and the stored count.
            await UpdateRecipientCountAsync();
        }

        /// <summary>
        /// Band rows are included for Artistes or Both, and venue rows for Venues or Both. For
        /// example, with Both selected, three bands with emails, one band without and two venues
        /// with emails give "5 recipients will receive this email." followed by "1 will be
        /// skipped".
        /// </summary>
        private async Task UpdateRecipientCountAsync()
        {
            try
            {
                // The loading panel replaces the content during the query, and both the success
                // path and the catch path restore it.
                LoadingPanel.Visibility = Visibility.Visible;
                ContentScrollViewer.Visibility = Visibility.Collapsed;

                using var db = DatabaseService.Instance.GetContext();

                int withEmail = 0;
                int noEmail = 0;

                // Count artistes
                if (AudienceArtistesRadio.IsChecked == true || AudienceBothRadio.IsChecked == true)
                {
                    // Whole flagged rows are loaded and emails are checked in memory, so an email
                    // made only of whitespace counts as "no email".
                    var bands = await db.Bands.Where(b => b.OnMailingList).ToListAsync();
                    withEmail += bands.Count(b => !string.IsNullOrWhiteSpace(b.Email));
                    noEmail += bands.Count(b => string.IsNullOrWhiteSpace(b.Email));
                }

                // Count venues
                if (AudienceVenuesRadio.IsChecked == true || AudienceBothRadio.IsChecked == true)
                {
                    var venues = await db.Venues.Where(v => v.OnCCList).ToListAsync();
                    withEmail += venues.Count(v => !string.IsNullOrWhiteSpace(v.Email));
                    noEmail += venues.Count(v => string.IsNullOrWhiteSpace(v.Email));
                }

                // The singular form appears only when the count is exactly 1; a count of 0 reads
                // "0 recipients".
                string text = $"{withEmail} recipient{(withEmail == 1 ? "" : "s")} will receive this email.";
                if (noEmail > 0)
                    text += $"\n{noEmail} will be skipped (no email address on file).";

                RecipientCountText.Text = text;
                // Updated only on success. On an error the previous count stays and the Send state
                // is not recalculated.
                _validRecipientCount = withEmail;
                UpdateSendButtonState();

                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentScrollViewer.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentScrollViewer.Visibility = Visibility.Visible;
                // The error message takes the place of the count text, and the preview dialog
                // shows whatever is in this text block.
                RecipientCountText.Text = $"Error loading recipients: {ex.Message}";
            }
        }

        /// <summary>
        /// Both inputs must pass ValidateInputs first. The dialog shows the trimmed subject, the
        /// current count text and the raw message in a scroll area capped at 200 pixels.
        /// </summary>
        private async void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInputs())
                return;

            string previewHtml = BuildMailingHtml(MessageBox.Text.Trim());
            string previewSubject = SubjectBox.Text.Trim();

            // Build a readable text version as a fallback viewer since WebView2 is not directly inline in a dialog.
            var dialogContent = new StackPanel { Spacing = 12 };

            dialogContent.Children.Add(new TextBlock
            {
                Text = $"Subject: {previewSubject}",
                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
                TextWrapping = TextWrapping.Wrap
            });

            // Reuses the text already on screen instead of querying again, so it reflects the last
            // count, including any error text.
            dialogContent.Children.Add(new TextBlock
            {
                Text = RecipientCountText.Text,
                Style = (Style)Application.Current.Resources["BodyTextBlockStyle"],
                TextWrapping = TextWrapping.Wrap
            });

            dialogContent.Children.Add(new TextBlock
            {
                Text = "Message preview:",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
            });

            var scrollViewer = new ScrollViewer
            {
                MaxHeight = 200,
                Content = new TextBlock
                {
                    Text = MessageBox.Text.Trim(),
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["BodyTextBlockStyle"]
                }
            };
            dialogContent.Children.Add(scrollViewer);

            dialogContent.Children.Add(new TextBlock
            {
                Text = "The email will be wrapped in the standard NAM branded template with an unsubscribe note in the footer.",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                TextWrapping = TextWrapping.Wrap
            });

            // XamlRoot ties the dialog to this page's window; a WinUI ContentDialog needs it
            // before ShowAsync.
            var dialog = new ContentDialog
            {
                Title = "Email Preview",
                Content = dialogContent,
                CloseButtonText = "Close",
                XamlRoot = this.XamlRoot,
                DefaultButton = ContentDialogButton.Close
            };

            await dialog.ShowAsync();
        }

        /// <summary>
        /// Steps run in this order: re-entry guard, SMTP configuration check (offering a move to
        /// Settings), input validation, a fresh recipient query, confirmation, then the send.
        /// Recipients are queried here rather than taken from _validRecipientCount, so the list
        /// matches the database at the moment of the click.
        /// </summary>
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isSending)
                return;

            if (!EmailService.Instance.IsConfigured())
            {
                var goToSettings = new ContentDialog
                {
                    Title = "Email Not Configured",
                    Content = "SMTP settings have not been configured yet.\n\nWould you like to go to Settings now to enter your email server details?",
                    PrimaryButtonText = "Go to Settings",
                    CloseButtonText = "Cancel",
                    XamlRoot = this.XamlRoot,
                    DefaultButton = ContentDialogButton.Primary
                };
                var result = await goToSettings.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    // Frame is null when the page is not hosted in a Frame, and the
                    // null-conditional call then skips navigation.
                    Frame?.Navigate(typeof(SettingsPage));
                }
                return;
            }

            if (!ValidateInputs())
                return;

            var recipients = await GetRecipientsAsync();
            if (recipients.Count == 0)
            {
                await ShowDialogAsync("No Recipients", "There are no recipients with a valid email address in the selected audience.");
                return;
            }

            var confirm = new ContentDialog
            {
                Title = "Confirm Send",
                Content = $"This will send \"{SubjectBox.Text.Trim()}\" to {recipients.Count} recipient{(recipients.Count == 1 ? "" : "s")}.\n\nAre you sure you want to proceed?",
                PrimaryButtonText = "Send",
                CloseButtonText = "Cancel",
                XamlRoot = this.XamlRoot,
                DefaultButton = ContentDialogButton.Primary
            };

            var confirmResult = await confirm.ShowAsync();
            if (confirmResult != ContentDialogResult.Primary)
                return;

            // A new token source for each send, kept in a field so StopSendingButton_Click can
            // reach it.
            _sendCts = new CancellationTokenSource();
            await SendAllAsync(recipients, _sendCts.Token);
        }

        /// <summary>
        /// Sends one recipient at a time. Each failure is caught and counted, so one bad address
        /// does not end the run. Cancellation is checked before each send and during the 500 ms
        /// pause, but not during a send, so the email in progress always finishes.
        /// </summary>
        private async Task SendAllAsync(List<(string Email, string Name)> recipients, CancellationToken ct)
        {
            // Send and Preview stay disabled and Stop stays enabled until the loop ends. After it,
            // Preview comes back, Send follows UpdateSendButtonState, and Stop is disabled.
            _isSending = true;
            SendButton.IsEnabled = false;
            PreviewButton.IsEnabled = false;
            StopSendingButton.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressHeading.Text = "Sending...";
            ResultText.Visibility = Visibility.Collapsed;
            // The bar's maximum is the recipient count, and its value moves to i + 1 after each
            // attempt, whether that attempt succeeded or failed.
            SendProgressBar.Maximum = recipients.Count;
            SendProgressBar.Value = 0;

            // Subject and HTML are built once before the loop, so edits made during the send do
            // not change this mailing.
            string subject = SubjectBox.Text.Trim();
            string html = BuildMailingHtml(MessageBox.Text.Trim());

            int sent = 0;
            int failed = 0;
            int skipped = 0;
            bool stopped = false;
            var errors = new List<string>();

            for (int i = 0; i < recipients.Count; i++)
            {
                // Catches a cancel that arrives after the previous pause has ended. The skipped
                // count covers this recipient and all later ones: at i = 4 of 10, skipped is 6.
                if (ct.IsCancellationRequested)
                {
                    stopped = true;
                    skipped = recipients.Count - i;
                    break;
                }

                var rec = recipients[i];
                ProgressText.Text = $"Sending {i + 1} of {recipients.Count}: {rec.Name}...";

                try
                {
                    // No token is passed here, so Stop takes effect only after this call returns,
                    // which matches the "Stopping after current email" text.
                    await EmailService.Instance.SendEmailAsync(rec.Email, rec.Name, subject, html);
                    sent++;
                }
                catch (Exception ex)
                {
                    failed++;
                    // Each error line keeps the name, the address and the exception message. At
                    // most five are shown later.
                    errors.Add($"{rec.Name} ({rec.Email}): {ex.Message}");
                }

                SendProgressBar.Value = i + 1;

                // Small delay between emails to avoid triggering provider rate limits
                if (i < recipients.Count - 1)
                {
                    try
                    {
                        // A cancel during the wait throws OperationCanceledException. The current
                        // recipient has already been attempted, so skipped counts only those after
                        // it: at i = 3 of 10, skipped is 6. No pause follows the last recipient,
                        // so a stop pressed during the final send reports Complete with nothing
                        // skipped.
                        await Task.Delay(500, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        stopped = true;
                        skipped = recipients.Count - (i + 1);
                        break;
                    }
                }
            }

            ProgressHeading.Text = stopped ? "Stopped" : "Complete";
            ProgressText.Text = stopped ? "Sending was stopped by the user." : "Complete.";
            StopSendingButton.IsEnabled = false;

            string resultMessage = $"Sent: {sent}";
            if (skipped > 0)
                resultMessage += $"\nSkipped (stopped): {skipped}";
            if (failed > 0)
            {
                resultMessage += $"\nFailed: {failed}";
                // errors.Count equals failed here, because both grow only in the catch block.
                if (errors.Count <= 5)
                    resultMessage += "\n\n" + string.Join("\n", errors);
                else
                    resultMessage += "\n\n(First 5 errors)\n" + string.Join("\n", errors.Take(5));
            }

            ResultText.Text = resultMessage;
            ResultText.Visibility = Visibility.Visible;

            PreviewButton.IsEnabled = true;
            // _isSending must be cleared before UpdateSendButtonState runs, because that method
            // returns early while it is set and Send would stay disabled.
            _isSending = false;
            UpdateSendButtonState();
            // Disposed and set to null so the next send starts with a fresh source and a late Stop
            // click has nothing to cancel.
            _sendCts?.Dispose();
            _sendCts = null;

            // The summary dialog opens after the on-screen results are filled in, and it repeats
            // the sent, skipped and failed counts in short form.
            string dialogTitle = stopped ? "Mailing Stopped" : "Mailing Complete";
            string dialogMessage = $"{sent} email{(sent == 1 ? "" : "s")} sent successfully.";
            if (skipped > 0)
                dialogMessage += $"\n{skipped} skipped (sending stopped).";
            if (failed > 0)
                dialogMessage += $"\n{failed} failed — see details on-screen.";
            await ShowDialogAsync(dialogTitle, dialogMessage);
        }

        /// <summary>
        /// Only requests cancellation; the loop notices it before the next send or during the
        /// pause. Disabling the button prevents repeated requests.
        /// </summary>
        private void StopSendingButton_Click(object sender, RoutedEventArgs e)
        {
            _sendCts?.Cancel();
            StopSendingButton.IsEnabled = false;
            ProgressText.Text = "Stopping after current email...";
        }

        /// <summary>
        /// Fetches only Id and Name, sorted by name, into TemplateItem for the combo box. The
        /// selection is cleared after every reload, including the reloads that follow a save or a
        /// delete.
        /// </summary>
        private async Task LoadTemplatesAsync()
        {
            try
            {
                using var db = DatabaseService.Instance.GetContext();
                var items = await db.MailingTemplates
                    .OrderBy(t => t.Name)
                    .Select(t => new TemplateItem { Id = t.Id, Name = t.Name })
                    .ToListAsync();

                TemplateComboBox.ItemsSource = items;
                TemplateComboBox.SelectedIndex = -1;
            }
            catch
            {
                // Templates are a convenience feature; a failure to load them
                // should not prevent the user from composing an email manually.
            }
        }

        private async void TemplateLoadButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless a template is selected in the combo box.
            if (TemplateComboBox.SelectedItem is not TemplateItem item)
                return;

            // Warn before overwriting content the user has typed
            if (!string.IsNullOrWhiteSpace(SubjectBox.Text) || !string.IsNullOrWhiteSpace(MessageBox.Text))
            {
                var confirm = new ContentDialog
                {
                    Title = "Replace Current Content?",
                    Content = "Loading a template will replace the current subject and message. Continue?",
                    PrimaryButtonText = "Replace",
                    CloseButtonText = "Cancel",
                    XamlRoot = this.XamlRoot,
                    DefaultButton = ContentDialogButton.Primary
                };
                if (await confirm.ShowAsync() != ContentDialogResult.Primary)
                    return;
            }

            // The template is looked up by Id at click time. If it has been deleted since the list
            // loaded, FindAsync returns null and the boxes keep their text.
            using var db = DatabaseService.Instance.GetContext();
            var template = await db.MailingTemplates.FindAsync(item.Id);
            if (template != null)
            {
                SubjectBox.Text = template.Subject;
                MessageBox.Text = template.Body;
                ClearValidationErrors();
                UpdateSendButtonState();
            }
        }

        /// <summary>
        /// A template needs a name and at least one non-blank field. An existing name is
        /// overwritten only after confirmation; otherwise a new row is added with the local time as
        /// CreatedDate.
        /// </summary>
        private async void TemplateSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Blocks saving only when both fields are blank, so a template with just a subject or
            // just a message is accepted.
            if (string.IsNullOrWhiteSpace(SubjectBox.Text) && string.IsNullOrWhiteSpace(MessageBox.Text))
            {
                await ShowDialogAsync("Nothing to Save", "Enter a subject and message before saving a template.");
                return;
            }

            var nameBox = new TextBox
            {
                PlaceholderText = "e.g., Christmas Season",
                MaxLength = 100
            };

            var dialog = new ContentDialog
            {
                Title = "Save as Template",
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = "Template name:", Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] },
                        nameBox
                    }
                },
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                XamlRoot = this.XamlRoot,
                DefaultButton = ContentDialogButton.Primary
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            string name = nameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                await ShowDialogAsync("Name Required", "Please enter a name for the template.");
                return;
            }

            using var db = DatabaseService.Instance.GetContext();
            // Names are compared after trimming, and the existence check and the later FirstAsync
            // use the same context.
            var exists = await db.MailingTemplates.AnyAsync(t => t.Name == name);
            if (exists)
            {
                // A template with this name exists - ask before overwriting it
                var overwriteConfirm = new ContentDialog
                {
                    Title = "Template Exists",
                    Content = $"A template named \"{name}\" already exists. Overwrite it?",
                    PrimaryButtonText = "Overwrite",
                    CloseButtonText = "Cancel",
                    XamlRoot = this.XamlRoot,
                    DefaultButton = ContentDialogButton.Close
                };
                // The default button is Close, so pressing Enter keeps the existing template.
                if (await overwriteConfirm.ShowAsync() != ContentDialogResult.Primary)
                    return;

                // Only Subject and Body change; the Id, Name and CreatedDate of the existing row
                // stay as they were.
                var template = await db.MailingTemplates.FirstAsync(t => t.Name == name);
                template.Subject = SubjectBox.Text.Trim();
                template.Body = MessageBox.Text.Trim();
            }
            else
            {
                db.MailingTemplates.Add(new MailingTemplate
                {
                    Name = name,
                    Subject = SubjectBox.Text.Trim(),
                    Body = MessageBox.Text.Trim(),
                    CreatedDate = DateTime.Now
                });
            }

            // Saves the change, then reloads the list, which also clears the selection.
            await db.SaveChangesAsync();
            await LoadTemplatesAsync();
        }

        private async void TemplateDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (TemplateComboBox.SelectedItem is not TemplateItem item)
                return;

            // The default button is Close, so pressing Enter cancels the delete.
            var confirm = new ContentDialog
            {
                Title = "Delete Template?",
                Content = $"Delete the template \"{item.Name}\"? This cannot be undone.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                XamlRoot = this.XamlRoot,
                DefaultButton = ContentDialogButton.Close
            };

            if (await confirm.ShowAsync() != ContentDialogResult.Primary)
                return;

            using var db = DatabaseService.Instance.GetContext();
            var template = await db.MailingTemplates.FindAsync(item.Id);
            if (template != null)
            {
                db.MailingTemplates.Remove(template);
                await db.SaveChangesAsync();
            }
            // Reloads even when the template was already gone, so the list matches the database
            // either way.
            await LoadTemplatesAsync();
        }
        // Support for template data binding
        private class TemplateItem
        {
            public int Id { get; set; }
            public string Name { get; set; } = string.Empty;
        }


        /// <summary>
        /// The query filters on the flag and on a non-null, non-empty email, and returns only Email
        /// and Name. Bands come before venues and nothing is deduplicated, so with Both selected,
        /// an address held by a band and a venue gets two emails.
        /// </summary>
        private async Task<List<(string Email, string Name)>> GetRecipientsAsync()
        {
            var recipients = new List<(string Email, string Name)>();
            using var db = DatabaseService.Instance.GetContext();

            if (AudienceArtistesRadio.IsChecked == true || AudienceBothRadio.IsChecked == true)
            {
                var bands = await db.Bands
                    .Where(b => b.OnMailingList && b.Email != null && b.Email != "")
                    .Select(b => new { b.Email, b.Name })
                    .ToListAsync();
                recipients.AddRange(bands.Select(a => (a.Email, a.Name)));
            }

            if (AudienceVenuesRadio.IsChecked == true || AudienceBothRadio.IsChecked == true)
            {
                var venues = await db.Venues
                    .Where(v => v.OnCCList && v.Email != null && v.Email != "")
                    .Select(v => new { v.Email, v.Name })
                    .ToListAsync();
                recipients.AddRange(venues.Select(v => (v.Email, v.Name)));
            }

            return recipients;
        }

        // Build the HTML email for the mailing, using a basic NAM wrapper with a subtle unsubscribe notice
        private static string BuildMailingHtml(string messageText)
        {
            // Wraps the message between EmailService's header and footer. For example,
            // "Hi\r\n\r\nNews" splits on '\n' into "Hi\r", "\r" and "News". After TrimEnd these
            // become a "Hi" paragraph, a non-breaking-space paragraph that keeps the blank line,
            // and a "News" paragraph.
            var sb = new System.Text.StringBuilder();
            sb.Append(EmailService.BuildNamHeader("Mailing List"));

            // Convert plain text lines into paragraphs for readability
            foreach (var line in messageText.Split('\n'))
            {
                string cleaned = line.TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(cleaned))
                {
                    sb.Append("<p>&nbsp;</p>");
                }
                else
                {
                    // Each line goes through EmailService.HtmlEncode before it is inserted into
                    // the paragraph markup.
                    sb.Append($"<p style=\"margin:0 0 8px 0;line-height:1.5;\">{EmailService.HtmlEncode(cleaned)}</p>");
                }
            }

            // Subtle, trust-building unsubscribe footer
            sb.Append("<hr style=\"border:none;border-top:1px solid #ddd;margin:24px 0 12px 0;\"/>");
            sb.Append("<p style=\"font-size:11px;color:#999;margin:0;\">");
            sb.Append("You are receiving this email because you are on the Events Management Database mailing list. ");
            sb.Append("If you no longer wish to receive these emails, please reply with \"Unsubscribe\" in the subject line.");
            sb.Append("</p>");

            sb.Append(EmailService.BuildNamFooter("#667eea"));
            return sb.ToString();
        }

        /// <summary>
        /// Clears old errors, then shows an error for each empty field. The ??= keeps the first
        /// invalid control, so when both fields are empty, focus goes to SubjectBox.
        /// </summary>
        private bool ValidateInputs()
        {
            ClearValidationErrors();
            Control? firstInvalid = null;

            if (string.IsNullOrWhiteSpace(SubjectBox.Text))
            {
                SubjectErrorText.Visibility = Visibility.Visible;
                firstInvalid ??= SubjectBox;
            }
            if (string.IsNullOrWhiteSpace(MessageBox.Text))
            {
                MessageErrorText.Visibility = Visibility.Visible;
                firstInvalid ??= MessageBox;
            }

            if (firstInvalid != null)
            {
                firstInvalid.Focus(FocusState.Programmatic);
                return false;
            }

            return true;
        }

        private void ClearValidationErrors()
        {
            SubjectErrorText.Visibility = Visibility.Collapsed;
            MessageErrorText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Editing a field hides its error and recalculates the Send state; the same happens for
        /// the message box.
        /// </summary>
        private void SubjectBox_ValidationClear(object sender, TextChangedEventArgs e)
        {
            if (SubjectErrorText.Visibility == Visibility.Visible)
                SubjectErrorText.Visibility = Visibility.Collapsed;
            UpdateSendButtonState();
        }

        private void MessageBox_ValidationClear(object sender, TextChangedEventArgs e)
        {
            if (MessageErrorText.Visibility == Visibility.Visible)
                MessageErrorText.Visibility = Visibility.Collapsed;
            UpdateSendButtonState();
        }

        private void UpdateSendButtonState()
        {
            // Returns when these controls are not yet set, as can happen for handlers that run
            // during InitializeComponent.
            if (SendButton == null || SendDisabledText == null)
                return;

            if (_isSending)
                return;

            var reasons = new List<string>();

            if (_validRecipientCount == 0)
                reasons.Add("no valid recipients");
            if (string.IsNullOrWhiteSpace(SubjectBox.Text))
                reasons.Add("subject is empty");
            if (string.IsNullOrWhiteSpace(MessageBox.Text))
                reasons.Add("message is empty");

            if (reasons.Count > 0)
            {
                SendButton.IsEnabled = false;
                // Only the first reason is capitalised. With recipients present and both fields
                // empty, the text reads "Subject is empty, message is empty."
                reasons[0] = char.ToUpper(reasons[0][0]) + reasons[0].Substring(1);
                SendDisabledText.Text = string.Join(", ", reasons) + ".";
                SendDisabledText.Visibility = Visibility.Visible;
            }
            else
            {
                SendButton.IsEnabled = true;
                SendDisabledText.Text = "";
                SendDisabledText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows a plain message with a single OK button and waits until the dialog is closed.
        /// </summary>
        private async Task ShowDialogAsync(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = this.XamlRoot,
                DefaultButton = ContentDialogButton.Close
            };
            await dialog.ShowAsync();
        }
    }
}
