/*
 * Shows a debug strip for a WebView2 that is visible only while IsDebugMode is true. When
 * IsDebugMode is false, the inner border is collapsed and the control's own height is forced to 0,
 * so it takes no layout space. Visibility is applied once in the constructor and again through the
 * property-changed callback whenever IsDebugMode changes. The WebView property supplies the
 * browser whose developer tools the button handler opens. An uninitialized CoreWebView2, or any
 * exception thrown while opening the tools, is reported in a message box.
 */
using BMS_PC.Controls.WebViewDebugBanner.WebviewUrlBox;
using BMS_PC.Controls.WebViewDebugBanner.DevToolsButton;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;

namespace BMS_PC.Controls.WebViewDebugBanner
{
    /// <summary>
    /// WebView2 除錯工具欄 UserControl
    /// </summary>
    public partial class WebViewDebugBanner : UserControl
    {
        // WebView2 實例
        public static readonly DependencyProperty WebViewProperty =
            DependencyProperty.Register(
                nameof(WebView),
                typeof(WebView2),
                typeof(WebViewDebugBanner),
                new PropertyMetadata(null));

        // 是否為除錯模式
        public static readonly DependencyProperty IsDebugModeProperty =
            DependencyProperty.Register(
                nameof(IsDebugMode),
                typeof(bool),
                typeof(WebViewDebugBanner),
                new PropertyMetadata(false, OnIsDebugModeChanged));

        public WebView2? WebView
        {
            // Nullable: without a bound WebView, the DevTools handler falls through to the
            // not-yet-initialized message.
            get => (WebView2?)GetValue(WebViewProperty);
            set => SetValue(WebViewProperty, value);
        }

        public bool IsDebugMode
        {
            get => (bool)GetValue(IsDebugModeProperty);
            set => SetValue(IsDebugModeProperty, value);
        }

        public WebViewDebugBanner()
        {
            InitializeComponent();
            // Applies the default IsDebugMode of false at construction, because the change
            // callback does not run for a default value; a banner never given IsDebugMode starts
            // at height 0.
            UpdateVisibility();
        }

        // ==================== 事件處理 ====================

        private static void OnIsDebugModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WebViewDebugBanner banner)
            {
                banner.UpdateVisibility();
            }
        }

        private void UpdateVisibility()
        {
            // 控制內部邊框的顯示
            MainBorder.Visibility = IsDebugMode ? Visibility.Visible : Visibility.Collapsed;

            // 控制 UserControl 的總高度
            if (IsDebugMode)
            {
                // Debug 模式啟用時：正常高度
                this.Height = double.NaN; // 自動高度
                this.MinHeight = 0;
            }
            else
            {
                // 非 Debug 模式：高度設為 0，不佔據任何空間
                this.Height = 0;
                this.MinHeight = 0;
            }
        }

        /// <summary>
        /// 開啟 DevTools 按鈕點擊事件
        /// </summary>
        private void DevToolsBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CoreWebView2 stays null until the WebView2 control finishes its asynchronous
                // initialization, so clicks before that reach the information message box.
                if (WebView?.CoreWebView2 != null)
                {
                    WebView.CoreWebView2.OpenDevToolsWindow();
                }
                else
                {
                    MessageBox.Show("WebView2 尚未初始化完成", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"無法打開開發者工具：{ex.Message}", "錯誤", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// URL 欄位的導航請求事件處理
        /// </summary>
        private void UrlBox_NavigateRequested(object sender, NavigateRequestedEventArgs e)
        {
            try
            {
            }
            catch (Exception ex)
            {
                MessageBox.Show($"導航處理失敗：{ex.Message}", "錯誤", MessageBoxButton.OK, MessageBoxImage.Warning);
                e.Handled = true;
            }
        }
    }
}
