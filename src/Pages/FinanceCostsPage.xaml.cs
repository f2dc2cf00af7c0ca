/*
 * Shows business costs posted to nominal accounts and lets the user add, edit and delete them, and
 * add, rename, deactivate or reactivate the accounts themselves. LoadData reads both tables into
 * in-memory lists, rebuilds the summary and both list views, and keeps the current search and
 * account selection. Each save or delete opens its own context, writes the change and then calls
 * LoadData, so the lists are always rebuilt from the database rather than patched in place.
 * _selectedCost decides whether the shared cost form adds or updates an entry, and
 * _selectedAccount drives the account buttons. ShowPanel makes one of the empty state, cost form
 * and accounts panel visible at a time.
 */
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace CyroTec.Pages;

/// <summary>
/// Business costs posted to nominal accounts, and the chart of nominal accounts itself.
/// </summary>
public sealed partial class FinanceCostsPage : Page
{
    /// <summary>
    /// Costs as last loaded, newest first; ApplyFilter filters this copy and does not query the
    /// database.
    /// </summary>
    private List<CostEntry> _allCosts = new();
    private List<NominalAccount> _allAccounts = new();
    /// <summary>
    /// Null means the form creates a new cost. Otherwise it holds an entity from a context that has
    /// already been disposed, so saving and deleting fetch the entry again by Id.
    /// </summary>
    private CostEntry? _selectedCost;
    /// <summary>
    /// Set by the accounts list selection and looked up from _allAccounts by Id; null when nothing
    /// is selected.
    /// </summary>
    private NominalAccount? _selectedAccount;

    public FinanceCostsPage()
    {
        InitializeComponent();
        // LoadData is async void, so the constructor returns before any data arrives; the loading
        // panel covers that gap.
        LoadData();
    }

    // ===== DATA =====
    private async void LoadData()
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            ContentGrid.Visibility = Visibility.Collapsed;

            // The context is disposed when the method ends. If none is available, the method
            // returns here and the loading panel stays visible.
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Ordering by Code sets the order of both the accounts list and the account combo.
            _allAccounts = await context.NominalAccounts
                .OrderBy(a => a.Code)
                .ToListAsync();
            // The account is loaded with each entry so its name can still be read after the
            // context is gone. Entries on the same date list the higher Id first.
            _allCosts = await context.CostEntries
                .Include(c => c.NominalAccount)
                .OrderByDescending(c => c.Date)
                .ThenByDescending(c => c.Id)
                .ToListAsync();

            // The summary counts every loaded cost and ignores the search filter; for example, a
            // single entry of 12.5 reads "1 cost, £12.50 in total".
            SummaryText.Text = $"{_allCosts.Count} cost{(_allCosts.Count == 1 ? "" : "s")}, " +
                $"£{_allCosts.Sum(c => c.Amount):N2} in total";

