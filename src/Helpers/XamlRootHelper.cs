using Microsoft.UI.Xaml;

namespace CyroTec.Helpers;

/// <summary>
/// The XamlRoot a dialog opened from a page needs: the page's own, or the main window's while the
/// page is not in the visual tree.
/// </summary>
public static class XamlRootHelper
{
    public static XamlRoot Get(UIElement element) =>
        element.XamlRoot ?? (Application.Current as App)?.Window?.Content?.XamlRoot!;
}
