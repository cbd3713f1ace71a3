using System.Linq;
using ImageConvert;
using ImageConvert.Views;
using Xamarin.Forms;
using Xunit;

namespace AppTests
{
    public class StartTests
    {
        static int Logins()
        {
            return AppHost.ServerLines().Count(l => l.StartsWith("login device"));
        }

        // App's MainPage is the AppShell with the three tabs; HomeViewModel gets the config and logs the device in
        [Fact]
        public void StartShowsTheTabsAndLogsIn()
        {
            using var host = new AppHost();
            int logins = Logins();
            Assert.IsType<AppShell>(host.App.MainPage);
            Assert.IsType<HomePage>(host.Shell.CurrentPage);
            host.RunUntil(() => User.Shared().userInfo != null && Logins() > logins);
            Assert.NotNull(User.Shared().appCfg);
            Assert.IsType<FilesPage>(host.ShowTab(1));
            Assert.IsType<UserPage>(host.ShowTab(2));
        }
    }
}
