using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Diagnostics;
using System.Linq;
using Windows.UI;
using WinRT;
using System.Threading.Tasks;
using Windows.System;

namespace CyroTec.Pages
{
    public sealed partial class BookingsPage : Page
    {
        /// <summary>
        /// Holds one set's times together with the pickers that edit them.
        /// </summary>
        private class SessionRow
        {
            public int Id { get; set; }
            public int SetNumber { get; set; }
            public TimeSpan StartTime { get; set; }
            public TimeSpan EndTime { get; set; }
            public TimePicker StartPicker { get; set; } = null!;
            public TimePicker EndPicker { get; set; } = null!;
        }

        /// <summary>
        /// Returns true only when the primary button is chosen; closing or cancelling returns
        /// false.
        /// </summary>
        private async Task<bool> ConfirmWorkSurfaceChange()
        {
            var dialog = new ContentDialog
            {
                Title = "Unsaved Work Surface Changes",
                Content = "You have modified the work surface without saving.\n\nContinuing will update the on-screen rendering, but you must click 'Export PDF' immediately to download a professional copy. Refreshing this page or switching accounts will lose changes.\n\nProceed with this layout change?",
                PrimaryButtonText = "Apply & Continue",
                CloseButtonText = "Cancel Change",
                XamlRoot = XamlRoot,
                Style = Application.Current.Resources["DefaultContentDialogStyle"] as Style
            };
            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        }

        /// <summary>
        /// async void because it is started from UI code without awaiting; exceptions here are not
        /// observed by callers.
        /// </summary>
        private async void ShowPosterDialog(Booking fullBooking)
        {
            // --- GENERATOR PANEL ---
            var genPanel = new StackPanel { Spacing = 15, Margin = new Thickness(0, 5, 0, 10) };
            genPanel.Children.Add(new FontIcon { Glyph = "\uE8FC", FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 16, 185, 129)) });

            var genCombo = new ComboBox { Header = "Select Poster Dimensions", SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            genCombo.Items.Add("A4 (Portrait - Standard Paper)");
            genCombo.Items.Add("A3 (Portrait - Featured Display)");
            genCombo.Items.Add("A3 (Landscape - Wide Banner)");
            genCombo.Items.Add("A2 (Portrait - High-Impact Poster)");
            genPanel.Children.Add(genCombo);

            var designerCombo = new ComboBox
            {
                Header = "Select Design Style",
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardSurfaceBrush"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextPrimaryBrush"],
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CountryGoldBrush"],
                BorderThickness = new Thickness(2)
            };
            designerCombo.Items.Add("Countrygold Classic (Serif Fonts & Premium Gold Layout)");
            designerCombo.Items.Add("Rustic Dark (Rustic Dark Design with Burnt Frame)");
            designerCombo.Items.Add("Country Crimson (Rodeo Blue Dark Gradient with Red Frame)");
            designerCombo.Items.Add("Executive Minimal (Sleek, High-End Ecommerce Aesthetic)");
            genPanel.Children.Add(designerCombo);

