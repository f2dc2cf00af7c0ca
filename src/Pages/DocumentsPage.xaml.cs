/*
 * Browses the documents folder as a tree of subfolders beside a list of the files in the chosen
 * one. It lets the user add files, create or delete empty folders and open items in Windows.
 * LoadData reads the Document records once to map each attached file's full path to a category and
 * owner label. It then calls LoadFolders, which rebuilds the tree, selects _currentFolder and
 * calls LoadFiles. _currentFolder is the state every handler shares: folder actions change it and
 * call LoadFolders, while adding files calls only LoadFiles.
 */
using CyroTec.Helpers;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using Windows.System;

namespace CyroTec.Pages;

/// <summary>
/// The folders and files under the documents folder, where the artiste and venue pages also keep
/// the documents they attach.
/// </summary>
public sealed partial class DocumentsPage : Page
{
    /// <summary>
    /// The folder whose files are shown; LoadFolders resets it to the root if it no longer exists.
    /// </summary>
    private string _currentFolder = AppPaths.DocumentsFolder;
    /// <summary>Full path of each attached document → its category and the artiste or venue.</summary>
    private Dictionary<string, string> _attachedLabels = new(StringComparer.OrdinalIgnoreCase);

    public DocumentsPage()
    {
        InitializeComponent();
        // Not awaited, so the page appears before the database read; a null context skips the
        // labels, but the folders still load.
        LoadData();
    }

