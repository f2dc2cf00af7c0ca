/*
 * Handles the three OneDrive restore buttons on the backup page, for the database, documents and
 * photos. Each handler follows the same path. It asks OneDriveSyncService whether a remote copy
 * exists, and if not it shows an info dialog and stops. Otherwise it asks for confirmation, awaits
 * the matching restore call and refreshes the page's sync info. It then reports the returned
 * Success and Message in a success or error dialog, and any exception along the way ends in an
 * error dialog.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using CyroTec.Helpers;
using CyroTec.Services;

namespace CyroTec.Pages
{
    public sealed partial class BackupPage : Page
    {
        /// <summary>
        /// Because this is an async void event handler, nothing can await it or catch its
        /// exceptions from outside, so the try block wraps the whole flow: the info lookup, both
        /// dialogs and the restore.
        /// </summary>
        private async void BtnRestoreOneDriveDatabase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var info = OneDriveSyncService.GetOneDriveDatabaseInfo();
                // Stopping here means the user is never asked to confirm a download when there is
                // nothing to download.
                if (!info.Exists)
                {
                    await ShowInfoDialog("No OneDrive Copy",
                        "There is no database in OneDrive to download. Upload your local database first.");
                    return;
                }

                // DefaultButton is Close, so the keyboard default is Cancel for an action that
                // replaces the local database. XamlRoot is set so the dialog has a root to open
                // in. The date uses a 24-hour day, month-abbreviation, year, time layout.
                var dialog = new ContentDialog
                {
                    Title = "Download Database from OneDrive",
                    Content = $"This will replace your local database with the OneDrive copy.\n" +
                              $"A safety backup will be created first.\n\n" +
                              $"OneDrive copy: {info.DisplaySize}, {info.LastModified:dd MMM yyyy HH:mm}\n\n" +
                              $"Continue?",
                    PrimaryButtonText = "Download",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRootHelper.Get(this)
                };

                // Any result other than Primary, including Cancel or a dismissal, returns before
                // the restore call, leaving local data untouched.
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

                var result = await OneDriveSyncService.RestoreDatabaseFromOneDriveAsync();
                // The refresh runs whether the restore succeeded or failed, and before the result
                // dialog, so the page reflects the state after the attempt.
                RefreshOneDriveSyncInfo();

                if (result.Success)
                    await ShowSuccessDialog("Database Restored", result.Message);
                else
                    await ShowErrorDialog("Restore Failed", result.Message);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Restore Error", ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the database restore. The dialog shows info.Summary instead of a size and
        /// date, and says that local files that are newer are kept.
        /// </summary>
        private async void BtnRestoreOneDriveDocuments_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var info = OneDriveSyncService.GetOneDriveDocumentsInfo();
                if (!info.Exists)
                {
                    await ShowInfoDialog("No OneDrive Documents",
                        "There are no documents in OneDrive to download. Upload your local documents first.");
                    return;
                }

                var dialog = new ContentDialog
                {
                    Title = "Download Documents from OneDrive",
                    Content = $"This will copy newer files from OneDrive to your local folders.\n" +
                              $"Existing local files that are newer will not be overwritten.\n\n" +
                              $"OneDrive: {info.Summary}\n\n" +
                              $"Continue?",
                    PrimaryButtonText = "Download",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRootHelper.Get(this)
                };

                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

                var result = await OneDriveSyncService.RestoreDocumentsFromOneDriveAsync();
                // The refresh again runs on both outcomes, before the result dialog.
                RefreshOneDriveSyncInfo();

                if (result.Success)
                    await ShowSuccessDialog("Documents Restored", result.Message);
                else
                    await ShowErrorDialog("Restore Failed", result.Message);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Restore Error", ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the documents restore, using the photos info and restore calls of the same
        /// service.
        /// </summary>
        private async void BtnRestoreOneDrivePhotos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var info = OneDriveSyncService.GetOneDrivePhotosInfo();
                if (!info.Exists)
                {
                    await ShowInfoDialog("No OneDrive Photos",
                        "There are no photos in OneDrive to download. Upload your local photos first.");
                    return;
                }

                var dialog = new ContentDialog
                {
                    Title = "Download Photos from OneDrive",
                    Content = $"This will copy newer photos from OneDrive to your local photos folder.\n" +
                              $"Existing local photos that are newer will not be overwritten.\n\n" +
                              $"OneDrive: {info.Summary}\n\n" +
                              $"Continue?",
                    PrimaryButtonText = "Download",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRootHelper.Get(this)
                };

                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

                var result = await OneDriveSyncService.RestorePhotosFromOneDriveAsync();
                RefreshOneDriveSyncInfo();

                if (result.Success)
                    await ShowSuccessDialog("Photos Restored", result.Message);
                else
                    await ShowErrorDialog("Restore Failed", result.Message);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. A failure the service reports without
                // throwing goes through the "Restore Failed" branch above.
                await ShowErrorDialog("Restore Error", ex.Message);
            }
        }
    }
}
