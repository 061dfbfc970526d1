using BMS_PC.Helper.AppUpdater;
using System.Windows;
using Velopack;

namespace BMS_PC
{
    /// <summary>
    /// App.xaml 的互動邏輯：程式進入點
    /// </summary>
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Velopack 必須最先執行：處理安裝/更新掛鉤，並設定 AppUpdaterHelper 的 UpdateManager 所需的 Locator
            VelopackApp.Build().Run();
            base.OnStartup(e);

            var window = new MainWindow();
            window.Show();
            await window.InitializeAsync();
            // 更新視窗以主視窗為 Owner，故主視窗須先顯示
            await AppUpdaterHelper.CheckUpdateAsync(window);
        }
    }
}