    // ===== DATA =====
    private async void LoadData()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DocumentsFolder);

            using var context = DatabaseService.Instance.GetContext();
            if (context != null)
            {
                var docs = await context.Documents
                    .Include(d => d.Band)
                    .Include(d => d.Venue)
                    .ToListAsync();
                _attachedLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in docs)
                {
                    var owner = d.Band?.Name ?? d.Venue?.Name ?? string.Empty;
                    // Keys are normalised full paths, so they match FileInfo.FullName in LoadFiles
                    // whatever the case. A TaxForm document "a.pdf" owned by "Ace" maps to "Tax
                    // Form · Ace"; a later record with the same path overwrites an earlier one.
                    _attachedLabels[Path.GetFullPath(Path.Combine(AppPaths.DocumentsFolder, d.FilePath))] =
                        DocumentDisplayItem.CategoryLabel(d.Category) + (owner.Length > 0 ? " · " + owner : "");
                }
            }

            LoadFolders();
        }
        catch (Exception ex)
        {
            await ShowDialog("Load Failed", ex.Message);
        }
    }

    private void LoadFolders()
    {
        var root = AppPaths.DocumentsFolder;
        var rows = new List<FolderRow> { new() { FullPath = root, Name = "Documents", Indent = new Thickness(0) } };
        // Depth-first, so each folder is directly followed by its subfolders, indented 20 pixels
        // per level; a second-level folder gets a left indent of 40.
        void AddChildren(string folder, int depth)
        {
            foreach (var dir in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                rows.Add(new FolderRow { FullPath = dir, Name = Path.GetFileName(dir), Indent = new Thickness(depth * 20, 0, 0, 0) });
                AddChildren(dir, depth + 1);
            }
        }
        AddChildren(root, 1);

        // Falls back to the root when the current folder was deleted or moved outside the app.
        if (!Directory.Exists(_currentFolder)) _currentFolder = root;
        FoldersListView.ItemsSource = rows;
        // Setting SelectedItem raises SelectionChanged, which ignores it because the path already
        // equals _currentFolder; the files are then loaded directly below.
        FoldersListView.SelectedItem = rows.FirstOrDefault(r => r.FullPath == _currentFolder);
        LoadFiles();
    }

    private void LoadFiles()
    {
        // Lists only the files directly in the folder. A file with a matching Document record gets
        // " · " plus its label; any other file gets no category text.
        var files = new DirectoryInfo(_currentFolder).GetFiles()
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => new DocumentDisplayItem
            {
                FileName = f.Name,
                SizeText = DocumentDisplayItem.FormatSize(f.Length),
                DateText = f.LastWriteTime.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
                TypeGlyph = DocumentDisplayItem.GlyphForExtension(f.Extension),
                CategoryText = _attachedLabels.TryGetValue(f.FullName, out var label) ? " · " + label : string.Empty,
                FullPath = f.FullName
            })
            .ToList();

        FilesListView.ItemsSource = files;
        NoFilesText.Visibility = files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SubtitleText.Text = $"{_currentFolder} — {files.Count} file{(files.Count == 1 ? "" : "s")}";
    }

    private void FoldersListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a cleared selection and a re-selection of the folder already shown, so the
        // selection made by LoadFolders doesn't reload the files twice.
        if (FoldersListView.SelectedItem is not FolderRow row || row.FullPath == _currentFolder) return;
        _currentFolder = row.FullPath;
        LoadFiles();
    }

    // ===== FILES =====
    private async void AddFilesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker();
            // A desktop WinUI picker has to be tied to the window handle before it is shown.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Application.Current).Window);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            picker.FileTypeFilter.Add("*");

            var files = await picker.PickMultipleFilesAsync();
            if (files == null || files.Count == 0) return;

            foreach (var file in files)
            {
                // A name already in the folder gets a number: "Contract (2).pdf".
                var dest = Path.Combine(_currentFolder, file.Name);
                // Tries " (2)", " (3)" and so on: with Contract.pdf and Contract (2).pdf present,
                // the copy becomes Contract (3).pdf.
                for (var n = 2; File.Exists(dest); n++)
                    dest = Path.Combine(_currentFolder, $"{Path.GetFileNameWithoutExtension(file.Name)} ({n}){Path.GetExtension(file.Name)}");
                // The copy runs off the UI thread, and a file created in the meantime makes it
                // throw rather than be replaced. Any error stops the loop, so earlier copies stay
                // and the list isn't refreshed.
                await Task.Run(() => File.Copy(file.Path, dest, overwrite: false));
            }
            LoadFiles();
        }
        catch (Exception ex)
        {
            await ShowDialog("Add Files Failed", ex.Message);
        }
    }

    private async void OpenFileButton_Click(object sender, RoutedEventArgs e)
    {
        // Each row's open button carries the file's full path in its Tag; any other sender is
        // ignored.
        if (sender is not Button { Tag: string path }) return;
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            await Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex)
        {
            await ShowDialog("Couldn't Open File", ex.Message);
        }
    }

    // ===== FOLDERS =====
    private async void NewFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var nameBox = new TextBox { Header = "Folder name" };
        var dialog = new ContentDialog
        {
            Title = "New Folder",
            Content = nameBox,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRootHelper.Get(this)
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var name = nameBox.Text.Trim();
        if (name.Length == 0)
        {
            await ShowDialog("Name Required", "Enter a name for the new folder.");
            return;
        }
        // Rejects characters a file name can't hold, and "." and "..", which would point at the
        // current or parent folder.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..")
        {
            await ShowDialog("Invalid Name", $"\"{name}\" can't be used as a folder name.");
            return;
        }

        var path = Path.Combine(_currentFolder, name);
        if (Directory.Exists(path))
        {
            await ShowDialog("Folder Exists", $"A folder named \"{name}\" already exists here.");
            return;
        }

        try
        {
            Directory.CreateDirectory(path);
            // The new folder becomes the current one, and LoadFolders rebuilds the tree and
            // selects it.
            _currentFolder = path;
            LoadFolders();
        }
        catch (Exception ex)
        {
            await ShowDialog("New Folder Failed", ex.Message);
        }
    }

    private async void DeleteFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentFolder == AppPaths.DocumentsFolder)
        {
            await ShowDialog("Delete Folder", "The Documents folder itself can't be deleted.");
            return;
        }
        // Directory.Delete without recursion throws on a folder that isn't empty, so this gives a
        // clear message first.
        if (Directory.EnumerateFileSystemEntries(_currentFolder).Any())
        {
            await ShowDialog("Folder Not Empty", "Only an empty folder can be deleted. Move or delete its contents first.");
            return;
        }
        if (!await ConfirmAsync("Delete Folder", $"Delete the folder \"{Path.GetFileName(_currentFolder)}\"?"))
            return;

        try
        {
            Directory.Delete(_currentFolder);
            // Moves to the parent of the deleted folder, so the view stays near where the user
            // was.
            _currentFolder = Path.GetDirectoryName(_currentFolder) ?? AppPaths.DocumentsFolder;
            LoadFolders();
        }
        catch (Exception ex)
        {
            await ShowDialog("Delete Failed", ex.Message);
        }
    }

    private async void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Launcher.LaunchFolderPathAsync(_currentFolder);
        }
        catch (Exception ex)
        {
            await ShowDialog("Open Failed", ex.Message);
        }
    }

    // ===== DIALOGS =====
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
        // Close is the default button, so pressing Enter answers No.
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

    // ===== NON-XAML TYPES =====
    private sealed class FolderRow
    {
        public string FullPath { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public Thickness Indent { get; init; }
    }
}
