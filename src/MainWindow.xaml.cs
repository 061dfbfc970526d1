/*
 * Sets the window title from the current app version, and on first request waits for the window to
 * load, then hands the WebView control to WebView2Helper with options. Those options cover dev
 * tools in debug mode, allowed hosts, profile wiping and the remote start URL, and JSON web
 * messages are routed to WebNativeCommunicationService. Closing the window calls
 * WebView2Helper.DisposeAll.
 */
using BMS_PC.Common;
using BMS_PC.Helper;
using BMS_PC.Helper.AppUpdater;
using BMS_PC.WebNativeCommunication;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace BMS_PC
{
    /// <summary>
    /// MainWindow: container only, WebView2 orchestration lives in WebView2Helper.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the single initialization task; it stays null until InitializeAsync is first
        /// called.
        /// </summary>
        private Task? _initTask;

        public MainWindow()
        {
            InitializeComponent();
            SetWindowTitle();
        }

        /// <summary>
        /// 從 Velopack 取得目前版本並設定視窗標題
        /// 格式：「卡爾世達營管系統 v1.4.0.0」
        /// </summary>
        private void SetWindowTitle()
        {
            var version = AppUpdaterHelper.GetCurrentVersion();
            // With no version found, the title is the app name followed by a trailing space.
            var versionText = version != null ? $"v{version}" : "";
            var appName = "卡爾世達營管系統";
            Title = $"{appName} {versionText}";
        }

        /// <summary>
        /// 幂等：第二次呼叫直接返回同一個 task。
        /// </summary>
        public Task InitializeAsync() => _initTask ??= Initialize();

        private Task WaitForLoadedAsync()
        {
            // A window that is already loaded will not raise Loaded again, so waiting on it would
            // never finish.
            if (IsLoaded) return Task.CompletedTask;
            var tcs = new TaskCompletionSource();
            void OnLoaded(object? s, RoutedEventArgs e)
            {
                // Unsubscribing first keeps a later Loaded event from calling SetResult on a
                // completed source, which would throw.
                Loaded -= OnLoaded;
                tcs.SetResult();
            }
            Loaded += OnLoaded;
            return tcs.Task;
        }

        private async Task Initialize()
        {
            try
            {
                await WaitForLoadedAsync();
                await WebView2Helper.InitializeAsync(WebView, new WebView2Helper.Options(
                    EnableDevTools: Consts.DEBUG_MODE,
                    AllowedHosts: Consts.ALLOW_HOSTS,
                    OnWebMessageJson: json => WebNativeCommunicationService.DoAction(WebView, json),
                    WipeProfileOnStart: true,
                    OnExternalOpen: url => { },
                    InitialUrl: Consts.WEBVIEW2_REMOTE_URL
                ), null);
            }
            catch (Exception ex)
            {
                // Failures are caught here, so the cached task still completes normally and later
                // InitializeAsync calls do not retry.
                MessageBox.Show("初始化失敗。\n" + ex.Message, "啟動失敗", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            WebView2Helper.DisposeAll();
            base.OnClosed(e);
        }
    }
}
