using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace CyroTec.Pages;

/// <summary>
/// Backup page for CSV export functionality.
/// </summary>
public sealed partial class BackupPage : Page
{
    public BackupPage()
    {
        InitializeComponent();
        LoadDatabaseInfo();
    }

    /// <summary>
    /// Counts records, shows the database path, size and backup folder, then refreshes the backup
    /// and sync panels. An async void handler, so the catch block is the only thing that reports
    /// failures.
    /// </summary>
    private async void LoadDatabaseInfo()
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            ContentScrollViewer.Visibility = Visibility.Collapsed;

            using var context = DatabaseService.Instance.GetContext();
            // Returning here leaves the loading panel visible and the content hidden.
            if (context == null) return;

            // Get record counts
            var bandsCount = await context.Bands.CountAsync();
            var venuesCount = await context.Venues.CountAsync();
            var bookingsCount = await context.Bookings.CountAsync();
            var subAgentsCount = await context.SubAgents.CountAsync();
            var accountsCount = await context.NominalAccounts.CountAsync();
            var costEntriesCount = await context.CostEntries.CountAsync();
            var eventsCount = await context.Events.CountAsync();

            BandsCountText.Text = $"{bandsCount} records";
            VenuesCountText.Text = $"{venuesCount} records";
            BookingsCountText.Text = $"{bookingsCount} records";
            SubAgentsCountText.Text = $"{subAgentsCount} records";
            AccountsCountText.Text = $"{accountsCount} records";
            CostEntriesCountText.Text = $"{costEntriesCount} records";
            EventsCountText.Text = $"{eventsCount} records";

            // Database file location
            var dbPath = AppPaths.DatabasePath;
            DatabasePathText.Text = dbPath;

            // File size
            if (File.Exists(dbPath))
            {
                var fileInfo = new FileInfo(dbPath);
                // Example: 2,621,440 bytes gives 2,560.00 KB.
                var sizeKb = (double)fileInfo.Length / 1024;
                DatabaseSizeText.Text = $"{sizeKb:N2} KB";
            }
            else
            {
                DatabaseSizeText.Text = "Database not found";
            }

