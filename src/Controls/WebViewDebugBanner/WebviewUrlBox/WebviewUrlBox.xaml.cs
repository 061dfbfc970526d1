/*
 * Shows the current address of an attached WebView2 and lets the user edit it and navigate.
 * Setting WebView moves the NavigationCompleted and SourceChanged subscriptions from the old
 * browser to the new one, and each of those events copies CoreWebView2.Source into CurrentUrl
 * through the dispatcher. The action button first enters edit mode; a second press or Enter calls
 * PerformNavigation. PerformNavigation raises the bubbling NavigateRequested event with the typed
 * text and navigates by itself only if no handler marked the event handled. Escape re-reads the
 * browser's address and leaves edit mode. IsEditing is a plain field with change notification, and
 * the control is its own DataContext.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BMS_PC.Controls.WebViewDebugBanner.WebviewUrlBox
{
    /// <summary>
    /// WebView2 URL 欄位控制項
    /// 支持編輯和唯讀顯示模式，允許用戶查看和導航 URL
    /// </summary>
    public partial class WebviewUrlBox : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Backs IsEditing; it starts false, so the control opens in display mode.
        /// </summary>
        private bool _isEditing;


        public static readonly DependencyProperty WebViewProperty =
            DependencyProperty.Register(
                nameof(WebView),
                typeof(WebView2),
                typeof(WebviewUrlBox),
                new PropertyMetadata(null, OnWebViewChanged));

        public static readonly DependencyProperty CurrentUrlProperty =
            DependencyProperty.Register(
                nameof(CurrentUrl),
                typeof(string),
                typeof(WebviewUrlBox),
                new PropertyMetadata(string.Empty));

        public WebView2 WebView
        {
            get => (WebView2)GetValue(WebViewProperty);
            set => SetValue(WebViewProperty, value);
        }

        public string CurrentUrl
        {
            get => (string)GetValue(CurrentUrlProperty);
            set => SetValue(CurrentUrlProperty, value);
        }

        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                // Only a real change notifies, so setting the same value again neither refires
                // PropertyChanged nor queues another focus call.
                if (_isEditing != value)
                {
                    _isEditing = value;
                    OnPropertyChanged(nameof(IsEditing));
                    if (value)
                    {
                        // 延遲聚焦以確保文本框已可見
                        Dispatcher.BeginInvoke(() =>
                        {
                            UrlTextBox.Focus();
                            UrlTextBox.SelectAll();
                        });
                    }
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 導航請求事件
        /// </summary>
        public event NavigateRequestedEventHandler NavigateRequested
        {
            add { AddHandler(NavigateRequestedEvent, value); }
            remove { RemoveHandler(NavigateRequestedEvent, value); }
        }

        public static readonly RoutedEvent NavigateRequestedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(NavigateRequested),
                RoutingStrategy.Bubble,
                typeof(NavigateRequestedEventHandler),
                typeof(WebviewUrlBox));

        public WebviewUrlBox()
        {
            InitializeComponent();
            // Makes bindings in the control's markup resolve against this instance, replacing any
            // DataContext inherited from the parent.
            DataContext = this;
        }

        // ==================== 依賴屬性改變 ====================

        private static void OnWebViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WebviewUrlBox box)
            {
                // Unsubscribing the old browser keeps it from writing into CurrentUrl after the
                // box has been pointed at a different WebView2.
                if (e.OldValue is WebView2 oldWebView)
                {
                    oldWebView.NavigationCompleted -= box.OnWebViewNavigationCompleted;
                    oldWebView.SourceChanged -= box.OnWebViewSourceChanged;
                }

                if (e.NewValue is WebView2 newWebView)
                {
                    newWebView.NavigationCompleted += box.OnWebViewNavigationCompleted;
                    newWebView.SourceChanged += box.OnWebViewSourceChanged;
                    // Reads the address immediately; if CoreWebView2 is still null this does
                    // nothing, and the box stays unchanged until one of the subscribed events
                    // fires.
                    box.UpdateCurrentUrl();
                }
            }
        }

        // ==================== WebView 事件處理 ====================

        private void OnWebViewNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            UpdateCurrentUrl();
        }

        private void OnWebViewSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
        {
            UpdateCurrentUrl();
        }

        // ==================== UI 事件處理 ====================

        /// <summary>
        /// 按鈕點擊事件：根據當前模式執行相應操作
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsEditing)
            {
                // 編輯模式：執行導航
                PerformNavigation();
            }
            else
            {
                // 正常模式：切換到編輯模式
                IsEditing = true;
            }
        }

        /// <summary>
        /// URL 文本框按鍵事件
        /// Enter: 執行導航
        /// Escape: 取消編輯
        /// </summary>
        private void UrlTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                PerformNavigation();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelEditing();
                e.Handled = true;
            }
        }

        // ==================== 私有方法 ====================

        /// <summary>
        /// 更新當前 URL
        /// </summary>
        private void UpdateCurrentUrl()
        {
            // Does nothing while no browser is attached or its core is not initialized, leaving
            // CurrentUrl at its last value.
            if (WebView?.CoreWebView2 != null)
            {
                // The write is queued on the dispatcher instead of done inline, so CurrentUrl
                // changes only after the calling handler returns.
                Dispatcher.BeginInvoke(() =>
                {
                    CurrentUrl = WebView.CoreWebView2.Source;
                });
            }
        }

        /// <summary>
        /// 執行導航到 CurrentUrl 中指定的 URL
        /// </summary>
        private void PerformNavigation()
        {
            // Empty or whitespace input returns early, so no event is raised and edit mode is not
            // left.
            if (string.IsNullOrWhiteSpace(CurrentUrl))
            {
                return;
            }

            // 觸發自定義導航事件
            var args = new NavigateRequestedEventArgs(NavigateRequestedEvent, CurrentUrl);
            // Routed events run their handlers synchronously, so every handler has had the chance
            // to set Handled before the check below.
            RaiseEvent(args);

            // 如果事件未被處理，執行默認導航
            if (!args.Handled && WebView?.CoreWebView2 != null)
            {
                try
                {
                    var url = CurrentUrl.Trim();

                    // 如果缺少協議前綴，添加 https://
                    if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                    {
                        url = "https://" + url;
                        CurrentUrl = url;
                    }

                    WebView.CoreWebView2.Navigate(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"導航失敗：{ex.Message}", "錯誤", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // 恢復到查看模式
            IsEditing = false;
        }

        /// <summary>
        /// 取消編輯，恢復原始 URL
        /// </summary>
        private void CancelEditing()
        {
            // Discards the typed text by re-reading the browser's address if a browser is
            // attached; because that write is deferred, the restored value appears just after edit
            // mode is turned off.
            UpdateCurrentUrl();
            IsEditing = false;
        }

        /// <summary>
        /// 通知屬性已更改
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
