/*
 * Runs DoAction against the stub WebView2 and parses the one JSON reply it posts. The success case
 * gets the stub's debug id back. The theory covers unparsable JSON, whose reply carries a null
 * action, and an unknown action, which is echoed with an error code.
 */
using System;
using System.IO;
using System.Text.Json;
using BMS_PC.WebNativeCommunication;
using Microsoft.Web.WebView2.Wpf;
using Xunit;

namespace BMS_PC.Tests
{
    [Collection("log.txt")]
    public class WebNativeCommunicationServiceTests
    {
        private static JsonElement Reply(string json)
        {
            var webView = new WebView2();
            WebNativeCommunicationService.DoAction(webView, json);
            // Assert.Single fails on zero or several posts, so every test also checks that there
            // is one reply per call.
            return JsonDocument.Parse(Assert.Single(webView.CoreWebView2.Posted)).RootElement;
        }

        [Fact]
        public void GetDeviceUnique_RepliesSuccessWithTheDebugId()
        {
            var reply = Reply("{\"action\":\"getDeviceUnique\"}");

            Assert.Equal("getDeviceUnique", reply.GetProperty("action").GetString());
            Assert.Equal(WebNativeCommunicationCode.SUCCESS, reply.GetProperty("code").GetInt32());
            Assert.Equal("test-device", reply.GetProperty("data").GetString());
        }

        [Theory]
        [InlineData("{not json", null)]
        [InlineData("{\"action\":\"format\"}", "format")]
        public void MalformedOrUnknownMessage_RepliesNativeErrorAndLogs(string json, string? action)
        {
            var reply = Reply(json);

            Assert.Equal(action, reply.GetProperty("action").GetString());
            Assert.Equal(WebNativeCommunicationCode.NATIVE_ERROR, reply.GetProperty("code").GetInt32());
            Assert.False(string.IsNullOrEmpty(reply.GetProperty("message").GetString()));
            // The failure path logs the raw input, so the shared log file must contain it
            // verbatim.
            Assert.Contains(json, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "log.txt")));
        }
    }
}
