// 測試用替身：取代 WebView2 控制項（WPF，Linux 無法載入）與 Consts，
// 讓 WebNativeCommunicationService 的原始檔能在此編譯，並記錄它回覆給網頁的訊息。
using System.Collections.Generic;

namespace Microsoft.Web.WebView2.Wpf
{
    public class WebView2
    {
        /// <summary>
        /// Created up front so the service never reads a null CoreWebView2.
        /// </summary>
        public CoreWebView2 CoreWebView2 { get; } = new();
    }

    public class CoreWebView2
    {
        public List<string> Posted { get; } = new();

        /// <summary>
        /// Collects replies in order instead of sending them.
        /// </summary>
        public void PostWebMessageAsJson(string json) => Posted.Add(json);
    }
}

namespace BMS_PC.Common
{
    public class Consts
    {
        /// <summary>
        /// Makes GetDeviceUnique return "test-device" without reading the registry.
        /// </summary>
        public static readonly bool DEBUG_MODE = true;
        public static readonly string DEBUG_DEVICE_UNIQUE = "test-device";
    }
}
