/*
 * Checks for application updates through the Velopack UpdateManager pointed at Consts.UPDATE_URL,
 * and shows them to the user. CheckUpdateAsync runs only in an installed copy. It first builds an
 * UpdateAnalysisResult by comparing the current version with the version in a JSON policy file
 * fetched from the same base URL. It then asks Velopack for an update and, if there is one, shows
 * AppUpdaterWindow modally with the force flag and texts from that analysis. The policy fetch
 * reports failures as HttpStatus/FetchError instead of throwing, and AnalyzeUpdateAsync turns them
 * into a result with no remote version.
 */
using System;
using System.Threading.Tasks;
using Velopack.Sources;
using Velopack;
using System.Reflection;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using BMS_PC.Common; 

namespace BMS_PC.Helper.AppUpdater
{
    /// <summary>
    /// AppUpdaterHelper 主要用來處理應用程式的更新檢查和更新流程。
    /// </summary>
    public static class AppUpdaterHelper
    {
        /// <summary>
        /// 內部使用的 UpdateManager 實例
        /// </summary>
        private static readonly UpdateManager UpdateManager = new(Consts.UPDATE_URL, new UpdateOptions());

        /// <summary>
        /// 更新政策的 JSON 結構
        /// </summary>
        private sealed class UpdatePolicy
        {
            [JsonPropertyName("version")] public string? Version { get; set; }
            [JsonPropertyName("message")] public string? Message { get; set; }

            /// <summary>
            /// Both ignored properties are filled only on the failure paths of
            /// FetchUpdatePolicyAsync; after a successful deserialize HttpStatus stays 0.
            /// </summary>
            [JsonIgnore] public int HttpStatus { get; set; }
            [JsonIgnore] public string? FetchError { get; set; } // 為 null 或空字串代表成功
        }
        /// <summary>
        /// 最近一次更新分析的結果。
        /// </summary>
        public static UpdateAnalysisResult AnalysisResult { get; private set; }
        /// <summary>
        /// The cancellation token reaches only the policy analysis, which runs before the Velopack
        /// check, so IsForce in the window comes from the policy file, not from Velopack's update
        /// info.
        /// </summary>
        public static async Task CheckUpdateAsync(System.Windows.Window? owner = null, CancellationToken ct = default)
        {
            // When the app is not installed, nothing runs and AnalysisResult keeps its previous
            // value.
            if (!UpdateManager.IsInstalled) return;
            AnalysisResult = await AnalyzeUpdateAsync(ct);
            var info = await UpdateManager.CheckForUpdatesAsync();
            // A null result means the feed has no update, so no window is shown even if the policy
            // reported a newer version.
            if (info is null) return;
            
            var win = new AppUpdaterWindow(UpdateManager, info, AnalysisResult.IsForce)
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
            };
            var candidate = owner ?? System.Windows.Application.Current?.MainWindow;
            // A window cannot own itself, and the guard skips that assignment; with an owner,
            // centering switches from the screen to the owner.
            if (candidate is not null && !ReferenceEquals(candidate, win))
            {
                win.Owner = candidate;
                win.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }        
    
            win.UpdateTypeText = AnalysisResult.IsForce ? "必要更新（強制）" : "建議更新";
            win.PolicyMessage = AnalysisResult.PolicyMessage ?? "";
            // RemoteVersion is null when the policy could not be read or parsed, so the target
            // text is then empty.
            win.TargetVersionText = AnalysisResult.RemoteVersion?.ToString() ?? "";
            win.DebugLine = AnalysisResult.Reason;
    
            // ShowDialog blocks until the window closes, so the returned task completes only after
            // the dialog ends.
            win.ShowDialog();
        }

