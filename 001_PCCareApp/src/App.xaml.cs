using System.Windows;

namespace PCCare.App;

public partial class App : Application
{
    /// <summary>先过登录（授权检查），没通过就退出，什么都不能绕过它。</summary>
    private void OnStartup(object sender, StartupEventArgs e)
    {
        if (new LoginWindow().ShowDialog() != true) { Shutdown(); return; }
        Shutdown();
    }
}
