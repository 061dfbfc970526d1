using System.Windows;

namespace BMS_PC.Controls.WebViewDebugBanner.WebviewUrlBox;

/// <summary>
/// Routed event data carrying the address typed into the debug address box.
/// </summary>
public class NavigateRequestedEventArgs : RoutedEventArgs
{
    public NavigateRequestedEventArgs(RoutedEvent routedEvent, string url) : base(routedEvent)
    {
        Url = url;
    }

    public string Url { get; }
}
