using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyroTec.Pages
{
    public sealed partial class BackupPage : Page, Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        // ─────────────────────────────────────────────────────────────
        // Database Backup & Export
        // ─────────────────────────────────────────────────────────────

        private void LogLegacy(string msg)
        {
            DispatcherQueue.TryEnqueue(() => LegacyImportProgressText.Text = msg);
        }

        private async void ExportNominalAccounts_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                // Get all nominal accounts
                List<NominalAccount> accounts;
                using (var context = DatabaseService.Instance.GetContext())
                {
                    accounts = await context.NominalAccounts
                        .OrderBy(a => a.Code)
                        .ToListAsync();
                }

                if (accounts.Count == 0)
                {
                    await ShowInfoDialog("No Data", "There are no nominal accounts to export.");
                    return;
                }

                // Pick save location
                var file = await PickSaveFileAsync("NominalAccounts.csv");
                if (file == null) return;

                // Build CSV content
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Id,Code,Name,Category,IsSystem,IsActive");

                foreach (var account in accounts)
                {
                    sb.AppendLine($"{account.Id}," +
                        $"\"{EscapeCsv(account.Code)}\"," +
                        $"\"{EscapeCsv(account.Name)}\"," +
                        $"{account.Category}," +
                        $"{account.IsSystem}," +
                        $"{account.IsActive}");
                }

                await Windows.Storage.FileIO.WriteTextAsync(file, sb.ToString());

                await ShowSuccessDialog("Export Complete", $"Exported {accounts.Count} nominal accounts to {file.Name}");
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Export Failed", ex.Message);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // IComponentConnector
        // ─────────────────────────────────────────────────────────────
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2403")]
        [System.Diagnostics.DebuggerNonUserCode]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 2: LoadingPanel = (Microsoft.UI.Xaml.Controls.StackPanel)target; break;
                case 3: ContentScrollViewer = (Microsoft.UI.Xaml.Controls.ScrollViewer)target; break;
                case 4: OpenDatabaseFolderButton = (Microsoft.UI.Xaml.Controls.Button)target; OpenDatabaseFolderButton.Click += OpenDatabaseFolderButton_Click; break;
                case 5: DatabasePathText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 6: DatabaseSizeText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 7: SyncResultPanel = (Microsoft.UI.Xaml.Controls.Border)target; break;
                case 8: SyncNowButton = (Microsoft.UI.Xaml.Controls.Button)target; SyncNowButton.Click += SyncNowButton_Click; break;
                case 9: SyncProgressRing = (Microsoft.UI.Xaml.Controls.ProgressRing)target; break;
                case 10: SyncPulledText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 11: SyncPushedText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 12: SyncConflictsText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 13: SyncStatusDot = (Microsoft.UI.Xaml.Shapes.Ellipse)target; break;
                case 14: SyncStatusText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 15: SyncLastSyncText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 16: OneDriveStatusText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 17: OneDriveUnavailablePanel = (Microsoft.UI.Xaml.Controls.StackPanel)target; break;
                case 18: OneDriveAvailablePanel = (Microsoft.UI.Xaml.Controls.StackPanel)target; break;
                case 19: ((Microsoft.UI.Xaml.Controls.Button)target).Click += OpenOneDriveSyncFolderButton_Click; break;
                case 20: ((Microsoft.UI.Xaml.Controls.Button)target).Click += SyncPhotosToOneDriveButton_Click; break;
                case 21: ((Microsoft.UI.Xaml.Controls.Button)target).Click += PullPhotosFromOneDriveButton_Click; break;
                case 22: OneDrivePhotosLocalText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 23: OneDrivePhotosRemoteText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 24: ((Microsoft.UI.Xaml.Controls.Button)target).Click += SyncDocumentsToOneDriveButton_Click; break;
                case 25: ((Microsoft.UI.Xaml.Controls.Button)target).Click += PullDocumentsFromOneDriveButton_Click; break;
                case 26: OneDriveDocsLocalText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 27: OneDriveDocsRemoteText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 28: ((Microsoft.UI.Xaml.Controls.Button)target).Click += SyncDatabaseToOneDriveButton_Click; break;
                case 29: ((Microsoft.UI.Xaml.Controls.Button)target).Click += PullDatabaseFromOneDriveButton_Click; break;
                case 30: OneDriveDbLocalText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 31: OneDriveDbRemoteText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 32: ((Microsoft.UI.Xaml.Controls.Button)target).Click += BackupDatabaseButton_Click; break;
                case 33: ((Microsoft.UI.Xaml.Controls.Button)target).Click += RestoreDatabaseButton_Click; break;
                case 34: ((Microsoft.UI.Xaml.Controls.Button)target).Click += OpenBackupsFolderButton_Click; break;
                case 35: BackupsFolderText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 36: LastBackupText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 37: LegacyImportProgressPanel = (Microsoft.UI.Xaml.Controls.StackPanel)target; break;
                case 38: LegacyImportProgressText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 39: ImportLegacyDataButton = (Microsoft.UI.Xaml.Controls.Button)target; ImportLegacyDataButton.Click += ImportLegacyDataButton_Click; break;
                case 40: ImportSubAgentsButton = (Microsoft.UI.Xaml.Controls.Button)target; ImportSubAgentsButton.Click += ImportSubAgentsButton_Click; break;
                case 41: ImportAccountsButton = (Microsoft.UI.Xaml.Controls.Button)target; ImportAccountsButton.Click += ImportAccountsButton_Click; break;
                case 42: ImportCostEntriesButton = (Microsoft.UI.Xaml.Controls.Button)target; ImportCostEntriesButton.Click += ImportCostEntriesButton_Click; break;
                case 43: ImportEventsButton = (Microsoft.UI.Xaml.Controls.Button)target; ImportEventsButton.Click += ImportEventsButton_Click; break;
                case 44: ImportBandsButton = (Microsoft.UI.Xaml.Controls.Button)target; ImportBandsButton.Click += ImportBandsButton_Click; break;
                case 45: ImportVenuesButton = (Microsoft.UI.Xaml.Controls.Button)target; ImportVenuesButton.Click += ImportVenuesButton_Click; break;
                case 46: ImportBookingsButton = (Microsoft.UI.Xaml.Controls.Button)target; ImportBookingsButton.Click += ImportBookingsButton_Click; break;
                case 47: BulkExportProgressPanel = (Microsoft.UI.Xaml.Controls.StackPanel)target; break;
                case 48: BulkExportProgressText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 49: ExportAllButton = (Microsoft.UI.Xaml.Controls.Button)target; ExportAllButton.Click += ExportAllButton_Click; break;
                case 50: ExportAllExcelButton = (Microsoft.UI.Xaml.Controls.Button)target; ExportAllExcelButton.Click += ExportAllExcelButton_Click; break;
                case 51: ExportAllAccessButton = (Microsoft.UI.Xaml.Controls.Button)target; ExportAllAccessButton.Click += ExportAllAccessButton_Click; break;
                case 52: EventsCountText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 53: ExportEventsButton = (Microsoft.UI.Xaml.Controls.Button)target; ExportEventsButton.Click += ExportEventsButton_Click; break;
                case 54: CostEntriesCountText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 55: ExportCostEntriesButton = (Microsoft.UI.Xaml.Controls.Button)target; ExportCostEntriesButton.Click += ExportCostEntriesButton_Click; break;
                case 56: AccountsCountText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 57: ExportAccountsButton = (Microsoft.UI.Xaml.Controls.Button)target; ExportAccountsButton.Click += ExportAccountsButton_Click; break;
                case 58: SubAgentsCountText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 59: ExportSubAgentsButton = (Microsoft.UI.Xaml.Controls.Button)target; ExportSubAgentsButton.Click += ExportSubAgentsButton_Click; break;
                case 60: BookingsCountText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 61: ExportBookingsButton = (Microsoft.UI.Xaml.Controls.Button)target; ExportBookingsButton.Click += ExportBookingsButton_Click; break;
                case 62: VenuesCountText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 63: ExportVenuesButton = (Microsoft.UI.Xaml.Controls.Button)target; ExportVenuesButton.Click += ExportVenuesButton_Click; break;
                case 64: BandsCountText = (Microsoft.UI.Xaml.Controls.TextBlock)target; break;
                case 65: ExportBandsButton = (Microsoft.UI.Xaml.Controls.Button)target; ExportBandsButton.Click += ExportBandsButton_Click; break;
            }
            _contentLoaded = true;
        }

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2403")]
        [System.Diagnostics.DebuggerNonUserCode]
        public Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            return null!;
        }
    }
}
