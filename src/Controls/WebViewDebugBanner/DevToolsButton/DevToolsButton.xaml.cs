/*
 * Wraps an inner button and re-raises each of its clicks as this control's own bubbling Click
 * routed event, so a parent can subscribe to Click on DevToolsButton as on an ordinary button.
 */
using System.Windows;
using System.Windows.Controls;

namespace BMS_PC.Controls.WebViewDebugBanner.DevToolsButton
{
    /// <summary>
    /// DevToolsButton.xaml 的互動邏輯
    /// </summary>
    public partial class DevToolsButton : UserControl
    {
        // ==================== 路由事件 ====================
        /// <summary>
        /// 點擊事件
        /// </summary>
        public static readonly RoutedEvent ClickEvent =
            EventManager.RegisterRoutedEvent(nameof(Click), RoutingStrategy.Bubble, 
                typeof(RoutedEventHandler), typeof(DevToolsButton));
        public event RoutedEventHandler Click { add { AddHandler(ClickEvent, value); } remove { RemoveHandler(ClickEvent, value); } }

        public DevToolsButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A new args object for ClickEvent makes this control the event's source; the inner
        /// button's Click is not marked handled, so it still bubbles separately.
        /// </summary>
        private void MainButton_Click(object sender, RoutedEventArgs e)
        {
            // 複製一份新的 RoutedEventArgs，重新繞一次 Bubble
            RaiseEvent(new RoutedEventArgs(ClickEvent));
        }
    }
}
