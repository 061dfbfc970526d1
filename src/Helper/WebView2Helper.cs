/*
 * Initializes a WPF WebView2 control in one call and detaches, on request, the event handlers it
 * attached. InitializeAsync first removes the handlers from any earlier run, ensures CoreWebView2
 * exists, and applies the DevTools setting and optional profile wipe. It then attaches a
 * web-message relay, a new-window redirect to the system browser, and, when allowed hosts are
 * given, a redirect for navigations to other hosts; it can also navigate and wait for the first
 * navigation to finish. Each handler is wrapped in an UnSubscription kept in static Subscriptions
 * slots, so initializing a second control detaches the first control's handlers. Hosts match
 * exactly or by a dot-prefixed suffix rule.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;


namespace BMS_PC.Helper
{
    /// <summary>
    /// WebView2 + CoreWebView2 + EventHandler 的「一鍵初始化」與「一鍵清理」工具（事件可反訂閱）
    /// </summary>
    public static class WebView2Helper
    {
        // ===== 設定模型 =====
        public sealed record Options(
            bool EnableDevTools,
            string[]? AllowedHosts = null,           // 例：new[]{ "localhost", "yourapp.example.com" }
            Action<string>? OnWebMessageJson = null, // chrome.webview.postMessage 的處理（JSON 字串）
            bool VerifyMessageSource = false,        // 驗證訊息來源（預設關閉；開啟需 AllowedHosts）
            Action<string>? OnExternalOpen = null,   // 外部連結被交給瀏覽器時回呼
            string? InitialUrl = null,               // 要顯示的初始網址（若希望此 Helper 順便導覽）
            bool WipeProfileOnStart = false          // 初始化時清除 WebView2 設定檔的瀏覽資料（Cookie、快取等）
        );

        // ===== 對外：一鍵初始化 =====
        /// <summary>一鍵完成 WebView2 初始化（含外部瀏覽器攔截與事件串接）。可安全重複呼叫：會先清理上一輪訂閱。</summary>
        public static async Task InitializeAsync(WebView2 webView, Options opts, CoreWebView2Environment? env = null)
        {
            // 先清掉上一輪的訂閱，避免重複註冊
            Subscriptions.DisposeAll();

            // 1) 確保 Core 已初始化
            CoreWebView2 cwv2 = await EnsureInitializedAsync(webView, env);

            // 2) 設定選項
            ConfigureDevTools(cwv2, opts.EnableDevTools);
            if (opts.WipeProfileOnStart)
                await cwv2.Profile.ClearBrowsingDataAsync(); // 須在初始導覽之前

            // 3) 事件串接（可反訂閱）
            if (opts.OnWebMessageJson is not null)
                Subscriptions.WebMessage = WireWebMessageJson(cwv2, opts.OnWebMessageJson,
                    opts.VerifyMessageSource ? opts.AllowedHosts : null);

            // This redirect is attached on every call, whatever the options; onOpen may be null.
            Subscriptions.NewWindow = WireNewWindowToExternalBrowser(cwv2, opts.OnExternalOpen);

            // With no allowed hosts, no navigation filter is attached and every in-page navigation
            // stays inside the control.
            if (opts.AllowedHosts is { Length: > 0 })
                Subscriptions.ExternalNav = WireExternalNavigationToBrowser(cwv2, opts.AllowedHosts, opts.OnExternalOpen);

            // 4) 初始導覽（可選）
            if (!string.IsNullOrWhiteSpace(opts.InitialUrl))
            {
                // Continuations run asynchronously so the code awaiting this task does not run
                // inline inside the NavigationCompleted event handler.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                void OnNavigationCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    cwv2.NavigationCompleted -= OnNavigationCompleted;
                    tcs.TrySetResult(e.IsSuccess);
                }
                // The handler is attached before navigating so the completion cannot be missed; it
                // removes itself after the first completion it sees.
                cwv2.NavigationCompleted += OnNavigationCompleted;

                TryNavigate(webView, opts.InitialUrl);
                bool ok = await tcs.Task;
                // On failure the handlers attached above stay subscribed until DisposeAll or the
                // next InitializeAsync.
                if (!ok) throw new InvalidOperationException("初始導覽失敗或被取消。");
            }
        }

        /// <summary>一鍵解除由 WebView2Helper 管理的所有事件訂閱（可重複呼叫）。</summary>
        public static void DisposeAll() => Subscriptions.DisposeAll();

        // ===== 內部：初始化/設定 =====

        private static async Task<CoreWebView2> EnsureInitializedAsync(WebView2 webView, CoreWebView2Environment? env)
        {
            // An already initialized control is reused as is, and env is then ignored.
            if (webView.CoreWebView2 == null)
            {
                try
                {
                    if (env is null)
                        await webView.EnsureCoreWebView2Async();        // 使用預設環境
                    else
                        await webView.EnsureCoreWebView2Async(env);     // 使用共享環境
                }
                catch (Exception ex)
                {
                    // Any failure from EnsureCoreWebView2Async is wrapped, with the original as
                    // inner exception.
                    throw new InvalidOperationException("WebView2 初始化失敗，可能未安裝 WebView2 Runtime。", ex);
                }
            }
            return webView.CoreWebView2!;
        }

        private static void ConfigureDevTools(CoreWebView2 cwv2, bool enable)
        {
            cwv2.Settings.AreDevToolsEnabled = enable;
        }

        // ===== 對內：事件串接（統一回傳可解除訂閱的物件） =====

        private static UnSubscription WireWebMessageJson(
            CoreWebView2 cwv2,
            Action<string> onMessageJson,
            string[]? allowedHostsOrNull)
        {
            void OnWebMessageReceived(object? _, CoreWebView2WebMessageReceivedEventArgs e)
            {
                // With a null or empty host list (VerifyMessageSource off, or no hosts given),
                // every message is forwarded; e.Source is the page URI, and IsAllowedHost extracts
                // its host.
                if (allowedHostsOrNull is { Length: >0 } && !IsAllowedHost(e.Source, allowedHostsOrNull))
                    return; // 不在白名單就丟棄（確保訊息真的來自你的頁面）

                // WebMessageAsJson is JSON text, so a string posted from the page arrives quoted,
                // e.g. "hi" with the quotes.
                onMessageJson(e.WebMessageAsJson);
            }

            cwv2.WebMessageReceived += OnWebMessageReceived;
            return new UnSubscription(() => cwv2.WebMessageReceived -= OnWebMessageReceived);
        }

        private static UnSubscription WireNewWindowToExternalBrowser(CoreWebView2 cwv2, Action<string>? onOpen)
        {
            void OnNewWindowRequested(object? _, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // The new window is suppressed even when the URL is empty or launching the browser
                // fails.
                e.Handled = true; // 不開 WebView2 新視窗
                var url = e.Uri;
                if (string.IsNullOrWhiteSpace(url)) return;

                try
                {
                    // UseShellExecute lets the OS open the URL with its default handler; onOpen
                    // runs only after a successful start, and exceptions from onOpen are swallowed
                    // too.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    onOpen?.Invoke(url);
                }
                catch { }
            }

            cwv2.NewWindowRequested += OnNewWindowRequested;
            return new UnSubscription(() => cwv2.NewWindowRequested -= OnNewWindowRequested);
        }

        private static UnSubscription WireExternalNavigationToBrowser(
            CoreWebView2 cwv2,
            string[] allowedHosts,
            Action<string>? onOpen)
        {
            void OnNavigationStarting(object? _, CoreWebView2NavigationStartingEventArgs e)
            {
                if (IsExternal(e.Uri, allowedHosts))
                {
                    // The in-control navigation is cancelled before the browser launch, so it
                    // stays cancelled even if the launch fails.
                    e.Cancel = true; // 取消 WebView2 內開
                    try
                    {
                        Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
                        onOpen?.Invoke(e.Uri);
                    }
                    catch { }
                }
            }

            cwv2.NavigationStarting += OnNavigationStarting;
            return new UnSubscription(() => cwv2.NavigationStarting -= OnNavigationStarting);
        }

        private static void TryNavigate(WebView2 webView, string url)
        {
            // An invalid URL is swallowed here, so no navigation starts for it.
            try { webView.Source = new Uri(url); } catch { }
        }

        // ===== URL 判斷/白名單 =====

        private static bool IsExternal(string url, string[] allowedHosts)
        {
            // Relative or unparsable URLs count as external, so the navigation filter sends them
            // to the browser.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return true; // about:blank 或 data: 等 → 視為外部
            if (uri.Scheme is not ("http" or "https"))
                return true;
            return !IsAllowedHost(uri.Host, allowedHosts);
        }

        /// <summary>
        /// Accepts either a bare host or a full URL. A rule ".example.com" matches
        /// "sub.example.com" but not "example.com", which needs its own exact rule.
        /// </summary>
        private static bool IsAllowedHost(string? hostOrUrl, string[] allowedHosts)
        {
            if (string.IsNullOrWhiteSpace(hostOrUrl)) return false;

            var host = hostOrUrl!;
            if (Uri.TryCreate(hostOrUrl, UriKind.Absolute, out var uri))
                host = uri.Host;

            foreach (var rule in allowedHosts)
            {
                // 精確相等（忽略大小寫）
                if (string.Equals(host, rule, StringComparison.OrdinalIgnoreCase))
                    return true;

                // 後綴規則：".example.com" 允許 "sub.example.com"
                if (rule.StartsWith('.') && host.EndsWith(rule, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // An empty rule list allows nothing.
            return false;
        }

        // ===== 反訂閱包裝與集中管理 =====

        private sealed class UnSubscription : IDisposable
        {
            /// <summary>
            /// Set to null after the first Dispose, so repeated Dispose calls unsubscribe only
            /// once.
            /// </summary>
            private Action? _unSubscription;
            public UnSubscription(Action unSubscription) => _unSubscription = unSubscription;
            public void Dispose()
            {
                _unSubscription?.Invoke();
                _unSubscription = null;
            }
        }

        /// <summary>
        /// One slot per handler kind, shared by every control initialized through this helper.
        /// </summary>
        private static class Subscriptions
        {
            public static UnSubscription? WebMessage;
            public static UnSubscription? NewWindow;
            public static UnSubscription? ExternalNav;

            /// <summary>
            /// Each slot is disposed and then cleared, so calling this again, or before any
            /// initialization, does nothing.
            /// </summary>
            public static void DisposeAll()
            {
                WebMessage?.Dispose();
                NewWindow?.Dispose();
                ExternalNav?.Dispose();

                ExternalNav = null;
                NewWindow = null;
                WebMessage = null;
            }
        }
    }
}