            BackupsFolderText.Text = AppPaths.BackupsFolder;
            RefreshBackupRestoreInfo();
            RefreshOneDriveSyncInfo();
            RefreshSyncStatus();

            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;
            await ShowErrorDialog("Error loading database info", ex.Message);
        }
    }

    /// <summary>
    /// Writes the bands CSV into a chosen folder. Fields are quoted and escaped, with booleans and
    /// ids unquoted.
    /// </summary>
    private async void ExportBandsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportBandsButton.IsEnabled = false;
            using var context = DatabaseService.Instance.GetContext();
            // This return leaves the button disabled, since the re-enable lines come later.
            if (context == null) return;

            var bands = await context.Bands.OrderBy(b => b.Name).ToListAsync();
            var csv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            csv.Append('\uFEFF');
            csv.AppendLine("Id,Name,Email,Phone,Notes,IsActive,CreatedDate");

            foreach (var band in bands)
            {
                csv.AppendLine($"{band.Id},\"{EscapeCsv(band.Name)}\",\"{EscapeCsv(band.Email)}\",\"{EscapeCsv(band.Phone)}\",\"{EscapeCsv(band.Notes)}\",{band.IsActive},\"{band.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }

            // OpenIfExists reuses a file of the same name, and WriteTextAsync replaces its
            // contents, so a second export on the same day overwrites the first.
            var savedFile = await folder.CreateFileAsync($"Bands_Export_{DateTime.Now:yyyy-MM-dd}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(savedFile, csv.ToString());

            ExportBandsButton.IsEnabled = true;
            await ShowSuccessDialog("Export Complete", $"Exported {bands.Count} bands to:\n{savedFile.Path}");
        }
        catch (Exception ex)
        {
            ExportBandsButton.IsEnabled = true;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    private async void ExportVenuesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportVenuesButton.IsEnabled = false;
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var venues = await context.Venues.OrderBy(v => v.VenueName).ToListAsync();
            var csv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            csv.Append('\uFEFF');
            csv.AppendLine("Id,VenueName,Address,City,State,ZipCode,Email,Phone,ContactName,Notes,IsActive,CreatedDate");

            foreach (var venue in venues)
            {
                csv.AppendLine($"{venue.Id},\"{EscapeCsv(venue.VenueName)}\",\"{EscapeCsv(venue.Address)}\",\"{EscapeCsv(venue.City)}\",\"{EscapeCsv(venue.State)}\",\"{EscapeCsv(venue.ZipCode)}\",\"{EscapeCsv(venue.Email)}\",\"{EscapeCsv(venue.Phone)}\",\"{EscapeCsv(venue.ContactName)}\",\"{EscapeCsv(venue.Notes)}\",{venue.IsActive},\"{venue.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }

            var savedFile = await folder.CreateFileAsync($"Venues_Export_{DateTime.Now:yyyy-MM-dd}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(savedFile, csv.ToString());

            ExportVenuesButton.IsEnabled = true;
            await ShowSuccessDialog("Export Complete", $"Exported {venues.Count} venues to:\n{savedFile.Path}");
        }
        catch (Exception ex)
        {
            ExportVenuesButton.IsEnabled = true;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    private async void ExportBookingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportBookingsButton.IsEnabled = false;
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var bookings = await context.Bookings.OrderByDescending(b => b.BookingDate).ToListAsync();
            var csv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            csv.Append('\uFEFF');
            csv.AppendLine("Id,BookingDate,EventName,Location,ContactPerson,ContactPhone,ContactEmail,Amount,Deposit,Balance,Status,BookedBy,Notes,CreatedDate");

            foreach (var booking in bookings)
            {
                // Amounts are written with the current culture; a comma decimal separator would
                // split these unquoted fields into extra columns.
                csv.AppendLine($"{booking.Id},\"{booking.BookingDate:yyyy-MM-dd}\",\"{EscapeCsv(booking.EventName)}\",\"{EscapeCsv(booking.Location)}\",\"{EscapeCsv(booking.ContactPerson)}\",\"{EscapeCsv(booking.ContactPhone)}\",\"{EscapeCsv(booking.ContactEmail)}\",{booking.Amount},{booking.Deposit},{booking.Balance},\"{booking.Status}\",\"{EscapeCsv(booking.BookedBy)}\",\"{EscapeCsv(booking.Notes)}\",\"{booking.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }

            var savedFile = await folder.CreateFileAsync($"Bookings_Export_{DateTime.Now:yyyy-MM-dd}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(savedFile, csv.ToString());

            ExportBookingsButton.IsEnabled = true;
            await ShowSuccessDialog("Export Complete", $"Exported {bookings.Count} bookings to:\n{savedFile.Path}");
        }
        catch (Exception ex)
        {
            ExportBookingsButton.IsEnabled = true;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    private async void ExportSubAgentsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportSubAgentsButton.IsEnabled = false;
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var subAgents = await context.SubAgents.OrderBy(s => s.Name).ToListAsync();
            var csv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            csv.Append('\uFEFF');
            csv.AppendLine("Id,Name,Email,Phone,Notes,IsActive,CreatedDate");

            foreach (var subAgent in subAgents)
            {
                csv.AppendLine($"{subAgent.Id},\"{EscapeCsv(subAgent.Name)}\",\"{EscapeCsv(subAgent.Email)}\",\"{EscapeCsv(subAgent.Phone)}\",\"{EscapeCsv(subAgent.Notes)}\",{subAgent.IsActive},\"{subAgent.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }

            var savedFile = await folder.CreateFileAsync($"SubAgents_Export_{DateTime.Now:yyyy-MM-dd}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(savedFile, csv.ToString());

            ExportSubAgentsButton.IsEnabled = true;
            await ShowSuccessDialog("Export Complete", $"Exported {subAgents.Count} sub-agents to:\n{savedFile.Path}");
        }
        catch (Exception ex)
        {
            ExportSubAgentsButton.IsEnabled = true;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    private async void ExportAccountsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportAccountsButton.IsEnabled = false;
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var accounts = await context.NominalAccounts.OrderBy(a => a.AccountName).ToListAsync();
            var csv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            csv.Append('\uFEFF');
            csv.AppendLine("Id,AccountNumber,AccountName,Description,IsActive,CreatedDate");

            foreach (var account in accounts)
            {
                csv.AppendLine($"{account.Id},\"{EscapeCsv(account.AccountNumber)}\",\"{EscapeCsv(account.AccountName)}\",\"{EscapeCsv(account.Description)}\",{account.IsActive},\"{account.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }

            var savedFile = await folder.CreateFileAsync($"Accounts_Export_{DateTime.Now:yyyy-MM-dd}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(savedFile, csv.ToString());

            ExportAccountsButton.IsEnabled = true;
            await ShowSuccessDialog("Export Complete", $"Exported {accounts.Count} nominal accounts to:\n{savedFile.Path}");
        }
        catch (Exception ex)
        {
            ExportAccountsButton.IsEnabled = true;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    private async void ExportCostEntriesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportCostEntriesButton.IsEnabled = false;
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var costEntries = await context.CostEntries
                .Include(c => c.NominalAccount)
                .OrderByDescending(c => c.Date)
                .ToListAsync();
            var csv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            csv.Append('\uFEFF');
            csv.AppendLine("Id,Date,Amount,Description,NominalAccountId,AccountName,Reference,Notes,Source,CreatedDate");

            foreach (var entry in costEntries)
            {
                // The account name column is empty when the entry has no loaded account.
                var accountName = entry.NominalAccount?.AccountName ?? "";
                csv.AppendLine($"{entry.Id},\"{entry.Date:yyyy-MM-dd}\",{entry.Amount},\"{EscapeCsv(entry.Description)}\",{entry.NominalAccountId},\"{EscapeCsv(accountName)}\",\"{EscapeCsv(entry.Reference)}\",\"{EscapeCsv(entry.Notes)}\",\"{EscapeCsv(entry.Source)}\",\"{entry.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }

            var savedFile = await folder.CreateFileAsync($"CostEntries_Export_{DateTime.Now:yyyy-MM-dd}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(savedFile, csv.ToString());

            ExportCostEntriesButton.IsEnabled = true;
            await ShowSuccessDialog("Export Complete", $"Exported {costEntries.Count} cost entries to:\n{savedFile.Path}");
        }
        catch (Exception ex)
        {
            ExportCostEntriesButton.IsEnabled = true;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    private async void ExportEventsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportEventsButton.IsEnabled = false;
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var events = await context.Events
                .Include(ev => ev.Band)
                .Include(ev => ev.Venue)
                .OrderByDescending(ev => ev.Date)
                .ToListAsync();
            var csv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            csv.Append('\uFEFF');
            csv.AppendLine("Id,Date,Time,BandId,BandName,VenueId,VenueName,TicketPrice,TicketsSold,Revenue,Notes,CreatedDate");

            foreach (var evt in events)
            {
                // Missing band or venue yields empty names while the id columns still show the
                // stored ids.
                var bandName = evt.Band?.Name ?? "";
                var venueName = evt.Venue?.VenueName ?? "";
                csv.AppendLine($"{evt.Id},\"{evt.Date:yyyy-MM-dd}\",\"{EscapeCsv(evt.Time)}\",{evt.BandId},\"{EscapeCsv(bandName)}\",{evt.VenueId},\"{EscapeCsv(venueName)}\",{evt.TicketPrice},{evt.TicketsSold},{evt.Revenue},\"{EscapeCsv(evt.Notes)}\",\"{evt.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }

            var savedFile = await folder.CreateFileAsync($"Events_Export_{DateTime.Now:yyyy-MM-dd}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(savedFile, csv.ToString());

            ExportEventsButton.IsEnabled = true;
            await ShowSuccessDialog("Export Complete", $"Exported {events.Count} events to:\n{savedFile.Path}");
        }
        catch (Exception ex)
        {
            ExportEventsButton.IsEnabled = true;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    /// <summary>
    /// Writes all seven CSVs into one folder. They are written one by one, so a failure partway
    /// leaves the earlier files in place.
    /// </summary>
    private async void ExportAllButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportAllButton.IsEnabled = false;
            BulkExportProgressText.Text = "Exporting all data...";
            BulkExportProgressPanel.Visibility = Visibility.Visible;

            using var context = DatabaseService.Instance.GetContext();
            // This return leaves the button disabled and the progress panel visible.
            if (context == null) return;

            // One date string is taken for all files, so every file name shares it even if the
            // export runs past midnight.
            var exportDate = DateTime.Now.ToString("yyyy-MM-dd");
            // The names listed in the success message are fixed text and do not come from this
            // list.
            var exportedFiles = new List<string>();

            // Export Bands
            var bands = await context.Bands.OrderBy(b => b.Name).ToListAsync();
            var bandsCsv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            bandsCsv.Append('\uFEFF');
            bandsCsv.AppendLine("Id,Name,Email,Phone,Notes,IsActive,CreatedDate");
            foreach (var band in bands)
            {
                bandsCsv.AppendLine($"{band.Id},\"{EscapeCsv(band.Name)}\",\"{EscapeCsv(band.Email)}\",\"{EscapeCsv(band.Phone)}\",\"{EscapeCsv(band.Notes)}\",{band.IsActive},\"{band.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }
            var bandsFile = await folder.CreateFileAsync($"Bands_Export_{exportDate}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(bandsFile, bandsCsv.ToString());
            exportedFiles.Add("Bands");

            // Export Venues
            var venues = await context.Venues.OrderBy(v => v.VenueName).ToListAsync();
            var venuesCsv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            venuesCsv.Append('\uFEFF');
            venuesCsv.AppendLine("Id,VenueName,Address,City,State,ZipCode,Email,Phone,ContactName,Notes,IsActive,CreatedDate");
            foreach (var venue in venues)
            {
                venuesCsv.AppendLine($"{venue.Id},\"{EscapeCsv(venue.VenueName)}\",\"{EscapeCsv(venue.Address)}\",\"{EscapeCsv(venue.City)}\",\"{EscapeCsv(venue.State)}\",\"{EscapeCsv(venue.ZipCode)}\",\"{EscapeCsv(venue.Email)}\",\"{EscapeCsv(venue.Phone)}\",\"{EscapeCsv(venue.ContactName)}\",\"{EscapeCsv(venue.Notes)}\",{venue.IsActive},\"{venue.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }
            var venuesFile = await folder.CreateFileAsync($"Venues_Export_{exportDate}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(venuesFile, venuesCsv.ToString());
            exportedFiles.Add("Venues");

            // Export Bookings
            var bookings = await context.Bookings.OrderByDescending(b => b.BookingDate).ToListAsync();
            var bookingsCsv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            bookingsCsv.Append('\uFEFF');
            bookingsCsv.AppendLine("Id,BookingDate,EventName,Location,ContactPerson,ContactPhone,ContactEmail,Amount,Deposit,Balance,Status,BookedBy,Notes,CreatedDate");
            foreach (var booking in bookings)
            {
                bookingsCsv.AppendLine($"{booking.Id},\"{booking.BookingDate:yyyy-MM-dd}\",\"{EscapeCsv(booking.EventName)}\",\"{EscapeCsv(booking.Location)}\",\"{EscapeCsv(booking.ContactPerson)}\",\"{EscapeCsv(booking.ContactPhone)}\",\"{EscapeCsv(booking.ContactEmail)}\",{booking.Amount},{booking.Deposit},{booking.Balance},\"{booking.Status}\",\"{EscapeCsv(booking.BookedBy)}\",\"{EscapeCsv(booking.Notes)}\",\"{booking.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }
            var bookingsFile = await folder.CreateFileAsync($"Bookings_Export_{exportDate}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(bookingsFile, bookingsCsv.ToString());
            exportedFiles.Add("Bookings");

            // Export SubAgents
            var subAgents = await context.SubAgents.OrderBy(s => s.Name).ToListAsync();
            var subAgentsCsv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            subAgentsCsv.Append('\uFEFF');
            subAgentsCsv.AppendLine("Id,Name,Email,Phone,Notes,IsActive,CreatedDate");
            foreach (var subAgent in subAgents)
            {
                subAgentsCsv.AppendLine($"{subAgent.Id},\"{EscapeCsv(subAgent.Name)}\",\"{EscapeCsv(subAgent.Email)}\",\"{EscapeCsv(subAgent.Phone)}\",\"{EscapeCsv(subAgent.Notes)}\",{subAgent.IsActive},\"{subAgent.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }
            var subAgentsFile = await folder.CreateFileAsync($"SubAgents_Export_{exportDate}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(subAgentsFile, subAgentsCsv.ToString());
            exportedFiles.Add("SubAgents");

            // Export NominalAccounts
            var accounts = await context.NominalAccounts.OrderBy(a => a.AccountName).ToListAsync();
            var accountsCsv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            accountsCsv.Append('\uFEFF');
            accountsCsv.AppendLine("Id,AccountNumber,AccountName,Description,IsActive,CreatedDate");
            foreach (var account in accounts)
            {
                accountsCsv.AppendLine($"{account.Id},\"{EscapeCsv(account.AccountNumber)}\",\"{EscapeCsv(account.AccountName)}\",\"{EscapeCsv(account.Description)}\",{account.IsActive},\"{account.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }
            var accountsFile = await folder.CreateFileAsync($"Accounts_Export_{exportDate}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(accountsFile, accountsCsv.ToString());
            exportedFiles.Add("Accounts");

            // Export CostEntries
            var costEntries = await context.CostEntries
                .Include(c => c.NominalAccount)
                .OrderByDescending(c => c.Date)
                .ToListAsync();
            var costEntriesCsv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            costEntriesCsv.Append('\uFEFF');
            costEntriesCsv.AppendLine("Id,Date,Amount,Description,NominalAccountId,AccountName,Reference,Notes,Source,CreatedDate");
            foreach (var entry in costEntries)
            {
                var accountName = entry.NominalAccount?.AccountName ?? "";
                costEntriesCsv.AppendLine($"{entry.Id},\"{entry.Date:yyyy-MM-dd}\",{entry.Amount},\"{EscapeCsv(entry.Description)}\",{entry.NominalAccountId},\"{EscapeCsv(accountName)}\",\"{EscapeCsv(entry.Reference)}\",\"{EscapeCsv(entry.Notes)}\",\"{EscapeCsv(entry.Source)}\",\"{entry.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }
            var costEntriesFile = await folder.CreateFileAsync($"CostEntries_Export_{exportDate}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(costEntriesFile, costEntriesCsv.ToString());
            exportedFiles.Add("CostEntries");

            // Export Events
            var events = await context.Events
                .Include(ev => ev.Band)
                .Include(ev => ev.Venue)
                .OrderByDescending(ev => ev.Date)
                .ToListAsync();
            var eventsCsv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            eventsCsv.Append('\uFEFF');
            eventsCsv.AppendLine("Id,Date,Time,BandId,BandName,VenueId,VenueName,TicketPrice,TicketsSold,Revenue,Notes,CreatedDate");
            foreach (var evt in events)
            {
                var bandName = evt.Band?.Name ?? "";
                var venueName = evt.Venue?.VenueName ?? "";
                eventsCsv.AppendLine($"{evt.Id},\"{evt.Date:yyyy-MM-dd}\",\"{EscapeCsv(evt.Time)}\",{evt.BandId},\"{EscapeCsv(bandName)}\",{evt.VenueId},\"{EscapeCsv(venueName)}\",{evt.TicketPrice},{evt.TicketsSold},{evt.Revenue},\"{EscapeCsv(evt.Notes)}\",\"{evt.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }
            var eventsFile = await folder.CreateFileAsync($"Events_Export_{exportDate}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(eventsFile, eventsCsv.ToString());
            exportedFiles.Add("Events");

            ExportAllButton.IsEnabled = true;
            BulkExportProgressPanel.Visibility = Visibility.Collapsed;
            await ShowSuccessDialog("Export Complete", $"Successfully exported all data to:\n{folder.Path}\n\nFiles created:\n• Bands\n• Venues\n• Bookings\n• SubAgents\n• Accounts\n• CostEntries\n• Events");
        }
        catch (Exception ex)
        {
            ExportAllButton.IsEnabled = true;
            BulkExportProgressPanel.Visibility = Visibility.Collapsed;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    private async void ExportAllExcelButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportAllExcelButton.IsEnabled = false;
            BulkExportProgressText.Text = "Exporting all to Excel...";
            BulkExportProgressPanel.Visibility = Visibility.Visible;

            // The Excel export picks a fresh name instead of overwriting, unlike the CSV exports.
            var savePath = GetUniqueFilePath(
                System.IO.Path.Combine(folder.Path, $"Full_Export_{DateTime.Now:yyyy-MM-dd}.xlsx"));

            var totalRecords = await ExcelExportService.Instance.ExportAllToExcelAsync(savePath);

            ExportAllExcelButton.IsEnabled = true;
            BulkExportProgressPanel.Visibility = Visibility.Collapsed;
            await ShowSuccessDialog("Excel Export Complete",
                $"Exported {totalRecords} total records across {(totalRecords > 0 ? 7 : 0)} worksheets to:\n{savePath}");
        }
        catch (Exception ex)
        {
            ExportAllExcelButton.IsEnabled = true;
            BulkExportProgressPanel.Visibility = Visibility.Collapsed;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    private async void ExportAllAccessButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportAllAccessButton.IsEnabled = false;
            BulkExportProgressText.Text = "Exporting all to Access...";
            BulkExportProgressPanel.Visibility = Visibility.Visible;

            // No uniqueness step here; the service returns the path it actually created, and that
            // path is what is shown.
            var savePath = System.IO.Path.Combine(folder.Path, $"Full_Export_{DateTime.Now:yyyy-MM-dd}.accdb");

            var (totalRecords, createdPath) = await AccessExportService.Instance.ExportAllToAccessAsync(savePath);

            ExportAllAccessButton.IsEnabled = true;
            BulkExportProgressPanel.Visibility = Visibility.Collapsed;
            await ShowSuccessDialog("Access Export Complete",
                $"Exported {totalRecords} total records across 7 tables to:\n{createdPath}");
        }
        catch (Exception ex)
        {
            ExportAllAccessButton.IsEnabled = true;
            BulkExportProgressPanel.Visibility = Visibility.Collapsed;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    /// <summary>
    /// Creates a timestamped backup of the current database before an import operation.
    /// Safe to call even if no database exists yet (no-op in that case).
    /// </summary>
    private static string? CreateBackupBeforeImport()
    {
        string sourcePath = AppPaths.DatabasePath;
        if (!File.Exists(sourcePath))
            return null;

        // CreateDirectory does nothing when the folder already exists, so this is safe to repeat.
        Directory.CreateDirectory(AppPaths.BackupsFolder);
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        string backupPath = Path.Combine(AppPaths.BackupsFolder, $"events_backup_{timestamp}.db");

        // Overwrite=true since timestamps are unique to the second.
        File.Copy(sourcePath, backupPath, true);
        return backupPath;
    }

    private async void ImportBandsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var file = await PickOpenFileAsync();
            if (file == null) return;

            var lines = await FileIO.ReadLinesAsync(file);
            // Needs a header plus at least one data row; the check runs before any backup is
            // taken.
            if (lines.Count < 2)
            {
                await ShowErrorDialog("Import Failed", "CSV file appears empty or has no data rows.");
                return;
            }

            // The backup is taken before the context opens so the copy cannot include this import.
            string? backup = CreateBackupBeforeImport();
            string backupName = backup == null ? "(no database existed)" : Path.GetFileName(backup);

            // A null context returns without a message after the backup has already been made.
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Look up existing bands by id AND by name as fallback
            var existingBands = await context.Bands.ToListAsync();
            // ToDictionary on Id cannot meet duplicates because ids are unique keys in the loaded
            // rows.
            var byId = existingBands.ToDictionary(b => b.Id);
            // Name lookup — case-insensitive; first match wins.
            var byName = existingBands
                .GroupBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Header is lines[0]. Columns: Id,Name,Email,Phone,Notes,IsActive,CreatedDate
            int inserted = 0, updated = 0, merged = 0, skipped = 0, duplicated = 0;
            // Starts at 1 to skip the header; the header's column names are never checked, so
            // columns are read only by position.
            for (int i = 1; i < lines.Count; i++)
            {
                string[] columns = ParseCsvLine(lines[i]);
                // Needs at least Id and Name; shorter rows count as skipped.
                if (columns.Length < 2) { skipped++; continue; }

                string name = columns.Length > 1 ? columns[1].Trim() : "";
                if (string.IsNullOrEmpty(name)) { skipped++; continue; }

                // Rows whose first column is not an integer, including blank ids, are matched by
                // name only.
                if (!int.TryParse(columns[0], out int id))
                {
                    // No ID — look up existing row by name before inserting.
                    if (byName.TryGetValue(name, out var existingByName))
                    {
                        // Name match — apply CSV columns onto existing row.
                        existingByName.Email        = columns.Length > 2 ? columns[2] : null;
                        existingByName.Phone        = columns.Length > 3 ? columns[3] : null;
                        existingByName.Notes        = columns.Length > 4 ? columns[4] : null;
                        // Only the text "true" in any case counts as active; any other value,
                        // including 1 or yes, stores false, and a missing column stores null.
                        existingByName.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null;
                        existingByName.ModifiedDate = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        var band = new Band
                        {
                            Name        = name,
                            Email       = columns.Length > 2 ? columns[2] : null,
                            Phone       = columns.Length > 3 ? columns[3] : null,
                            Notes       = columns.Length > 4 ? columns[4] : null,
                            IsActive    = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null,
                            CreatedDate = columns.Length > 6 && DateTime.TryParse(columns[6], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        // New rows are not added to byName, so a later CSV row with the same name
                        // inserts a second band rather than merging.
                        context.Bands.Add(band);
                        inserted++;
                    }
                    continue;
                }

                // Id parsed — check if row already exists by id
                if (byId.TryGetValue(id, out var existing))
                {
                    // Id match — update existing row.
                    existing.Name         = name;
                    existing.Email        = columns.Length > 2 ? columns[2] : null;
                    existing.Phone        = columns.Length > 3 ? columns[3] : null;
                    existing.Notes        = columns.Length > 4 ? columns[4] : null;
                    existing.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null;
                    existing.ModifiedDate = DateTime.UtcNow;
                    updated++;
                }
                else
                {
                    // Id not found — check by name as fallback.
                    if (byName.TryGetValue(name, out var existingByName))
                    {
                        // Name match with valid id — apply CSV columns onto existing row.
                        existingByName.Email        = columns.Length > 2 ? columns[2] : null;
                        existingByName.Phone        = columns.Length > 3 ? columns[3] : null;
                        existingByName.Notes        = columns.Length > 4 ? columns[4] : null;
                        existingByName.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null;
                        existingByName.ModifiedDate = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        // No id match, no name match — insert preserving id.
                        var band = new Band
                        {
                            Id          = id,
                            Name        = name,
                            Email       = columns.Length > 2 ? columns[2] : null,
                            Phone       = columns.Length > 3 ? columns[3] : null,
                            Notes       = columns.Length > 4 ? columns[4] : null,
                            IsActive    = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null,
                            CreatedDate = columns.Length > 6 && DateTime.TryParse(columns[6], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        context.Bands.Add(band);
                        duplicated++;
                    }
                }
            }

            // Every change is saved in one call; a key clash from two rows using the same id makes
            // the whole import fail with nothing written.
            await context.SaveChangesAsync();

            // The imported total leaves out "duplicated" rows even though they were inserted.
            await ShowSuccessDialog("Import Complete",
                $"Imported {inserted + updated + merged} bands:\n• {inserted} new\n• {updated} updated\n• {merged} merged (name match)\n• {skipped} skipped\n• {duplicated} duplicated (new row, no name match)\n• Backup saved as {backupName}");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Import Failed", ex.Message);
        }
    }

    private async void ImportVenuesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var file = await PickOpenFileAsync();
            if (file == null) return;

            var lines = await FileIO.ReadLinesAsync(file);
            if (lines.Count < 2)
            {
                await ShowErrorDialog("Import Failed", "CSV file appears empty or has no data rows.");
                return;
            }

            string? backup = CreateBackupBeforeImport();
            string backupName = backup == null ? "(no database existed)" : Path.GetFileName(backup);

            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Look up existing venues by id AND by name as fallback.
            var existingVenues = await context.Venues.ToListAsync();
            var byId = existingVenues.ToDictionary(v => v.Id);
            // Name lookup — case-insensitive; first match wins.
            var byName = existingVenues
                .GroupBy(v => v.VenueName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Header is lines[0]. Columns: Id,VenueName,Address,City,State,ZipCode,Email,Phone,
            //   ContactName,Notes,IsActive,CreatedDate
            int inserted = 0, updated = 0, merged = 0, skipped = 0, duplicated = 0;
            for (int i = 1; i < lines.Count; i++)
            {
                string[] columns = ParseCsvLine(lines[i]);
                if (columns.Length < 2) { skipped++; continue; }

                // VenueName is the match key here; the rest of the column map follows the export
                // header order.
                string venueName = columns.Length > 1 ? columns[1].Trim() : "";
                if (string.IsNullOrEmpty(venueName)) { skipped++; continue; }

                if (!int.TryParse(columns[0], out int id))
                {
                    // No ID — look up existing row by name before inserting.
                    if (byName.TryGetValue(venueName, out var existingByName))
                    {
                        // Name match — apply CSV columns onto existing row.
                        existingByName.Address      = columns.Length > 2 ? columns[2] : null;
                        existingByName.City         = columns.Length > 3 ? columns[3] : null;
                        existingByName.State        = columns.Length > 4 ? columns[4] : null;
                        existingByName.ZipCode      = columns.Length > 5 ? columns[5] : null;
                        existingByName.Email        = columns.Length > 6 ? columns[6] : null;
                        existingByName.Phone        = columns.Length > 7 ? columns[7] : null;
                        existingByName.ContactName  = columns.Length > 8 ? columns[8] : null;
                        existingByName.Notes        = columns.Length > 9 ? columns[9] : null;
                        // Active flag sits at column 10 for venues; the same "true" rule as bands
                        // applies.
                        existingByName.IsActive     = columns.Length > 10 ? string.Equals(columns[10], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null;
                        existingByName.ModifiedDate = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        var venue = new Venue
                        {
                            VenueName   = venueName,
                            Address     = columns.Length > 2 ? columns[2] : null,
                            City        = columns.Length > 3 ? columns[3] : null,
                            State       = columns.Length > 4 ? columns[4] : null,
                            ZipCode     = columns.Length > 5 ? columns[5] : null,
                            Email       = columns.Length > 6 ? columns[6] : null,
                            Phone       = columns.Length > 7 ? columns[7] : null,
                            ContactName = columns.Length > 8 ? columns[8] : null,
                            Notes       = columns.Length > 9 ? columns[9] : null,
                            IsActive    = columns.Length > 10 ? string.Equals(columns[10], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null,
                            CreatedDate = columns.Length > 11 && DateTime.TryParse(columns[11], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        context.Venues.Add(venue);
                        inserted++;
                    }
                    continue;
                }

                // Id parsed — check if row already exists by id
                if (byId.TryGetValue(id, out var existing))
                {
                    // Id match — update existing row.
                    existing.VenueName   = venueName;
                    existing.Address     = columns.Length > 2 ? columns[2] : null;
                    existing.City        = columns.Length > 3 ? columns[3] : null;
                    existing.State       = columns.Length > 4 ? columns[4] : null;
                    existing.ZipCode     = columns.Length > 5 ? columns[5] : null;
                    existing.Email       = columns.Length > 6 ? columns[6] : null;
                    existing.Phone       = columns.Length > 7 ? columns[7] : null;
                    existing.ContactName = columns.Length > 8 ? columns[8] : null;
                    existing.Notes       = columns.Length > 9 ? columns[9] : null;
                    existing.IsActive    = columns.Length > 10 ? string.Equals(columns[10], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null;
                    existing.ModifiedDate = DateTime.UtcNow;
                    updated++;
                }
                else
                {
                    // Id not found — check by name as fallback.
                    if (byName.TryGetValue(venueName, out var existingByName))
                    {
                        // Name match with valid id — apply CSV columns onto existing row.
                        existingByName.Address      = columns.Length > 2 ? columns[2] : null;
                        existingByName.City         = columns.Length > 3 ? columns[3] : null;
                        existingByName.State        = columns.Length > 4 ? columns[4] : null;
                        existingByName.ZipCode      = columns.Length > 5 ? columns[5] : null;
                        existingByName.Email        = columns.Length > 6 ? columns[6] : null;
                        existingByName.Phone        = columns.Length > 7 ? columns[7] : null;
                        existingByName.ContactName  = columns.Length > 8 ? columns[8] : null;
                        existingByName.Notes        = columns.Length > 9 ? columns[9] : null;
                        existingByName.IsActive     = columns.Length > 10 ? string.Equals(columns[10], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null;
                        existingByName.ModifiedDate = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        // No id match, no name match — insert preserving id.
                        var venue = new Venue
                        {
                            Id          = id,
                            VenueName   = venueName,
                            Address     = columns.Length > 2 ? columns[2] : null,
                            City        = columns.Length > 3 ? columns[3] : null,
                            State       = columns.Length > 4 ? columns[4] : null,
                            ZipCode     = columns.Length > 5 ? columns[5] : null,
                            Email       = columns.Length > 6 ? columns[6] : null,
                            Phone       = columns.Length > 7 ? columns[7] : null,
                            ContactName = columns.Length > 8 ? columns[8] : null,
                            Notes       = columns.Length > 9 ? columns[9] : null,
                            IsActive    = columns.Length > 10 ? string.Equals(columns[10], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null,
                            CreatedDate = columns.Length > 11 && DateTime.TryParse(columns[11], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        // Saved with the CSV id and counted as duplicated, outside the imported
                        // total.
                        context.Venues.Add(venue);
                        duplicated++;
                    }
                }
            }

            await context.SaveChangesAsync();

            await ShowSuccessDialog("Import Complete",
                $"Imported {inserted + updated + merged} venues:\n• {inserted} new\n• {updated} updated\n• {merged} merged (name match)\n• {skipped} skipped\n• {duplicated} duplicated (new row, no name match)\n• Backup saved as {backupName}");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Import Failed", ex.Message);
        }
    }

    private async void ImportBookingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var file = await PickOpenFileAsync();
            if (file == null) return;

            var lines = await FileIO.ReadLinesAsync(file);
            if (lines.Count < 2)
            {
                await ShowErrorDialog("Import Failed", "CSV file appears empty or has no data rows.");
                return;
            }

            string? backup = CreateBackupBeforeImport();
            string backupName = backup == null ? "(no database existed)" : Path.GetFileName(backup);

            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Header is lines[0]. Columns:
            // Id,BookingDate,EventName,Location,ContactPerson,ContactPhone,ContactEmail,
            // Amount,Deposit,Balance,Status,BookedBy,Notes,CreatedDate
            int inserted = 0, skipped = 0, duplicated = 0;
            for (int i = 1; i < lines.Count; i++)
            {
                string[] columns = ParseCsvLine(lines[i]);
                if (columns.Length < 2) { skipped++; continue; }

                // Rows are skipped when the event name in column 2 is blank; the booking date and
                // other columns are not checked.
                string eventName = columns.Length > 2 ? columns[2].Trim() : "";
                if (string.IsNullOrEmpty(eventName)) { skipped++; continue; }

                // Ids of zero or below count as missing, so those rows always get a generated id.
                bool hasValidId = int.TryParse(columns[0], out int csvId) && csvId > 0;

                int? existingId = null;
                if (hasValidId)
                {
                    // Checks the database once per row, so ids added earlier in this same loop are
                    // not yet visible, and two CSV rows with the same new id are both added with
                    // that id and collide when saved.
                    bool idExists = await context.Bookings.AnyAsync(b => b.Id == csvId);
                    if (idExists)
                    {
                        existingId = csvId;
                    }
                }

                // Bookings are never updated in place: a row whose id already exists is added
                // again as a new booking with a generated id.
                if (existingId != null)
                {
                    // id collision — insert as duplicate (new Id auto-assigned).
                    var booking = new Booking
                    {
                        BookingDate  = columns.Length > 1 ? columns[1] : null,
                        EventName    = eventName,
                        Location     = columns.Length > 3 ? columns[3] : null,
                        ContactPerson = columns.Length > 4 ? columns[4] : null,
                        ContactPhone   = columns.Length > 5 ? columns[5] : null,
                        ContactEmail    = columns.Length > 6 ? columns[6] : null,
                        Amount       = columns.Length > 7 && decimal.TryParse(columns[7], out decimal a) ? a : null,
                        Deposit      = columns.Length > 8 && decimal.TryParse(columns[8], out decimal d) ? d : null,
                        Balance     = columns.Length > 9 && decimal.TryParse(columns[9], out decimal bl) ? bl : null,
                        Status      = columns.Length > 10 ? columns[10] : null,
                        BookedBy    = columns.Length > 11 ? columns[11] : null,
                        Notes       = columns.Length > 12 ? columns[12] : null,
                        CreatedDate = columns.Length > 13 && DateTime.TryParse(columns[13], out DateTime cd) ? cd : DateTime.UtcNow
                    };
                    context.Bookings.Add(booking);
                    duplicated++;
                }
                else
                {
                    // no id match — insert with original id if provided, otherwise auto-generate.
                    var booking = new Booking
                    {
                        BookingDate  = columns.Length > 1 ? columns[1] : null,
                        EventName    = eventName,
                        Location     = columns.Length > 3 ? columns[3] : null,
                        ContactPerson = columns.Length > 4 ? columns[4] : null,
                        ContactPhone   = columns.Length > 5 ? columns[5] : null,
                        ContactEmail    = columns.Length > 6 ? columns[6] : null,
                        Amount       = columns.Length > 7 && decimal.TryParse(columns[7], out decimal a) ? a : null,
                        Deposit      = columns.Length > 8 && decimal.TryParse(columns[8], out decimal d) ? d : null,
                        Balance     = columns.Length > 9 && decimal.TryParse(columns[9], out decimal bl) ? bl : null,
                        Status      = columns.Length > 10 ? columns[10] : null,
                        BookedBy    = columns.Length > 11 ? columns[11] : null,
                        Notes       = columns.Length > 12 ? columns[12] : null,
                        CreatedDate = columns.Length > 13 && DateTime.TryParse(columns[13], out DateTime cd) ? cd : DateTime.UtcNow
                    };

                    // The CSV id is kept only when it was positive and not already present in the
                    // database.
                    if (hasValidId)
                    {
                        booking.Id = csvId;
                    }

                    context.Bookings.Add(booking);
                    inserted++;
                }
            }

            // All rows are saved in one call, so a failure there saves none of them; the backup
            // taken earlier still holds the earlier state.
            await context.SaveChangesAsync();

            await ShowSuccessDialog("Import Complete",
                $"Imported {inserted + duplicated} bookings:\n• {inserted} new\n• {skipped} skipped (missing event name)\n• {duplicated} duplicated\n• Backup saved as {backupName}");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Import Failed", ex.Message);
        }
    }

    private async void ImportSubAgentsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var file = await PickOpenFileAsync();
            if (file == null) return;

            var lines = await FileIO.ReadLinesAsync(file);
            if (lines.Count < 2)
            {
                await ShowErrorDialog("Import Failed", "CSV file appears empty or has no data rows.");
                return;
            }

            string? backup = CreateBackupBeforeImport();
            string backupName = backup == null ? "(no database existed)" : Path.GetFileName(backup);

            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Look up existing sub-agents by id AND by name as fallback.
            var existingSubAgents = await context.SubAgents.ToListAsync();
            var byId = existingSubAgents.ToDictionary(s => s.Id);
            // Name lookup — case-insensitive; first match wins.
            var byName = existingSubAgents
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Header is lines[0]. Columns: Id,Name,Email,Phone,Notes,IsActive,CreatedDate
            int inserted = 0, updated = 0, merged = 0, skipped = 0, duplicated = 0;
            for (int i = 1; i < lines.Count; i++)
            {
                string[] columns = ParseCsvLine(lines[i]);
                if (columns.Length < 2) { skipped++; continue; }

                // Sub-agents follow the same id-then-name matching as bands.
                string name = columns.Length > 1 ? columns[1].Trim() : "";
                if (string.IsNullOrEmpty(name)) { skipped++; continue; }

                if (!int.TryParse(columns[0], out int id))
                {
                    // No ID — look up existing row by name before inserting.
                    if (byName.TryGetValue(name, out var existingByName))
                    {
                        // Name match — apply CSV columns onto existing row.
                        existingByName.Email        = columns.Length > 2 ? columns[2] : null;
                        existingByName.Phone        = columns.Length > 3 ? columns[3] : null;
                        existingByName.Notes        = columns.Length > 4 ? columns[4] : null;
                        existingByName.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null;
                        existingByName.ModifiedDate = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        var subAgent = new SubAgent
                        {
                            Name        = name,
                            Email       = columns.Length > 2 ? columns[2] : null,
                            Phone       = columns.Length > 3 ? columns[3] : null,
                            Notes       = columns.Length > 4 ? columns[4] : null,
                            IsActive    = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null,
                            CreatedDate = columns.Length > 6 && DateTime.TryParse(columns[6], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        context.SubAgents.Add(subAgent);
                        inserted++;
                    }
                    continue;
                }

                // Id parsed — check if row already exists by id
                if (byId.TryGetValue(id, out var existing))
                {
                    // Id match — update existing row.
                    existing.Name         = name;
                    existing.Email        = columns.Length > 2 ? columns[2] : null;
                    existing.Phone        = columns.Length > 3 ? columns[3] : null;
                    existing.Notes        = columns.Length > 4 ? columns[4] : null;
                    existing.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null;
                    existing.ModifiedDate = DateTime.UtcNow;
                    updated++;
                }
                else
                {
                    // Id not found — check by name as fallback.
                    if (byName.TryGetValue(name, out var existingByName))
                    {
                        // Name match with valid id — apply CSV columns onto existing row.
                        existingByName.Email        = columns.Length > 2 ? columns[2] : null;
                        existingByName.Phone        = columns.Length > 3 ? columns[3] : null;
                        existingByName.Notes        = columns.Length > 4 ? columns[4] : null;
                        existingByName.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null;
                        existingByName.ModifiedDate = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        // No id match, no name match — insert preserving id.
                        var subAgent = new SubAgent
                        {
                            Id          = id,
                            Name        = name,
                            Email       = columns.Length > 2 ? columns[2] : null,
                            Phone       = columns.Length > 3 ? columns[3] : null,
                            Notes       = columns.Length > 4 ? columns[4] : null,
                            IsActive    = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : (bool?)null,
                            CreatedDate = columns.Length > 6 && DateTime.TryParse(columns[6], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        // Saved with the CSV id and counted as duplicated, outside the imported
                        // total.
                        context.SubAgents.Add(subAgent);
                        duplicated++;
                    }
                }
            }

            await context.SaveChangesAsync();

            await ShowSuccessDialog("Import Complete",
                $"Imported {inserted + updated + merged} sub-agents:\n• {inserted} new\n• {updated} updated\n• {merged} merged (name match)\n• {skipped} skipped\n• {duplicated} duplicated (new row, no name match)\n• Backup saved as {backupName}");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Import Failed", ex.Message);
        }
    }

    private async void ImportLegacyDataButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var file = await PickOpenFileAsync();
            if (file == null) return;

            ImportLegacyDataButton.IsEnabled = false;
            LegacyImportProgressPanel.Visibility = Visibility.Visible;
            LegacyImportProgressText.Text = "Preparing import…";

            AccessImportResult result;
            // The finally block restores the button and hides the panel even when the import
            // throws; the outer catch then shows the error.
            try
            {
                result = await AccessImportService.ImportFromAccessAsync(file.Path, current =>
                {
                    // The progress callback can run off the UI thread, so the text update is
                    // queued to the dispatcher; the bool result is discarded, so a refused enqueue
                    // just drops that update.
                    var _ = DispatcherQueue.TryEnqueue(() =>
                        LegacyImportProgressText.Text = $"Imported {current} events so far…");
                });
            }
            finally
            {
                LegacyImportProgressPanel.Visibility = Visibility.Collapsed;
                ImportLegacyDataButton.IsEnabled = true;
            }

            // Build the multi-table summary. Each row shows how many legacy rows
            // were skipped out of the total; failed rows are listed separately.
            var summaryLines = new System.Text.StringBuilder();
            summaryLines.AppendLine($"Bands: skipped {result.BandsSkipped} of {result.BandsTotal}");
            summaryLines.AppendLine($"Venues: skipped {result.VenuesSkipped} of {result.VenuesTotal}");
            summaryLines.AppendLine($"Events: skipped {result.EventsSkipped} of {result.EventsTotal}");
            summaryLines.AppendLine($"Cost Entries: skipped {result.CostEntriesSkipped} of {result.CostEntriesTotal}");
            summaryLines.AppendLine($"Sub Agents: skipped {result.SubAgentsSkipped} of {result.SubAgentsTotal}");

            if (result.ErrorCount > 0)
            {
                summaryLines.AppendLine();
                summaryLines.AppendLine($"{result.ErrorCount} row(s) failed to import:");
                int shown = 0;
                foreach (var err in result.Errors)
                {
                    summaryLines.AppendLine(err);
                    // Lists at most 20 errors and then a count of the rest; the check runs after
                    // printing, so exactly 20 lines are shown before the "more" line. Example: 25
                    // errors prints 20 and "… and 5 more".
                    if (++shown >= 20 && result.Errors.Count > shown)
                    {
                        summaryLines.AppendLine($"… and {result.Errors.Count - shown} more");
                        break;
                    }
                }
            }

            // Pick the title and icon based on outcome — tick for all-clear,
            // warning sign for partial or failed imports.
            var (title, icon) = result.Success
                ? ("Import complete", "✅")
                : (result.EventsImported > 0 ? ("Import finished with issues", "⚠️") : ("Import failed", "⚠️"));

            // The success dialog is used for all outcomes here; only an exception reaches the
            // error dialog.
            await ShowSuccessDialog($"{icon} {title}", summaryLines.ToString().Trim());
        }
        catch (Exception ex)
        {
            await ShowErrorDialog(
                "Legacy Import Failed",
                "An error occurred while reading the legacy Access database.\n\n" +
                ex.Message +
                "\n\nMake sure no other application has the Access database open exclusively.");
        }
    }

    /// <summary>
    /// Offers only the .csv type for saving. The picker needs the main window handle, or it fails
    /// under WinUI 3 desktop.
    /// </summary>
    private async Task<StorageFile?> PickSaveFileAsync(string suggestedFileName)
    {
        var picker = new FileSavePicker
        {
            SuggestedFileName = suggestedFileName
        };
        picker.FileTypeChoices.Add("CSV File", new[] { ".csv" });

        // Desktop apps must attach the picker to a window handle before showing it.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Application.Current).MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        return await picker.PickSaveFileAsync();
    }

    /// <summary>
    /// Returns the given path if no file already exists there; otherwise returns a path with a
    /// (2), (3), ... suffix before the extension so existing files are never overwritten.
    /// </summary>
    private static string GetUniqueFilePath(string filePath)
    {
        // Returns the input unchanged when nothing exists there, so the first export of the day
        // keeps the plain name.
        if (!File.Exists(filePath)) return filePath;
        // A root-only path gives a null directory; the empty string then makes Combine produce a
        // relative file name.
        string dir = Path.GetDirectoryName(filePath) ?? "";
        string name = Path.GetFileNameWithoutExtension(filePath);
        string ext = Path.GetExtension(filePath);
        int n = 2;
        string candidate;
        do { candidate = Path.Combine(dir, $"{name} ({n}){ext}"); n++; }
        while (File.Exists(candidate));
        return candidate;
    }

    private async Task<StorageFile?> PickOpenFileAsync()
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };
        // Only .csv files can be picked, and the legacy Access import uses this same picker.
        picker.FileTypeFilter.Add(".csv");

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Application.Current).MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        return await picker.PickSingleFileAsync();
    }

    private async Task<StorageFolder?> PickFolderAsync()
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };
        // The folder picker needs at least one filter entry, so "*" is added.
        picker.FileTypeFilter.Add("*");

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Application.Current).MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        return await picker.PickSingleFolderAsync();
    }

    /// <summary>
    /// Doubles each embedded quote so the value can sit inside the surrounding quotes the callers
    /// write. Null and empty both become an empty string. Commas and line breaks are left as they
    /// are and rely on the surrounding quotes.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        return value.Replace("\"", "\"\"");
    }

    /// <summary>
    /// Returns an empty string for null; otherwise formats the value the same way the exports do.
    /// </summary>
    private static string FormatDateTimeOrEmpty(DateTime? dateTime)
    {
        return dateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;
    }

    /// <summary>
    /// Splits one CSV line on commas outside double quotes; a doubled quote inside a quoted field
    /// yields one literal quote. Quote characters are not kept in the output. Example:
    /// a,"b,c","d""e" gives a | b,c | d"e. A line that is empty or has no commas yields a single
    /// element, so the result is never empty.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        bool inQuotes = false;
        var current = new StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                // The doubled-quote check applies only inside quotes; outside quotes every quote
                // character just toggles the state.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    // An opening or closing quote toggles state without being appended, so a field
                    // like x"y"z reads as xyz and any comma between the quotes stays in the field.
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last field has no trailing comma, so it is added after the loop; a line ending in a
        // comma therefore yields a final empty field.
        result.Add(current.ToString());
        return result.ToArray();
    }
}
