/*
 * Receives a web-page request as JSON, dispatches its action to a native handler, and posts one
 * JSON reply back to the same WebView2. DoAction reads the action and builds a success reply
 * around the handler's result. On any exception it logs the raw message and builds an error reply
 * instead, and both paths end at a single post. GetDeviceUnique is the only handler, returning a
 * debug id or the registry MachineGuid.
 */
using BMS_PC.Common;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.Text.Json.Nodes;

namespace BMS_PC.WebNativeCommunication
{
    /// <summary>
    /// 網頁與原生端的橋接：處理網頁以 chrome.webview.postMessage 送來的訊息，並回覆一次結果。
    /// 請求：{"action":"..."}
    /// 成功：{"action":"...","code":0,"data":...}；失敗：{"action":"...","code":500,"message":"..."}
    /// </summary>
    public static class WebNativeCommunicationService
    {
        public static void DoAction(WebView2 webView, string json)
        {
            // Declared outside the try so the error reply can echo whatever action was read before
            // the failure; it stays null when parsing fails.
            string? action = null;
            JsonObject reply;
            try
            {
                action = JsonNode.Parse(json)?["action"]?.GetValue<string>();
                reply = new JsonObject
                {
                    ["action"] = action,
                    ["code"] = WebNativeCommunicationCode.SUCCESS,
                    ["data"] = action switch
                    {
                        "getDeviceUnique" => GetDeviceUnique(),
                        _ => throw new NotSupportedException($"不支援的 action：{action}")
                    }
                };
            }
            catch (Exception ex)
            {
                // 任何失敗（JSON 無法解析、缺少或未知的 action、動作內的例外）都記錄並回覆 NATIVE_ERROR
                Utility.Log($"WebNativeCommunicationService 失敗：{ex.Message}\n訊息：{json}");
                reply = new JsonObject
                {
                    ["action"] = action,
                    ["code"] = WebNativeCommunicationCode.NATIVE_ERROR,
                    ["message"] = ex.Message
                };
            }

            webView.CoreWebView2.PostWebMessageAsJson(reply.ToJsonString());
        }

        /// <summary>
        /// 本機唯一識別碼：除錯模式且有設定 DEBUG_DEVICE_UNIQUE 時用它，否則為 Windows 的 MachineGuid
        /// </summary>
        private static string GetDeviceUnique()
        {
            if (Consts.DEBUG_MODE && !string.IsNullOrEmpty(Consts.DEBUG_DEVICE_UNIQUE))
                return Consts.DEBUG_DEVICE_UNIQUE;

            // 以 64 位元檢視讀取，32 位元行程才不會被導向 WOW6432Node（那裡沒有 MachineGuid）
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a non-string value yields null here, and the thrown exception
            // becomes an error reply in DoAction.
            return key?.GetValue("MachineGuid") as string
                ?? throw new InvalidOperationException("無法取得 MachineGuid");
        }
    }
}
