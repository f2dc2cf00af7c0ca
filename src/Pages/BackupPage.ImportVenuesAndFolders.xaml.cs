/*
 * Imports venues from a CSV file chosen by the user, opens the backup, data and OneDrive folders
 * in the system file browser, and supplies folder, open and save pickers tied to the app's main
 * window. The venue import reads the file, turns each data row into a Venue, skips rows already
 * present by name, asks for confirmation through a preview, takes a backup, and only then writes
 * all new venues in one save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace CyroTec.Pages;

public sealed partial class BackupPage : Page
{
    private async void ImportVenues_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            var file = await PickOpenFileAsync();
            if (file == null) return;

            var content = await FileIO.ReadTextAsync(file);
            // Trim also strips the '\r' left by CRLF line endings, and blank lines are dropped
            // before counting rows.
            var lines = JoinQuotedLines(content.Split('\n')).Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();

            // At least a header line plus one data row is required.
            if (lines.Count < 2)
            {
                await ShowErrorDialog("Invalid File", "The CSV file is empty or invalid.");
                return;
            }

            using var context = DatabaseService.Instance.GetContext();
            // With no context the handler returns without telling the user anything.
            if (context == null) return;

            // Get existing venue names for duplicate checking
            var existingNames = (await context.Venues.Select(v => v.Name).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var venuesToImport = new List<Venue>();
            var skippedDuplicates = 0;
            var invalidRows = 0;

            // Starts at 1 so the header row is never imported.
            for (int i = 1; i < lines.Count; i++)
            {
                var values = ParseCsvLine(lines[i]);

                // Rows with fewer than 17 fields are counted as invalid rather than failing the
                // import; column 0 is never read.
                if (values.Length < 17)
                {
                    invalidRows++;
                    continue;
                }

                var name = values[1];

                // Check for duplicate
                if (existingNames.Contains(name))
                {
                    skippedDuplicates++;
                    continue;
                }

                var venue = new Venue
                {
                    Name = values[1],
                    Address = values[2],
                    City = values[3],
                    PostCode = values[4],
                    ContactPerson = values[5],
                    Email = values[6],
                    Phone = values[7],
                    Capacity = ParseInt(values[8]),
                    HasPASystem = ParseBool(values[9]),
                    HasStage = ParseBool(values[10]),
                    HasParking = ParseBool(values[11]),
                    Facilities = values[12],
                    VenueType = values[13],
                    Notes = values[14],
                    IsActive = ParseBool(values[15]),
                    CreatedDate = ParseDateTime(values[16])
                };

                venuesToImport.Add(venue);
            }

            // Show preview and confirm before saving
            var previewConfirmed = await ShowImportPreviewAsync("venues", venuesToImport.Count, skippedDuplicates, invalidRows, file.Name);
            if (!previewConfirmed) return;

            // Create backup BEFORE import
            var backupPath = CreateBackupBeforeImport();

            context.Venues.AddRange(venuesToImport);
            // All venues are written in one save, so an exception leaves none of this batch saved
            // by this call.
            await context.SaveChangesAsync();

            // Refreshes the page's database figures so the new venue count shows.
            LoadDatabaseInfo();

            var message = $"Imported {venuesToImport.Count} venues from {file.Name}";
            if (skippedDuplicates > 0)
            {
                message += $"\nSkipped {skippedDuplicates} duplicates (matched by name)";
            }
            if (backupPath != null)
            {
                message += $"\n\nBackup saved: {Path.GetFileName(backupPath)}";
            }

            await ShowSuccessDialog("Import Complete", message);
        }
        catch (Exception ex)
        {
            // The handler is async void, so any exception that escaped here could not be caught by
            // the caller.
            await ShowErrorDialog("Import Failed", ex.Message);
        }
    }

    private async void OpenDataFolder_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            // Creates the folder if it does not exist yet, so the launcher always has a folder to
            // open.
            Directory.CreateDirectory(AppPaths.BackupsFolder);
            await Windows.System.Launcher.LaunchFolderPathAsync(AppPaths.BackupsFolder);
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Error", $"Could not open folder: {ex.Message}");
        }
    }

    private async void OpenLogsFolder_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            var logsFolder = AppPaths.DataFolder;
            // If the data folder does not exist, the click does nothing.
            if (Directory.Exists(logsFolder))
            {
                await Windows.System.Launcher.LaunchFolderPathAsync(logsFolder);
            }
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Error", $"Could not open folder: {ex.Message}");
        }
    }

    private async void OpenOneDriveFolder_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            // When no OneDrive sync folder is set, the click does nothing.
            if (AppPaths.OneDriveSyncFolder != null)
            {
                Directory.CreateDirectory(AppPaths.OneDriveSyncFolder);
                await Windows.System.Launcher.LaunchFolderPathAsync(AppPaths.OneDriveSyncFolder);
            }
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Error", $"Could not open folder: {ex.Message}");
        }
    }

    #region File Pickers

    private async Task<StorageFolder?> PickFolderAsync()
    {
        var picker = new FolderPicker();
        // WinUI desktop pickers must be bound to a window handle before use, otherwise showing
        // them fails.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Microsoft.UI.Xaml.Application.Current).Window);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        // A folder picker needs at least one file type filter; "*" allows any.
        picker.FileTypeFilter.Add("*");
        return await picker.PickSingleFolderAsync();
    }

    private async Task<StorageFile?> PickOpenFileAsync()
    {
        var picker = new FileOpenPicker();
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Microsoft.UI.Xaml.Application.Current).Window);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        // Only .csv files are offered, matching the CSV import above.
        picker.FileTypeFilter.Add(".csv");
        return await picker.PickSingleFileAsync();
    }

    private async Task<StorageFile?> PickSaveFileAsync(string suggestedFileName)
    {
        var picker = new FileSavePicker();
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Microsoft.UI.Xaml.Application.Current).Window);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        // The save dialog offers a single CSV choice, and the suggested name is shown without its
        // extension.
        picker.FileTypeChoices.Add("CSV File", new List<string> { ".csv" });
        picker.SuggestedFileName = suggestedFileName;
        return await picker.PickSaveFileAsync();
    }

    #endregion
}
