using System;
using System.Linq;
using System.Windows;

namespace AlreLix.Setup
{
    /// <summary>
    /// 安装程序入口: Uninstall.exe 以 /uninstall 启动时进入卸载向导, 否则进入安装向导
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // "/uninstall" is matched case-insensitively at any argument position.
            bool uninstall = e.Args.Any(a => string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase));
            Window window = uninstall ? new UninstallWindow() : new MainWindow();
            // Application.MainWindow points to whichever wizard window was created.
            MainWindow = window;
            window.Show();
        }
    }
}
