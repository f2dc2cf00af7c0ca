/*
 * Builds the rows of the band list and attaches documents to the selected band. BandRowBuilder
 * turns each Band into a BandListRow, using the page's booking-count and last-booking-date lookups
 * to pick a badge, and dims archived bands. Small holder classes carry captured state for photo
 * deletes and file copies. The add-document flow asks for a category, picks a file, copies it into
 * the band's folder, saves a Document record and reloads the list.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;

namespace CyroTec.Pages;

public sealed partial class BandsPage : Page
{
	private sealed class BandRowBuilder
	{
		public BandsPage Page;

		public SolidColorBrush accent;

		public bool showCounts;

		public bool showDates;

		public SolidColorBrush fadedBrush;

		/// <summary>
		/// Counts win when both flags are set. A date badge appears only if the band has a recorded
		/// last booking, and a date before today switches to fadedBrush.
		/// </summary>
		internal BandListRow CreateRow(Band b)
		{
			// Bands missing from the lookup get 0, so a "0" badge still shows when counts are on.
			int bookingCount = Page._bandBookingCounts.GetValueOrDefault(b.Id);
			string badgeText = "";
			bool hasBadge = false;
			Microsoft.UI.Xaml.Media.Brush badgeBrush = accent;
			if (showCounts)
			{
				badgeText = bookingCount.ToString();
				hasBadge = true;
			}
			else if (showDates && Page._bandLastBookingDates.TryGetValue(b.Id, out var lastDate))
			{
				badgeText = lastDate.ToString("d MMM yy", CultureInfo.InvariantCulture);
				hasBadge = true;
				if (lastDate < DateTime.Today)
				{
					badgeBrush = fadedBrush;
				}
			}
			// Archived bands get a suffix and half opacity; a null name yields just " (Archived)",
			// since concatenation treats null as empty.
			bool isArchived = !b.IsActive;
			return new BandListRow
			{
				Id = b.Id,
				Name = (isArchived ? (b.Name + " (Archived)") : (b.Name ?? "")),
				Genre = (b.Genre ?? ""),
				BookingCount = bookingCount,
				BadgeLabel = badgeText,
				BadgeVisibility = (hasBadge ? Visibility.Visible : Visibility.Collapsed),
				BadgeBrush = badgeBrush,
				IsArchived = isArchived,
				Opacity = (isArchived ? 0.5 : 1.0)
			};
		}
	}

	private sealed class BandCapture
	{
		public Band band;
	}

	private sealed class MainPhotoDeleteHandler
	{
		public string capturedMain;

		public BandsPage Page;

		/// <summary>
		/// If the delete throws, the first alternate is not promoted and the error is swallowed.
		/// The photo buttons are refreshed either way.
		/// </summary>
		internal async void OnDeleteClick(object s, RoutedEventArgs args)
		{
			try
			{
				File.Delete(capturedMain);
				Page.PromoteFirstAltToMain();
			}
			catch
			{
			}
			Page.UpdatePhotoButtonState();
		}
	}

	private sealed class AltPhotoDeleteHandler
	{
		public string capturedAlt;

		public BandsPage Page;

		internal void OnDeleteClick(object s, RoutedEventArgs args)
		{
			try
			{
				// Failures are swallowed, so the buttons are refreshed even if the file remains.
				File.Delete(capturedAlt);
			}
			catch
			{
			}
			Page.UpdatePhotoButtonState();
		}
	}

	private sealed class PickedFile
	{
		public StorageFile file;
	}

	private sealed class FileCopyJob
	{
		public string destPath;

		public PickedFile Source;

		internal void Copy()
		{
			File.Copy(Source.file.Path, destPath, overwrite: true);
		}
	}

	private sealed class SecondFileCopyJob
	{
		public string destPath;

		public PickedFile Source;

		internal void Copy()
		{
			File.Copy(Source.file.Path, destPath, overwrite: true);
		}
	}

	private sealed class BandIdCapture
	{
		public int bandId;
	}

	private sealed class ContextCapture
	{
		public EventsDbContext context;

		public BandIdCapture BandScope;
	}

	private async void AddDocumentButton_Click(object sender, RoutedEventArgs e)
	{
		// A document needs a saved band id, so this does nothing with no selection or an unsaved
		// new band.
		if (_selectedBand == null || _isNewBand)
		{
			return;
		}
		try
		{
			ComboBox categoryCombo = new ComboBox();
			categoryCombo.Width = 300.0;
			foreach (var docCategory in DocCategories)
			{
				categoryCombo.Items.Add(docCategory.Label);
			}
			categoryCombo.SelectedIndex = 6;
			ContentDialog dialog = new ContentDialog
			{
				Title = "Document Type",
				Content = new StackPanel
				{
					Spacing = 8.0,
					Children =
					{
						new TextBlock
						{
							Text = "Select the type of document:"
						},
						categoryCombo
					}
				},
				PrimaryButtonText = "Choose File",
				CloseButtonText = "Cancel",
				DefaultButton = ContentDialogButton.Primary,
				XamlRoot = XamlRoot
			};
			if (await dialog.ShowAsync() != ContentDialogResult.Primary)
			{
				return;
			}
			// SelectedIndex is -1 when nothing is chosen; Math.Max maps that to the first category
			// rather than an out-of-range index.
			DocumentCategory category = DocCategories[Math.Max(0, categoryCombo.SelectedIndex)].Enum;
			FileOpenPicker picker = new FileOpenPicker();
			nint windowHandle = WindowNative.GetWindowHandle(((App)Application.Current).Window);
			// In a desktop WinUI app, the picker must be bound to the main window's handle before
			// it is shown.
			InitializeWithWindow.Initialize(picker, windowHandle);
			picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
			picker.FileTypeFilter.Add("*");
			StorageFile file = await picker.PickSingleFileAsync();
			if (file == null)
			{
				return;
			}
			string bandDocumentsFolder = AppPaths.GetBandDocumentsFolder(_selectedBand.Id);
			string fileName = GetUniqueFileName(bandDocumentsFolder, file.Name);
			string destPath = Path.Combine(bandDocumentsFolder, fileName);
			// The copy runs off the UI thread. With overwrite false, a taken name throws, and the
			// catch reports it.
			await Task.Run(() => File.Copy(file.Path, destPath, overwrite: false));
			FileInfo fileInfo = new FileInfo(destPath);
			// The stored path is relative to the shared documents root, not absolute.
			string relativePath = Path.GetRelativePath(AppPaths.DocumentsFolder, destPath);
			Document document = new Document
			{
				BandId = _selectedBand.Id,
				FileName = fileName,
				FilePath = relativePath,
				Category = category,
				FileSize = fileInfo.Length,
				UploadDate = DateTime.Now
			};
			using EventsDbContext context = DatabaseService.Instance.GetContext();
			if (context == null)
			{
				return;
			}
			context.Documents.Add(document);
			await context.SaveChangesAsync();
			LoadDocuments(_selectedBand.Id);
		}
		catch (Exception ex)
		{
			// Failures in the dialog, picker, copy or save all end up in this error dialog.
			await ShowErrorDialog("Add Document Failed", ex.Message);
		}
	}
}