        /// <summary>
        /// 獲取當前應用程式的版本。
        /// </summary>
        /// <returns>回傳一個 SemanticVersion 物件表示當前版本。</returns>
        public static SemanticVersion GetCurrentVersion()
        {
            var asm = Assembly.GetExecutingAssembly().GetName().Version;
            var verByAsm = asm is not null ? new SemanticVersion(asm.Major, asm.Minor, asm.Build) : null;

            var verByInstall = UpdateManager.CurrentVersion;

            // The message boxes only inform the user; none of them stops the method from returning
            // a value.
            if (verByAsm is null && verByInstall is null)
            {
                System.Windows.MessageBox.Show("無法取得任何版本資訊", "錯誤", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            if (verByAsm is not null && verByInstall is null)
            {
                System.Windows.MessageBox.Show("無法取得安裝版本資訊", "錯誤", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            if (verByAsm is null && verByInstall is not null)
            {
                System.Windows.MessageBox.Show("無法取得組件版本資訊", "錯誤", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            if (verByAsm is not null && verByInstall is not null)
            {
                // Example: assembly 1.2.3 and installed 1.2.4 trigger the warning, and 1.2.4 is
                // returned.
                if (verByAsm != verByInstall)
                {
                    System.Windows.MessageBox.Show("組件版本與安裝版本不一致，系統將使用安裝版本進行更新", "錯誤", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }

            // The installed version wins. If both sources are null, null is returned despite the
            // return type, which is what the null check in AnalyzeUpdateAsync handles.
            return verByInstall ?? verByAsm!;
        }
        /// <summary>
        /// 從遠端 Server/CDN 讀取更新政策。
        /// </summary>
        private static async Task<UpdatePolicy> FetchUpdatePolicyAsync(CancellationToken ct)
        {
            try
            {
                // A fresh client with a 6-second timeout is created and disposed per call; the
                // no-cache/no-store headers ask caches not to serve an older policy file.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true
                };

                var uri = Path.Combine(Consts.UPDATE_URL, Consts.UPDATE_POLICY_FILE_NAME);
                using var res = await http.GetAsync(uri, ct);

                var httpStatus = (int)res.StatusCode;
                // The body is read before the status check, although it is only used on success.
                var raw = await res.Content.ReadAsStringAsync(ct);

                if (!res.IsSuccessStatusCode)
                {
                    // 不丟例外，改為回傳結構化結果，方便上層紀錄、決策與顯示
                    return new UpdatePolicy { HttpStatus = httpStatus, FetchError = $"HTTP Not Success: {httpStatus}" };
                }

                // A body that deserializes to null (the JSON literal null) throws here, and the
                // catch below turns that into status 500.
                return JsonSerializer.Deserialize<UpdatePolicy>(raw)
                       ?? throw new JsonException("無法解析更新政策 JSON");
            }
            catch (Exception ex)
            {
                // Every exception, including timeout, cancellation and malformed JSON, becomes
                // HttpStatus 500 with the exception message.
                return new UpdatePolicy { HttpStatus = 500, FetchError = ex.Message };
            }
        }

        /// <summary>
        /// The defaults describe "no update, not forced"; Reason stays "Initial" on both
        /// early-return paths of AnalyzeUpdateAsync.
        /// </summary>
        public class UpdateAnalysisResult
        {
            public bool HasUpdate { get; set; } = false;   // 是否有可用的更新
            public bool IsForce { get; set; } = false;     // 是否強制更新（Major/Minor 差）
            public SemanticVersion? RemoteVersion { get; set; }
            public SemanticVersion? CurrentVersion { get; set; }
            public string PolicyMessage { get; set; } = "";
            public string Reason { get; set; } = "Initial";
        }

        /// <summary>
        /// GetCurrentVersion runs first and may show message boxes before the network request
        /// starts.
        /// </summary>
        public static async Task<UpdateAnalysisResult> AnalyzeUpdateAsync(CancellationToken ct)
        {
            var currentVersion = GetCurrentVersion();
            var updatePolicy = await FetchUpdatePolicyAsync(ct);

            UpdateAnalysisResult result = new UpdateAnalysisResult();
            
            // 當前版本為空視為有問題
            if (currentVersion == null)
            {
                result.PolicyMessage = "無法取得當前版本";
                return result;
            }
            result.CurrentVersion = currentVersion;

            // 任何「讀取/解析」失敗 → 提示可手動更新
            if (!string.IsNullOrEmpty(updatePolicy.FetchError) || string.IsNullOrEmpty(updatePolicy.Version) || !SemanticVersion.TryParse(updatePolicy.Version, out var remoteVersion) || remoteVersion == null)
            {
                // Example: a 404 gives "Update Failed: [404]HTTP Not Success: 404"; a readable
                // policy with an unparsable version gives "[0]" and an empty error.
                result.PolicyMessage = $"Update Failed: [{updatePolicy.HttpStatus}]{updatePolicy.FetchError}";
                return result;
            }
            result.RemoteVersion = remoteVersion;

            // 正常評估是否有更新
            result.HasUpdate = remoteVersion > currentVersion;
            // Example: current 1.2.5, remote 1.3.0 gives HasUpdate true and IsForce true; remote
            // 1.2.9 gives HasUpdate true and IsForce false; remote 1.2.4 gives both false.
            result.PolicyMessage = updatePolicy.Message ?? "";

            // 判斷是否強制更新（大版本號較新，或大版本號相同而中版本號較新）
            result.IsForce = remoteVersion.Major > currentVersion.Major ||
                      (remoteVersion.Major == currentVersion.Major && remoteVersion.Minor > currentVersion.Minor);
            // The text uses ">" regardless of the comparison result.
            result.Reason = $"Remote: {remoteVersion} > Current: {currentVersion}";
            return result;
        }
    }

}
