/*
 * Adds files to the selected venue's document list and asks the user before discarding unsaved
 * edits. Adding a document first asks for a category, then opens a file picker. The chosen file is
 * copied into the venue's documents folder, and a Document row is saved through the shared
 * database context. The visible list is then reloaded. Both flows use ContentDialog prompts
 * attached to the page's XamlRoot.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace CyroTec.Pages;

public sealed partial class VenuesPage : Page
{
    #region Documents

    private async void OnAddDocumentClicked(object sender, RoutedEventArgs e)
    {
        // Documents need a persisted venue Id, so nothing happens with no selection or an unsaved
        // new venue.
        if (_selectedVenue == null || _isNewVenue) return;

        try
        {
            var categoryCombo = new ComboBox { Width = 300 };
            foreach (var (label, _) in DocCategories)
            {
                categoryCombo.Items.Add(label);
            }
            // Preselects the seventh category.
            categoryCombo.SelectedIndex = 6;

            var typeDialog = new ContentDialog
            {
                Title = "Document Type",
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = "Select the type of document:" },
                        categoryCombo
                    }
                },
                PrimaryButtonText = "Choose File",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };

            if (await typeDialog.ShowAsync() != ContentDialogResult.Primary) return;

            // A cleared selection (-1) becomes index 0, so the first category is used instead of
            // throwing.
            var category = DocCategories[Math.Max(0, categoryCombo.SelectedIndex)].Cat;

            var picker = new FileOpenPicker();
            // Desktop WinUI pickers must be tied to the main window's handle before
            // PickSingleFileAsync, so Initialize has to run first.
            var hwnd = WindowNative.GetWindowHandle(((App)Application.Current).Window);
            InitializeWithWindow.Initialize(picker, hwnd);
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            picker.FileTypeFilter.Add("*");

            var file = await picker.PickSingleFileAsync();
            if (file == null) return;

            var venueFolder = AppPaths.GetVenueDocumentsFolder(_selectedVenue.Id);
            // Picks a name that is free in the folder, so the non-overwriting copy below does not
            // fail on a duplicate name.
            var fileName = GetUniqueFileName(venueFolder, file.Name);
            var destPath = Path.Combine(venueFolder, fileName);

            // Copy off the UI thread; never overwrite an existing file
            await Task.Run(() => File.Copy(file.Path, destPath, false));

            var fileInfo = new FileInfo(destPath);
            // Stored relative to the documents root, so the record stays tied to that root rather
            // than an absolute location.
            var relativePath = Path.GetRelativePath(AppPaths.DocumentsFolder, destPath);

            var document = new Document
            {
                VenueId = _selectedVenue.Id,
                FileName = fileName,
                FilePath = relativePath,
                Category = category,
                FileSize = fileInfo.Length,
                UploadDate = DateTime.Now
            };

            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            context.Documents.Add(document);
            await context.SaveChangesAsync();
            // Reloads from the database so the new row appears in the list.
            LoadDocuments(_selectedVenue.Id);
        }
        catch (Exception ex)
        {
            // The handler is async void, so picker, copy and save errors are caught and shown
            // here.
            await ShowErrorDialog("Add Document Failed", ex.Message);
        }
    }

    #endregion

    #region Unsaved Changes

    /// <summary>
    /// Returns true when there is nothing to lose or the user picks Discard. Cancel is the default
    /// button, so pressing Enter keeps the edits.
    /// </summary>
    private async Task<bool> ConfirmDiscardChangesAsync()
    {
        if (!_hasUnsavedChanges) return true;

        var dialog = new ContentDialog
        {
            Title = "Unsaved Changes",
            Content = "You have unsaved changes. Do you want to discard them?",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Go Back",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRootHelper.Get(this)
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    #endregion
}
