/*
 * Delegate type for handlers of URL-carrying navigation request events.
 */
namespace BMS_PC.Controls.WebViewDebugBanner.WebviewUrlBox;

public delegate void NavigateRequestedEventHandler(object sender, NavigateRequestedEventArgs e);