            // Reapplying the current search text keeps the filter in place after a reload.
            ApplyFilter(SearchBox.Text ?? string.Empty);
            RefreshAccountsList();

            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // On failure the content is shown again, so the page is not left behind the loading
            // panel.
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
            await ShowDialog("Load Failed", ex.Message);
        }
    }

    /// <summary>
    /// A blank or whitespace search shows every cost. Otherwise a cost matches on a
    /// case-insensitive substring of its description, account name or reference. Costs are
    /// projected into CostRow items, so any selection has to be mapped back to a CostEntry by Id.
    /// </summary>
    private void ApplyFilter(string search)
    {
        IEnumerable<CostEntry> filtered = _allCosts;
        if (!string.IsNullOrWhiteSpace(search))
        {
            filtered = filtered.Where(c =>
                c.Description.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (c.NominalAccount?.Name ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) ||
                c.Reference.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        CostsListView.ItemsSource = filtered.Select(c => new CostRow
        {
            Id = c.Id,
            Description = c.Description,
            DateLabel = c.Date.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
            AccountName = c.NominalAccount?.Name ?? string.Empty,
            AmountLabel = $"£{c.Amount:N2}"
        }).ToList();
    }

    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        ApplyFilter(sender.Text ?? string.Empty);
    }

    /// <summary>
    /// Passing any other element hides all three panels.
    /// </summary>
    private void ShowPanel(UIElement panel)
    {
        EmptyState.Visibility = panel == EmptyState ? Visibility.Visible : Visibility.Collapsed;
        CostFormPanel.Visibility = panel == CostFormPanel ? Visibility.Visible : Visibility.Collapsed;
        AccountsPanel.Visibility = panel == AccountsPanel ? Visibility.Visible : Visibility.Collapsed;
    }

    // ===== COST ENTRIES =====
    private void AddCostButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection first lets the same row be picked again later. The selection
        // handler ignores a null selection, so it does not overwrite the blank form.
        CostsListView.SelectedItem = null;
        _selectedCost = null;
        CostFormTitle.Text = "New Cost";
        CostDatePicker.Date = DateTime.Today;
        FillAccountCombo(null);
        DescriptionTextBox.Text = string.Empty;
        // NaN is the blank value that SaveCostButton_Click treats as a missing amount.
        AmountBox.Value = double.NaN;
        ReferenceTextBox.Text = string.Empty;
        NotesTextBox.Text = string.Empty;
        DeleteCostButton.Visibility = Visibility.Collapsed;
        ShowPanel(CostFormPanel);
    }

    private void CostsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This also fires when the selection is cleared; a non-row selection leaves the form
        // unchanged.
        if (CostsListView.SelectedItem is not CostRow row) return;
        _selectedCost = _allCosts.FirstOrDefault(c => c.Id == row.Id);
        if (_selectedCost == null) return;

        CostFormTitle.Text = "Edit Cost";
        CostDatePicker.Date = _selectedCost.Date;
        FillAccountCombo(_selectedCost.NominalAccountId);
        DescriptionTextBox.Text = _selectedCost.Description;
        // The amount is shown as a double and converted back to decimal on save.
        AmountBox.Value = (double)_selectedCost.Amount;
        ReferenceTextBox.Text = _selectedCost.Reference;
        NotesTextBox.Text = _selectedCost.Notes;
        DeleteCostButton.Visibility = Visibility.Visible;
        ShowPanel(CostFormPanel);
    }

    /// <summary>
    /// Costs are posted to active expense accounts; an entry already on another account keeps it
    /// in the list.
    /// </summary>
    private void FillAccountCombo(int? currentAccountId)
    {
        // With a null id, only active expense accounts are listed and none is selected. An entry
        // already posted to an inactive or income account still lists that account, so it stays
        // selected.
        var accounts = _allAccounts
            .Where(a => (a.IsActive && a.Category == AccountCategory.Expense) || a.Id == currentAccountId)
            .ToList();
        AccountCombo.ItemsSource = accounts;
        // No match leaves the combo empty, which makes the user pick an account before saving.
        AccountCombo.SelectedItem = accounts.FirstOrDefault(a => a.Id == currentAccountId);
    }

    private async void SaveCostButton_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order, and the first one that fails shows its dialog and stops the
        // save.
        if (CostDatePicker.Date == null)
        {
            await ShowDialog("Date Required", "Choose the date of the cost.");
            return;
        }
        if (AccountCombo.SelectedItem is not NominalAccount account)
        {
            await ShowDialog("Account Required", "Choose the nominal account the cost is posted to.");
            return;
        }
        if (string.IsNullOrWhiteSpace(DescriptionTextBox.Text))
        {
            await ShowDialog("Description Required", "Enter a description of the cost.");
            return;
        }
        if (double.IsNaN(AmountBox.Value))
        {
            await ShowDialog("Amount Required", "Enter the amount of the cost.");
            return;
        }

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            CostEntry? entry;
            if (_selectedCost == null)
            {
                // CreatedDate is set only when an entry is created, never on an update.
                entry = new CostEntry { CreatedDate = DateTime.Now };
                context.CostEntries.Add(entry);
            }
            else
            {
                // If the entry has been deleted since it was loaded, the method returns without
                // saving and the form stays open.
                entry = await context.CostEntries.FindAsync(_selectedCost.Id);
                if (entry == null) return;
            }

            // Taking .Date drops the time of day from the picker's value.
            entry.Date = CostDatePicker.Date.Value.Date;
            entry.NominalAccountId = account.Id;
            entry.Description = DescriptionTextBox.Text.Trim();
            // Converts the double from the amount box back to the decimal stored on the entry.
            entry.Amount = (decimal)AmountBox.Value;
            entry.Reference = ReferenceTextBox.Text.Trim();
            entry.Notes = NotesTextBox.Text.Trim();

            await context.SaveChangesAsync();

            // The selection is reset before reloading, so the next form use starts as a new cost
            // unless a row is picked.
            _selectedCost = null;
            ShowPanel(EmptyState);
            LoadData();
        }
        catch (Exception ex)
        {
            await ShowDialog("Save Failed", ex.Message);
        }
    }

    private void CancelCostButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is written until Save, so cancelling simply discards the form values.
        CostsListView.SelectedItem = null;
        _selectedCost = null;
        ShowPanel(EmptyState);
    }

    private async void DeleteCostButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedCost == null) return;
        // The prompt names the cost and its amount, and ConfirmAsync makes No the default button.
        if (!await ConfirmAsync("Delete Cost", $"Delete \"{_selectedCost.Description}\" (£{_selectedCost.Amount:N2})?"))
            return;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var entry = await context.CostEntries.FindAsync(_selectedCost.Id);
            // An entry that has already gone is treated as deleted, and the list is still
            // reloaded.
            if (entry != null)
            {
                context.CostEntries.Remove(entry);
                await context.SaveChangesAsync();
            }

            _selectedCost = null;
            ShowPanel(EmptyState);
            LoadData();
        }
        catch (Exception ex)
        {
            await ShowDialog("Delete Failed", ex.Message);
        }
    }

    // ===== NOMINAL ACCOUNTS =====
    private void ManageAccountsButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the cost selection means that returning to the form later cannot edit a stale
        // entry.
        CostsListView.SelectedItem = null;
        _selectedCost = null;
        ShowPanel(AccountsPanel);
    }

    private void RefreshAccountsList()
    {
        // The Id is captured before the ItemsSource is replaced, because that replacement can
        // clear the selection and, through the selection handler, reset _selectedAccount.
        var selectedId = _selectedAccount?.Id;
        var rows = _allAccounts.Select(a => new AccountRow
        {
            Id = a.Id,
            Code = a.Code,
            Name = a.Name,
            Category = a.Category.ToString(),
            StatusLabel = !a.IsActive ? "Inactive" : a.IsSystem ? "System" : string.Empty,
            Opacity = a.IsActive ? 1.0 : 0.5
        }).ToList();
        AccountsListView.ItemsSource = rows;
        // If the account is no longer in the list, the list ends up with no selection.
        AccountsListView.SelectedItem = rows.FirstOrDefault(r => r.Id == selectedId);
    }

    private void AccountsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Maps the row back to its account by Id, or to null when the selection is cleared.
        _selectedAccount = AccountsListView.SelectedItem is AccountRow row
            ? _allAccounts.FirstOrDefault(a => a.Id == row.Id)
            : null;
        RenameAccountButton.IsEnabled = _selectedAccount != null;
        DeactivateAccountButton.IsEnabled = _selectedAccount != null;
        // With nothing selected, the label reads "Deactivate", but the button is disabled.
        DeactivateAccountText.Text = _selectedAccount is { IsActive: false } ? "Reactivate" : "Deactivate";
    }

    private async void AddAccountButton_Click(object sender, RoutedEventArgs e)
    {
        // The values are checked only after the dialog closes, so a validation error loses what
        // was typed.
        var codeBox = new TextBox { Header = "Code *", MaxLength = 10 };
        var nameBox = new TextBox { Header = "Name *", MaxLength = 200 };
        var categoryCombo = new ComboBox
        {
            Header = "Category",
            ItemsSource = new[] { AccountCategory.Expense, AccountCategory.Income },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var form = new StackPanel { Spacing = 12, Children = { codeBox, nameBox, categoryCombo } };
        if (!await ShowFormDialogAsync("Add Account", form, "Add")) return;

        var code = codeBox.Text.Trim();
        var name = nameBox.Text.Trim();
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(name))
        {
            await ShowDialog("Code and Name Required", "Enter both a code and a name for the account.");
            return;
        }
        // Codes must be unique, compared without regard to case, against the accounts as last
        // loaded.
        if (_allAccounts.Any(a => a.Code.Equals(code, StringComparison.OrdinalIgnoreCase)))
        {
            await ShowDialog("Code In Use", $"An account with code {code} already exists.");
            return;
        }

        // The lambda runs inside SaveAccountAsync against that method's own context.
        await SaveAccountAsync(context =>
        {
            context.NominalAccounts.Add(new NominalAccount
            {
                Code = code,
                Name = name,
                Category = (AccountCategory)categoryCombo.SelectedItem,
                Type = (AccountType)(AccountCategory)categoryCombo.SelectedItem,
                IsActive = true
            });
            // The change is synchronous, so a completed task meets the Func's Task return type.
            return Task.CompletedTask;
        });
    }

    private async void RenameAccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedAccount == null) return;
        var nameBox = new TextBox { Header = "Name *", MaxLength = 200, Text = _selectedAccount.Name };
        if (!await ShowFormDialogAsync($"Rename {_selectedAccount.Code}", nameBox, "Rename")) return;

        var name = nameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            await ShowDialog("Name Required", "Enter a name for the account.");
            return;
        }

        // Copying the id means the lambda does not depend on _selectedAccount, which later
        // selection changes can reset.
        var id = _selectedAccount.Id;
        await SaveAccountAsync(async context =>
        {
            var account = await context.NominalAccounts.FindAsync(id);
            if (account != null) account.Name = name;
        });
    }

    private async void DeactivateAccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedAccount == null) return;
        // An active system account cannot be deactivated, but an inactive system account can still
        // be reactivated.
        if (_selectedAccount.IsSystem && _selectedAccount.IsActive)
        {
            await ShowDialog("System Account", $"{_selectedAccount.Name} is a system account and stays active.");
            return;
        }

        var id = _selectedAccount.Id;
        // The button toggles the account: an active account is deactivated and an inactive one is
        // reactivated.
        var activate = !_selectedAccount.IsActive;
        await SaveAccountAsync(async context =>
        {
            var account = await context.NominalAccounts.FindAsync(id);
            if (account != null) account.IsActive = activate;
        });
    }

    /// <summary>
    /// Runs the given change against a fresh context, saves it and reloads the page. Any error,
    /// including one raised by the change itself, is shown in a dialog, and a missing context makes
    /// the call do nothing.
    /// </summary>
    private async Task SaveAccountAsync(Func<Data.EventsDbContext, Task> change)
    {
        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;
            await change(context);
            await context.SaveChangesAsync();
            // The costs are reloaded as well, so a renamed account shows its new name in the cost
            // rows too.
            LoadData();
        }
        catch (Exception ex)
        {
            await ShowDialog("Save Failed", ex.Message);
        }
    }

    // ===== DIALOGS =====
    private async Task<bool> ShowFormDialogAsync(string title, UIElement content, string primaryText)
    {
        // Returns true only for the primary button; Cancel or any other way of closing the dialog
        // returns false.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primaryText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRootHelper.Get(this)
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async Task ShowDialog(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = XamlRootHelper.Get(this)
        };
        await dialog.ShowAsync();
    }

    private async Task<bool> ConfirmAsync(string title, string message)
    {
        // Making Close the default button means pressing Enter answers No.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = "Yes",
            CloseButtonText = "No",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRootHelper.Get(this)
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private void FocusSearchAccelerator_Invoked(
        Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        SearchBox.Focus(FocusState.Programmatic);
        // Marking the event handled stops the key from being processed any further.
        args.Handled = true;
    }

    // ===== NON-XAML TYPES =====
    private sealed class CostRow
    {
        /// <summary>
        /// Links the row back to its CostEntry when the row is selected.
        /// </summary>
        public int Id { get; init; }
        public string Description { get; init; } = string.Empty;
        public string DateLabel { get; init; } = string.Empty;
        public string AccountName { get; init; } = string.Empty;
        public string AmountLabel { get; init; } = string.Empty;
    }

    private sealed class AccountRow
    {
        /// <summary>
        /// Used to map a selected row back to its NominalAccount.
        /// </summary>
        public int Id { get; init; }
        public string Code { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public string StatusLabel { get; init; } = string.Empty;
        /// <summary>
        /// Drives the row's opacity: 1.0 for active accounts and 0.5 for inactive ones.
        /// </summary>
        public double Opacity { get; init; }
    }
}
