/*
 * Integer result codes for web-native messages: 0 for success, 500 for a native error.
 */
namespace BMS_PC.WebNativeCommunication
{
    public static class WebNativeCommunicationCode
    {
        public const int SUCCESS = 0;
        public const int NATIVE_ERROR = 500;
    }
}