            var paymentStatusText = new TextBlock
            {
                Text = fullBooking.PosterPaymentStatus.ToUpper(),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 16, 185, 129)),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            genPanel.Children.Add(new TextBlock { Text = "Mock Status Simulator", FontWeight = FontWeights.SemiBold, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CountryGoldBrush"], Margin = new Thickness(0, 15, 0, 5) });

            var statusCombo = new ComboBox { Header = "Select Status", SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            statusCombo.Items.Add("Unpaid Preview");
            statusCombo.Items.Add("Finalization Pending");
            statusCombo.Items.Add("Paid Variant");
            // Same index-to-label and colour rules as the edit dialog; only the label changes
            // here, not the booking.
            statusCombo.SelectionChanged += (s, e) => { if (statusCombo.SelectedIndex == 0) { paymentStatusText.Text = "UNPAID"; paymentStatusText.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 239, 68, 68)); } else if (statusCombo.SelectedIndex == 1) { paymentStatusText.Text = "PENDING FINALIZATION"; paymentStatusText.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 245, 158, 11)); } else { paymentStatusText.Text = "PAID"; paymentStatusText.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 16, 185, 129)); } };
            genPanel.Children.Add(statusCombo);
            genPanel.Children.Add(paymentStatusText);

            var genDialog = new ContentDialog { Title = "📄 Digital Poster Simulator", Content = genPanel, PrimaryButtonText = "Generate & Save to PC", SecondaryButtonText = "Cancel", XamlRoot = XamlRoot, Style = Application.Current.Resources["DefaultContentDialogStyle"] as Style };

            // The generator dialog is hidden first because only one ContentDialog can be open at a
            // time per XamlRoot; the edit dialog then opens in its place.
            genDialog.PrimaryButtonClick += async (s, args) =>
            {
                // Hide must precede showing the next dialog, otherwise the second ShowAsync fails
                // while this one is still open.
                genDialog.Hide();
                await ShowPosterEditDialog(fullBooking);
            };

            await genDialog.ShowAsync();
        }
        /// <summary>
        /// Shows the saved PDF path with options to open, edit or regenerate; each path reopens
        /// this dialog after regeneration.
        /// </summary>
        private async void ShowPosterResultDialog(string pdfPath, Booking fullBooking)
        {
            // --- PREVIEW PANEL ---
            var previewPanel = new StackPanel { Spacing = 15, Margin = new Thickness(0, 5, 0, 10), Width = 320 };
            previewPanel.Children.Add(new FontIcon { Glyph = "\uE8FC", FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 16, 185, 129)) });
            previewPanel.Children.Add(new TextBlock { Text = "POSTER GENERATED SUCCESSFULLY!", FontWeight = FontWeights.Bold, FontSize = 14, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CountryGoldBrush"], HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
            previewPanel.Children.Add(new TextBlock { Text = $"Preview of {fullBooking.PosterArtworkName}:", Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextPrimaryBrush"], FontSize = 13 });

            var infoThumb = new Border { Height = 340, Width = 230, Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 240, 240, 240)), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Center, BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CountryGoldBrush"], BorderThickness = new Thickness(2), Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow() };
            var thumbStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 15 };
            thumbStack.Children.Add(new FontIcon { Glyph = "\uE8A5", FontSize = 42, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 200, 200, 200)) });
            thumbStack.Children.Add(new TextBlock { Text = "PDF Document Preview", Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 160, 160, 160)), FontSize = 12 });
            thumbStack.Children.Add(new TextBlock { Text = $"Size: {fullBooking.PosterDimension} Print Ready\nRender Engine: QuestPDF v4", Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 130, 130, 130)), FontSize = 10, TextAlignment = TextAlignment.Center });
            infoThumb.Child = thumbStack;
            previewPanel.Children.Add(infoThumb);

            var openPdfBtn = new Button { Content = "Open PDF Document", Padding = new Thickness(10, 6, 10, 6), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            // The file is checked before launching; a missing file does nothing and launch errors
            // are only written to debug output.
            openPdfBtn.Click += async (s, _) => { try { if (System.IO.File.Exists(pdfPath)) { await Windows.System.Launcher.LaunchFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(pdfPath)); } } catch (Exception err) { Debug.WriteLine("Failed to launch PDF: " + err.Message); } };

            var editPosterBtn = new Button { Content = "✏️ Edit Poster Details", Padding = new Thickness(10, 6, 10, 6), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CountrySaddleBrownBrush"], Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextPrimaryBrush"], BorderThickness = new Thickness(0) };
            
            var openFolderBtn = new Button { Content = "Open Local Folder", Padding = new Thickness(10, 6, 10, 6), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CountryGoldBrush"], Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ButtonForegroundOnGoldBrush"], BorderThickness = new Thickness(0) };
            // The folder is opened through the shell so Explorer handles it; any failure is
            // ignored.
            openFolderBtn.Click += (s, _) => { try { var fldr = System.IO.Path.GetDirectoryName(pdfPath); if (fldr != null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = fldr, UseShellExecute = true }); } catch { } };
            
            var scrollBtnsPanel = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Vertical, Spacing = 10 };
            var dropdownsRow = new Grid { ColumnSpacing = 10 };
            dropdownsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dropdownsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Index mapping from the stored dimension text: "A4 Portrait" is 0, "A3 Landscape" 2,
            // "A2 Portrait" 3, and any other value, including an unknown one, falls back to 1 (A3
            // Portrait).
            var rowCombo = new ComboBox { Header = "Paper Dimension", SelectedIndex = fullBooking.PosterDimension == "A4 Portrait" ? 0 : fullBooking.PosterDimension == "A3 Landscape" ? 2 : fullBooking.PosterDimension == "A2 Portrait" ? 3 : 1, HorizontalAlignment = HorizontalAlignment.Stretch };
            rowCombo.Items.Add("A4 (Portrait - Standard Paper)"); rowCombo.Items.Add("A3 (Portrait - Featured Display)"); rowCombo.Items.Add("A3 (Landscape - Wide Banner)"); rowCombo.Items.Add("A2 (Portrait - High-Impact Poster)");
            Grid.SetColumn(rowCombo, 0); dropdownsRow.Children.Add(rowCombo);

            // Stored designer keys map to item order below; an unrecognised key selects 0,
            // Countrygold Classic.
            var rowDesignerCombo = new ComboBox { Header = "Design Style",
                SelectedIndex = fullBooking.PosterDesignerType == "RusticDark" ? 1 : fullBooking.PosterDesignerType == "CountryCrimson" ? 2 : fullBooking.PosterDesignerType == "ExecutiveMinimal" ? 3 : 0,
                HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 54,
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardSurfaceBrush"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextPrimaryBrush"],
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CountryGoldBrush"],
                BorderThickness = new Thickness(2)
            };
            rowDesignerCombo.Items.Add("🏆 Countrygold Classic");
            rowDesignerCombo.Items.Add("🌄 Rustic Dark");
            rowDesignerCombo.Items.Add("🤠 Country Crimson");
            rowDesignerCombo.Items.Add("💎 Executive Minimal");
            Grid.SetColumn(rowDesignerCombo, 1); dropdownsRow.Children.Add(rowDesignerCombo);
            scrollBtnsPanel.Children.Add(dropdownsRow);

            var regenerateBtn = new Button { Content = "Regenerate Poster", Padding = new Thickness(16, 8, 16, 8), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CountryGoldBrush"], Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ButtonForegroundOnGoldBrush"], BorderThickness = new Thickness(0) };

            scrollBtnsPanel.Children.Add(regenerateBtn); scrollBtnsPanel.Children.Add(openPdfBtn); scrollBtnsPanel.Children.Add(openFolderBtn); scrollBtnsPanel.Children.Add(editPosterBtn); previewPanel.Children.Add(scrollBtnsPanel);

            var dialog = new ContentDialog { Title = "Poster Information & Preview", Content = previewPanel, SecondaryButtonText = "Done", XamlRoot = XamlRoot, Style = Application.Current.Resources["DefaultContentDialogStyle"] as Style };
            editPosterBtn.Click += async (s, args) =>
            {
                // The result dialog is closed before the edit dialog opens, for the same
                // one-dialog-at-a-time rule.
                dialog.Hide();
                await ShowPosterEditDialog(fullBooking);
            };
            regenerateBtn.Click += async (s, args) =>
            {
                // Closed before regenerating, since regeneration opens a fresh result dialog.
                dialog.Hide();
                await RegeneratePoster(fullBooking);
            };

            await dialog.ShowAsync();
        }

        /// <summary>
        /// Opens the editing dialog; Save &amp; Regenerate passes the booking unchanged to
        /// RegeneratePoster.
        /// </summary>
        private async Task ShowPosterEditDialog(Booking fullBooking)
        {
            var editPanel = new StackPanel { Spacing = 15, Width = 320 };
            editPanel.Children.Add(new TextBlock { Text = "📝 Edit Poster / Finance Details", FontWeight = FontWeights.Bold, FontSize = 14, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CountryGoldBrush"], HorizontalAlignment = HorizontalAlignment.Center });
            
            // Uses the same dimension-to-index mapping as the result dialog, so the item order
            // added below must stay in step with it.
            var editCombo = new ComboBox { Header = "Select Poster Dimensions", HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = fullBooking.PosterDimension == "A4 Portrait" ? 0 : fullBooking.PosterDimension == "A3 Landscape" ? 2 : fullBooking.PosterDimension == "A2 Portrait" ? 3 : 1 };
            editCombo.Items.Add("A4 (Portrait - Standard Paper)"); editCombo.Items.Add("A3 (Portrait - Featured Display)"); editCombo.Items.Add("A3 (Landscape - Wide Banner)"); editCombo.Items.Add("A2 (Portrait - High-Impact Poster)");
            editPanel.Children.Add(editCombo);

            var editDesignerCombo = new ComboBox { Header = "Select Design Style", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 54,
                SelectedIndex = fullBooking.PosterDesignerType == "RusticDark" ? 1 : fullBooking.PosterDesignerType == "CountryCrimson" ? 2 : fullBooking.PosterDesignerType == "ExecutiveMinimal" ? 3 : 0,
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardSurfaceBrush"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextPrimaryBrush"],
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CountryGoldBrush"],
                BorderThickness = new Thickness(2)
            };
            editDesignerCombo.Items.Add("Countrygold Classic (Serif Fonts & Gold)");
            editDesignerCombo.Items.Add("Rustic Dark (Dark Design with Burnt Frame)");
            editDesignerCombo.Items.Add("Country Crimson (Rodeo Blue Dark Gradient with Red Frame)");
            editDesignerCombo.Items.Add("Executive Minimal (Sleek Ecommerce Aesthetic)");
            editPanel.Children.Add(editDesignerCombo);

            // The text starts as the stored status in green whatever that status is; the colour
            // only follows the selection after the combo changes.
            var editStatusText = new TextBlock { Text = fullBooking.PosterPaymentStatus.ToUpper(), FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 16, 185, 129)), HorizontalAlignment = HorizontalAlignment.Center };
            // Any status other than the first two names selects index 2, "Paid Variant".
            var statusCombo = new ComboBox { Header = "Select Status", SelectedIndex = fullBooking.PosterPaymentStatus == "Unpaid Preview" ? 0 : fullBooking.PosterPaymentStatus == "Finalization Pending" ? 1 : 2 };
            statusCombo.Items.Add("Unpaid Preview"); statusCombo.Items.Add("Finalization Pending"); statusCombo.Items.Add("Paid Variant");
            // Index 0 shows red UNPAID, 1 amber PENDING FINALIZATION, anything else green PAID.
            statusCombo.SelectionChanged += (s, e) => { if (statusCombo.SelectedIndex == 0) { editStatusText.Text = "UNPAID"; editStatusText.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 239, 68, 68)); } else if (statusCombo.SelectedIndex == 1) { editStatusText.Text = "PENDING FINALIZATION"; editStatusText.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 245, 158, 11)); } else { editStatusText.Text = "PAID"; editStatusText.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 16, 185, 129)); } };
            editPanel.Children.Add(statusCombo); editPanel.Children.Add(editStatusText);

            var editDialog = new ContentDialog { Title = "Update Poster Layout & Financials", Content = editPanel, PrimaryButtonText = "Save & Regenerate", SecondaryButtonText = "Cancel", XamlRoot = XamlRoot, Style = Application.Current.Resources["DefaultContentDialogStyle"] as Style };
            editDialog.PrimaryButtonClick += async (s, btnArgs) => 
            {
                // Closed before regeneration opens the result dialog.
                editDialog.Hide();
                await RegeneratePoster(fullBooking);
            };

            await editDialog.ShowAsync();
        }

        /// <summary>
        /// Regenerates the PDF, logs and completes the booking, removes the previous output folder
        /// if it moved, then shows the result.
        /// </summary>
        private async Task RegeneratePoster(Booking fullBooking)
        {
            // Any failure, including database or generation errors, ends the flow silently with no
            // dialog shown.
            try
            {
                using var db = await AppDbContext.CreateAsync();
                // Either lookup may return null; the band falls back to "Unknown Band" for the old
                // folder and both are passed on as they are.
                var band = await db.Bands.FindAsync(fullBooking.BandId);
                var venue = await db.Venues.FindAsync(fullBooking.VenueId);

                // The old folder is computed before generating so it reflects the band and event
                // name as they were; after regeneration the new PDF may land in a different
                // folder.
                var oldPath = GetOldBandFolderForRename(band?.Name ?? "Unknown Band", fullBooking.EventName);

                var newPath = await BookingsService.GeneratePosterPdfAsync(fullBooking);
                // A null path means generation produced no file; nothing is logged, completed or
                // deleted in that case and no dialog appears.
                if (newPath != null)
                {
                    await BookingsService.LogBookingEvent(db, fullBooking.Id, "Poster Updated", "Poster layout and settings changed directly from conversion panel.");
                    // Completion runs on the same context that logged the event, after the PDF
                    // exists.
                    await BookingsService.CompleteBookingAsync(db, fullBooking);
                    
                    var newFolder = System.IO.Path.GetDirectoryName(newPath);
                    // The old folder is deleted only when both paths are known and differ ignoring
                    // case, so regenerating into the same folder never removes the fresh PDF.
                    if (!string.IsNullOrWhiteSpace(oldPath) && !string.IsNullOrWhiteSpace(newFolder) && !string.Equals(oldPath, newFolder, StringComparison.OrdinalIgnoreCase))
                        SafeFileOperations.TryDeleteLocalDirectory(oldPath);

                    // A failure refreshing the central project files is logged and swallowed so
                    // the new poster is still shown to the user.
                    try { await ProjectFilesService.SaveBookingAssetsToCentralProjectFiles(fullBooking, band, venue); } catch (Exception storageEx) { Debug.WriteLine("Failed to refresh central project files on regeneration: " + storageEx.Message); }
                    
                    // Not awaited because the method is async void; RegeneratePoster returns once
                    // the result dialog has been started.
                    ShowPosterResultDialog(newPath, fullBooking);
                }
            }
            catch { }
        }
    }
}
