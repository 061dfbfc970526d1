/*
 * Read-only app-wide settings: the remote web page address, the release download address, the
 * allowed host names, the update policy file name and the debug switches.
 */
namespace BMS_PC.Common
{
    public class Consts
    {
        public static readonly string WEBVIEW2_REMOTE_URL = "https://portal.example/bms-app";
        public static readonly string UPDATE_URL = "https://portal.example/download/bms/releases";

        public static readonly string[] ALLOW_HOSTS = new string[] {
            // remote url host
            "portal.example",
            "sit.example",
            "203-0-113-10.example",
        };

        public static readonly string UPDATE_POLICY_FILE_NAME = "update-policy.json";

        public static readonly bool DEBUG_MODE = false;
        public static readonly string DEBUG_DEVICE_UNIQUE = "";
    }
}
