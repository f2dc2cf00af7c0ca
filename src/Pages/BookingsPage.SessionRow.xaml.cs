/*
 * Pairs each booking session's stored times with the two time pickers that edit them, and offers
 * an awaitable confirmation dialog that decides whether an unsaved work-surface layout change goes
 * ahead.
 */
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
        private class SessionRow
        {
            public int Id { get; set; }
            public int SetNumber { get; set; }
            public TimeSpan StartTime { get; set; }
            public TimeSpan EndTime { get; set; }
            /// <summary>
            /// The null! initialiser only suppresses nullable warnings; the property stays null
            /// until a picker is assigned.
            /// </summary>
            public TimePicker StartPicker { get; set; } = null!;
            public TimePicker EndPicker { get; set; } = null!;
        }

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
            // Only the primary button returns true; Cancel, Escape or any other dismissal gives a
            // non-Primary result, which callers read as declining the change.
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
    }
}
