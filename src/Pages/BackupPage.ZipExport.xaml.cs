/*
 * Exports seven database tables as one timestamped, indented JSON backup. The click handler
 * disables the button and shows a status line, then runs the reads, serialization and file writes
 * on a worker thread. That work catches its own errors and returns a success flag and message. The
 * handler shows the message in a success or warning colour, then re-enables the button.
 */
using CyroTec.Backup;
using CyroTec.Data;
using CyroTec.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.IO.Compression;
using System.Text.Json;
using Windows.Storage.Pickers;

namespace CyroTec.Pages;

public sealed partial class BackupPage : Page
{
    private async void btnExport_Click(object sender, RoutedEventArgs e)
    {
        // Stays disabled until the worker finishes, so a second click cannot start an overlapping
        // export.
        btnExport.IsEnabled = false;
        txtExportStatus.Visibility = Visibility.Visible;
        txtExportStatus.Text = "Building backup...";
        txtExportStatus.Foreground =
            (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["DarkGreenBrush"];

        // Task.Run keeps database reads and file I/O off the UI thread, and the await resumes on
        // the UI thread for the status updates below.
        var result = await Task.Run(() =>
        {
            try
            {
                // Each export uses a fresh context, and AsNoTracking skips change tracking because
                // the rows are only read and serialized.
                using var db      = new EventsDbContext();
                var       bands   = db.Bands.AsNoTracking().ToList();
                var       venues  = db.Venues.AsNoTracking().ToList();
                var       bookings = db.Bookings.AsNoTracking().ToList();
                var       agents  = db.SubAgents.AsNoTracking().ToList();
                var       nominals = db.NominalAccounts.AsNoTracking().ToList();
                var       costs   = db.CostEntries.AsNoTracking().ToList();
                var       events  = db.Events.AsNoTracking().ToList();
                var       settings = AppSettings.Load();

                var json = JsonSerializer.Serialize(new
                {
                    version       = AppVersion.Display,
                    exported_at   = DateTime.Now.ToString("O"),
                    bands,
                    venues,
                    bookings,
                    subAgents      = agents,
                    nominalAccounts = nominals,
                    costEntries    = costs,
                    events
                }, new JsonSerializerOptions { WriteIndented = true });

                var backupFolder = AppSettings.GetDefaultBackupFolder();
                Directory.CreateDirectory(backupFolder);

                // The timestamp has one-second resolution, so two exports in the same second get
                // the same name and the later write replaces the file.
                var fileName = $"backup_data_{DateTime.Now:yyyyMMdd_HHmmss}.json";
                var filePath = Path.Combine(backupFolder, fileName);
                File.WriteAllText(filePath, json);

                // The cloud copy is written only when it is enabled, has a non-empty path and the
                // folder exists; otherwise only the local file is written.
                if (settings.CloudBackupEnabled &&
                    !string.IsNullOrEmpty(settings.CloudFolderPath) &&
                    Directory.Exists(settings.CloudFolderPath))
                {
                    // If this write throws, the local file already exists, yet the catch reports
                    // the export as failed.
                    File.WriteAllText(Path.Combine(settings.CloudFolderPath, fileName), json);
                }

                return (Ok: true, msg: $"? Backup saved as {fileName}", path: filePath);
            }
            catch (Exception ex)
            {
                // Every exception from reading, serializing or writing lands here, so the lambda
                // always returns and the button is always re-enabled.
                return (Ok: false, msg: $"? Export failed: {ex.Message}", path: string.Empty);
            }
        });

        txtExportStatus.Text = result.msg;
        txtExportStatus.Foreground = result.Ok
            ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AllGoodBrush"]
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ConcerningBrush"];
        btnExport.IsEnabled = true;
    }
}
