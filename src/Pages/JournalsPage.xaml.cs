/*
 * Lists journals and lets the user create one, view or delete one, and add lines to it, keeping
 * each nominal account's Balance in step with the lines posted against it. Adding a line raises
 * the account's balance by debit minus credit for asset and expense accounts, and by credit minus
 * debit for all other types. Deleting a journal applies the same sums in reverse for each of its
 * lines. Each database step opens its own short-lived context from the shared database service,
 * and the list reloads after each create or delete. Dialogs run one after another, each opening
 * only once the previous one has closed.
 */
using CyroTec.Data;
using CyroTec.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CyroTec.Pages;

public sealed partial class JournalsPage : Page
{
    public JournalsPage()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Reloads on every navigation to the page, so the list is freshly read each time the page is
    /// shown.
    /// </summary>
    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await LoadJournals();
    }

    /// <summary>Lists the journals, newest first, each with its View button.</summary>
    private async Task LoadJournals()
    {
        // The context is disposed when the method returns, so the list holds journals no longer
        // tracked by any context. A null context leaves the list as it was.
        using var context = Services.DatabaseService.Instance.GetContext();
        if (context == null) return;
        JournalsListView.ItemsSource = await context.Journals.OrderByDescending(j => j.Date).ToListAsync();
    }

    /// <summary>
    /// Collects a reference, description and date, saves the journal, then offers to add its first
    /// line straight away.
    /// </summary>
    private async void NewJournal_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Create New Journal",
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            XamlRoot = this.XamlRoot
        };

        // The controls are read back by their position in the panel, not by Name, so this order
        // must stay in step with the casts below.
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBox { Name = "JournalRefBox", Header = "Reference *", PlaceholderText = "JRN-001" });
        panel.Children.Add(new TextBox { Name = "JournalDescBox", Header = "Description", PlaceholderText = "Monthly bank reconciliation" });
        panel.Children.Add(new CalendarDatePicker { Name = "JournalDatePicker", Header = "Date" });
        
        dialog.Content = panel;

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            var refBox = (TextBox)panel.Children[0];
            var descBox = (TextBox)panel.Children[1];
            var datePicker = (CalendarDatePicker)panel.Children[2];

            // When no date is picked, the current date and time is used. A picked date keeps only
            // its date part.
            var journal = new Journal
            {
                Reference = refBox.Text,
                Description = descBox.Text,
                Date = datePicker.Date?.Date ?? DateTime.Now
            };

            using (var context = Services.DatabaseService.Instance.GetContext())
            {
                context.Journals.Add(journal);
                // Where the key is generated by the database, EF Core sets journal.Id during this
                // save, and the line dialog below depends on that Id.
                await context.SaveChangesAsync();
                // The list refreshes before the follow-up question, so the new journal is visible
                // even if the user declines to add lines.
                await LoadJournals();

                var addLinesDialog = new ContentDialog
                {
                    Title = "Journal Created",
                    Content = "Would you like to add journal lines now?",
                    PrimaryButtonText = "Yes",
                    CloseButtonText = "No",
                    XamlRoot = this.XamlRoot
                };

                var addLinesResult = await addLinesDialog.ShowAsync();
                if (addLinesResult == ContentDialogResult.Primary)
                {
                    await ShowJournalLineDialog(journal.Id);
                }
            }
        }
    }

    private async void ViewJournal_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the journal Id. A sender that is not a Button, or a Tag that
        // does not parse as an int, does nothing.
        if (sender is Button btn && int.TryParse(btn.Tag.ToString(), out int journalId))
        {
            using (var context = Services.DatabaseService.Instance.GetContext())
            {
                // Lines and their accounts are loaded so the line count can be shown and, on
                // delete, each line's amounts can be reversed.
                var journal = await context.Journals.Include(j => j.Lines).ThenInclude(l => l.NominalAccount).FirstOrDefaultAsync(j => j.Id == journalId);
                if (journal != null)
                {
                    var dialog = new ContentDialog
                    {
                        Title = $"Journal {journal.Reference}",
                        Content = $"Date: {journal.Date:dd/MM/yyyy}\nDescription: {journal.Description}\nLines: {journal.Lines.Count}",
                        PrimaryButtonText = "Add Line",
                        SecondaryButtonText = "Delete",
                        CloseButtonText = "Close",
                        XamlRoot = this.XamlRoot
                    };

                    // Only one ContentDialog can be open at a time, so the line dialog or the
                    // delete confirmation opens after this one has closed. The context and journal
                    // loaded here are reused; the context is disposed after that.
                    var result = await dialog.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        await ShowJournalLineDialog(journal.Id);
                    }
                    else if (result == ContentDialogResult.Secondary)
                    {
                        var confirmDialog = new ContentDialog
                        {
                            Title = "Delete Journal",
                            Content = "Are you sure? This will adjust account balances.",
                            PrimaryButtonText = "Delete",
                            CloseButtonText = "Cancel",
                            XamlRoot = this.XamlRoot
                        };

                        var confirmResult = await confirmDialog.ShowAsync();
                        if (confirmResult == ContentDialogResult.Primary)
                        {
                            // Undoes each line's earlier effect on its account. For example, a
                            // line debiting 100 to an asset account raised its balance by 100, so
                            // 100 is taken off. A line crediting 50 to an account of another type
                            // raised it by 50, so 50 is taken off. FindAsync returns the account
                            // already tracked through ThenInclude, so the changes land on that
                            // instance.
                            foreach (var line in journal.Lines)
                            {
                                var account = await context.NominalAccounts.FindAsync(line.NominalAccountId);
                                if (account != null)
                                {
                                    if (account.Type == AccountType.Asset || account.Type == AccountType.Expense)
                                        account.Balance -= (line.DebitAmount - line.CreditAmount);
                                    else
                                        account.Balance -= (line.CreditAmount - line.DebitAmount);
                                }
                            }
                            
                            context.Journals.Remove(journal);
                            // The balance changes and the journal removal are saved together in
                            // this single call.
                            await context.SaveChangesAsync();
                            await LoadJournals();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the line form from the active accounts, then stores the line and updates the chosen
    /// account's balance. Cancelling, or pressing Add with no account selected, saves nothing and
    /// shows no message.
    /// </summary>
    private async Task ShowJournalLineDialog(int journalId)
    {
        var dialog = new ContentDialog
        {
            Title = "Add Journal Line",
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            XamlRoot = this.XamlRoot
        };

        var panel = new StackPanel { Spacing = 12 };

        var accountCombo = new ComboBox { Name = "AccountCombo", Header = "Account *", MinWidth = 260 };
        using (var context = Services.DatabaseService.Instance.GetContext())
        {
            var accounts = await context.NominalAccounts.Where(a => a.IsActive).ToListAsync();
            foreach (var account in accounts)
            {
                // The account Id is stored in Tag as a boxed int, which the is int pattern below
                // relies on.
                accountCombo.Items.Add(new ComboBoxItem { Content = $"{account.Code} - {account.Name}", Tag = account.Id });
            }
        }
        panel.Children.Add(accountCombo);

        // Minimum keeps negative amounts out. A box left empty reports NaN, which is read as zero
        // below.
        panel.Children.Add(new NumberBox { Name = "DebitBox", Header = "Debit Amount", Minimum = 0 });
        panel.Children.Add(new NumberBox { Name = "CreditBox", Header = "Credit Amount", Minimum = 0 });
        panel.Children.Add(new TextBox { Name = "DescBox", Header = "Description", PlaceholderText = "Optional description" });
        
        dialog.Content = panel;

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            var combo = (ComboBox)panel.Children[0];
            var debitBox = (NumberBox)panel.Children[1];
            var creditBox = (NumberBox)panel.Children[2];
            var descBox = (TextBox)panel.Children[3];

            if (combo.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is int accountId)
            {
                // Both amounts may be set, and only their difference affects the balance. For
                // example, a debit of 30 and a credit of 10 on an expense account adds 20.
                var line = new JournalLine
                {
                    JournalId = journalId,
                    NominalAccountId = accountId,
                    DebitAmount = double.IsNaN(debitBox.Value) ? 0 : (decimal)debitBox.Value,
                    CreditAmount = double.IsNaN(creditBox.Value) ? 0 : (decimal)creditBox.Value,
                    Description = descBox.Text
                };

                using (var context = Services.DatabaseService.Instance.GetContext())
                {
                    context.JournalLines.Add(line);
                    
                    var account = await context.NominalAccounts.FindAsync(accountId);
                    if (account != null)
                    {
                        // Sign rule: debits increase the balance of asset and expense accounts,
                        // and credits increase it for every other type. A credit of 200 to an
                        // account of another type adds 200.
                        if (account.Type == AccountType.Asset || account.Type == AccountType.Expense)
                            account.Balance += (line.DebitAmount - line.CreditAmount);
                        else
                            account.Balance += (line.CreditAmount - line.DebitAmount);
                    }

                    // The new line and the balance change go to the database in the same save, so
                    // neither is stored without the other.
                    await context.SaveChangesAsync();
                }
            }
        }
    }
}
