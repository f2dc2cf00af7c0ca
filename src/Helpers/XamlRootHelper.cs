using Microsoft.UI.Xaml;

namespace CyroTec.Helpers;

/// <summary>The XamlRoot a dialog opened from a page needs.</summary>
public static class XamlRootHelper
{
    public static XamlRoot Get(UIElement element) => element.XamlRoot;
}
