/*
 * Dialog for an update described by an UpdateInfo from a Velopack UpdateManager: it asks the user
 * to confirm, then downloads and applies the update while showing progress. Display values are
 * properties that raise PropertyChanged, with the window as its own DataContext. Derived
 * properties such as VersionLine, HasPolicyMessage, LaterButtonText and CancelVisible are
 * announced from the setters they depend on. OnUpdate downloads with a token that OnCancel
 * cancels, maps the reported percentages onto one bar split into segments, and then calls
 * ApplyUpdatesAndRestart; a cancel or a failure re-enables the buttons. Declining a forced update
 * shuts down the application.
 */
using Microsoft.Win32;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Velopack;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BMS_PC.Helper.AppUpdater
{
    /// <summary>
    /// AppUpdaterWindow.xaml 的互動邏輯
    /// </summary>
    public partial class AppUpdaterWindow : Window, INotifyPropertyChanged
    {
        private readonly UpdateManager _mgr;
        private readonly UpdateInfo _info;
        /// <summary>
        /// Not readonly, because a cancelled source cannot be reused, so the cancellation catch in
        /// OnUpdate replaces it.
        /// </summary>
        private CancellationTokenSource _cts = new();

        public string UpdateTypeText { get => _updateTypeText; set { _updateTypeText = value; OnPropertyChanged(); } }
        private string _updateTypeText = "";
        public string TargetVersionText { get => _targetVersionText; set { _targetVersionText = value; OnPropertyChanged(); OnPropertyChanged(nameof(VersionLine)); } }
        private string _targetVersionText = "";
        public string DebugLine { get => _debugLine; set { _debugLine = value; OnPropertyChanged(); } }
        private string _debugLine = "";
        public string PolicyMessage { get => _policyMessage; set { _policyMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasPolicyMessage)); } }
        private string _policyMessage = "";
        public bool HasPolicyMessage => !string.IsNullOrWhiteSpace(PolicyMessage);
        public string VersionLine => $"將更新至版本：{TargetVersionText}";
        public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }
        private string _statusText = "已偵測到更新。";

        public bool IsIndeterminate { get => _isIndeterminate; set { _isIndeterminate = value; OnPropertyChanged(); } }
        private bool _isIndeterminate = false;

        public double Progress { get => _progress; set { _progress = value; OnPropertyChanged(); } }
        private double _progress = 0;

        public bool ButtonsEnabled { get => _buttonsEnabled; set { _buttonsEnabled = value; OnPropertyChanged(); } }
        private bool _buttonsEnabled = true;

        public bool IsForceUpdate
        {
            get => _isForce;
            private set { _isForce = value; OnPropertyChanged(); OnPropertyChanged(nameof(LaterButtonText)); OnPropertyChanged(nameof(CancelVisible)); }
        }
        private bool _isForce = false;


        public string LaterButtonText => IsForceUpdate ? "關閉" : "稍後";
        /// <summary>
        /// Cancel shows only during a non-forced download; _downloading is a plain field, so each
        /// change to it is followed by an explicit CancelVisible notification.
        /// </summary>
        public Visibility CancelVisible => (IsForceUpdate || !_downloading) ? Visibility.Collapsed : Visibility.Visible;

        private bool _downloading = false;

        public AppUpdaterWindow(UpdateManager mgr, UpdateInfo info, bool forceUpdate)
        {
            InitializeComponent();
            DataContext = this;
            _mgr = mgr; _info = info;
            IsForceUpdate = forceUpdate;
            StatusText = "等待用戶確認...";
        }

        private void OnLater(object sender, RoutedEventArgs e)
        {
            if (IsForceUpdate)
            {
                DialogResult = false; // 不更新
                Close();              // 關閉視窗
                // Declining a forced update through this button ends the application instead of
                // letting it continue on the old version.
                Application.Current.Shutdown();  // 強制結束程式
            }
            else
            {
                DialogResult = false; // 不更新（稍後）
                Close();
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Only signals the token; resetting the buttons and state happens when the awaited
            // download throws OperationCanceledException in OnUpdate.
            _cts.Cancel();
            ButtonsEnabled = false;
            StatusText = "正在取消…";
        }

        private async void OnUpdate(object sender, RoutedEventArgs e)
        {
            try
            {
                ButtonsEnabled = false;
                _downloading = true;
                OnPropertyChanged(nameof(CancelVisible));

                var deltas = _info.DeltasToTarget ?? Array.Empty<VelopackAsset>();
                // One segment for each delta package plus one, and never fewer than 1; for
                // example, 2 deltas give 3 segments of about 33.3% each.
                int totalSegments = Math.Max(1, deltas.Length + 1);
                int currentSegment = 1;

                // 進度保險絲：防倒退 + 逐步塞 0–99
                int lastP = -1;
                double lastOverall = 0;

                // 開啟不確定態，顯示「準備中」
                Dispatcher.Invoke(() =>
                {
                    IsIndeterminate = true;      // 不確定態動畫
                    Progress = 0;
                    StatusText = "準備下載更新…";
                });

                await _mgr.DownloadUpdatesAsync(_info, p =>
                {
                    // Invoke runs each report on the UI thread, which also serializes the updates
                    // to the captured lastP, currentSegment and lastOverall.
                    Dispatcher.Invoke(() =>
                    {
                        // 跨段回捲（當前段從高位直接變很低）：切到下一段
                        if (lastP >= 0 && p + 5 < lastP)
                        {
                            // Example: p falling from 98 to 3, more than 5 points below the last
                            // value, is read as the next package starting, so the segment advances
                            // (capped at totalSegments) and p restarts at 0. Smaller dips are
                            // absorbed by the lastOverall clamp.
                            currentSegment = Math.Min(currentSegment + 1, totalSegments);
                            // 讓這次迴圈重新從 0 到 99 推進
                            lastP = -1;
                            p = 0;
                        }

                        // 第一次真正有數字出來，就關掉不確定態（進入精準進度）
                        if (lastP < 0) IsIndeterminate = false;

                        lastP = p;

                        // 段內百分比（0..99）
                        double overall = ((currentSegment - 1) + (p / 100.0)) / totalSegments * 100.0;
                        // Worked example with 3 segments: segment 2 at p = 50 gives (1 + 0.5) / 3
                        // * 100 = 50. The clamp keeps the bar from moving backward, even after
                        // currentSegment stops advancing.
                        if (overall < lastOverall) overall = lastOverall;
                        lastOverall = overall;

                        // 99 → 100：四捨五入會變 100，改用無條件捨去，封頂 99
                        int shown = (int)Math.Floor(Math.Min(99.0, overall));
                        Progress = shown;
                        StatusText = $"下載更新中… {shown}%";
                    });
                }, _cts.Token);

                // 只有「確定這段下載完成」才顯示 100%
                Dispatcher.Invoke(() =>
                {
                    Progress = 100;
                    StatusText = "下載完成，準備安裝…";
                    IsIndeterminate = true;   // 切回不確定態
                });

                // Reached only when the download completed without throwing; Velopack then applies
                // the downloaded update and restarts the application.
                _mgr.ApplyUpdatesAndRestart(_info);
            }
            catch (OperationCanceledException)
            {
                // The old source stays cancelled, so a fresh one is needed before Update can be
                // retried.
                _cts = new CancellationTokenSource();
                StatusText = "已取消下載。";
                ButtonsEnabled = true;
                _downloading = false;
                OnPropertyChanged(nameof(CancelVisible));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "更新失敗：\n" + ex.Message, "更新失敗", MessageBoxButton.OK, MessageBoxImage.Error);
                ButtonsEnabled = true;
                _downloading = false;
                OnPropertyChanged(nameof(CancelVisible));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
