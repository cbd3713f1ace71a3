using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImageConvert;
using ImageConvert.ViewModels;
using ImageConvert.Views;
using Rg.Plugins.Popup.Services;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace AppTests
{
    static class Ui
    {
        public static IEnumerable<Element> All(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(All));

        public static Button Button(Page page, string text) => All(page).OfType<Button>().First(b => b.Text == text);

        // the row of a page's grouped list (UserPage, AccountPage), as the list's template shows it
        public static View Row(Page page, string key)
        {
            var list = page.FindByName<ListView>("listView");
            var items = (ITemplatedItemsList<Cell>)list.TemplatedItems;
            var cells = Enumerable.Range(0, items.Count).SelectMany(g => items.GetGroup(g)).OfType<ViewCell>();
            return cells.FirstOrDefault(c => ((KeyValueModel)c.BindingContext).KeyStr == key)?.View;
        }

        public static string Value(Page page, string key) => ((KeyValueModel)Row(page, key).BindingContext).ValueStr;

        public static Page Top(AppHost host) => host.Shell.CurrentPage;

        public static string LoggedIn(AppHost host)
        {
            host.RunUntil(() => User.Shared().userInfo != null);
            return (string)User.Shared().userInfo["userId"];
        }

        // a second server stand-in with its own state.json; its printed lines go to log
        public static string StartServer(string state, List<string> log)
        {
            string dir = Directory.CreateTempSubdirectory("AppTestsServer").FullName;
            File.WriteAllText(Path.Combine(dir, "state.json"), state);
            string url = AppHost.StartServer(dir, log);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(dir, true);
            return url;
        }

        // a HOME whose plain JSON settings file holds these settings, and where the host keeps this device id
        public static string Home(JObject settings, string deviceId = null)
        {
            string home = Directory.CreateTempSubdirectory("AppTestsHome").FullName;
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(home, true);
            WriteSettings(home, settings);
            if (deviceId != null)
            {
                Directory.CreateDirectory(Path.Combine(home, ".local", "share", "ImageConvert"));
                File.WriteAllText(Path.Combine(home, ".local", "share", "ImageConvert", "device-uuid"), deviceId);
            }
            return home;
        }

        // a picture file (a 1x1 PNG) for the album picks
        public static string Png(AppHost host)
        {
            string file = Path.Combine(host.Home, "shot.png");
            File.WriteAllBytes(file, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
            return file;
        }

        public static string Settings(string home) => Path.Combine(home, "Documents", ".user", "usercfg");

        public static void WriteSettings(string home, JObject settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Settings(home)));
            File.WriteAllText(Settings(home), settings.ToString());
        }

        public static JObject ReadSettings(string home) => JObject.Parse(CryptoHelper.Decrypt(File.ReadAllText(Settings(home))));
    }

    public class UserTests
    {
        static int Count(string start) => AppHost.ServerLines().Count(l => l.StartsWith(start));

        // the header tap logs in again; 关于 shows the version (the other rows' pages: the store, feedback and account tests)
        [Fact]
        public void UserPageLogsInAndOpensItsPages()
        {
            using var host = new AppHost();
            Ui.LoggedIn(host);
            var page = (UserPage)host.ShowTab(2);
            int logins = Count("login device");
            var tips = page.FindByName<StackLayout>("accountTips");
            AppHost.Tap(((StackLayout)tips.Parent).Children[0]);
            host.RunUntil(() => Count("login device") > logins);
            Assert.True(tips.IsVisible);
            Assert.Equal("非VIP", Ui.Value(page, "会员到期时间"));

            host.Answer("0");
            AppHost.Tap(Ui.Row(page, "关于"));
            host.RunUntil(() => host.Output.Contains("[alert] 提示: 当前版本：1.3"));
        }

        // Refresh, VIP expiry: a paid account (server state in test code) is VIP until its end passes; the pull to refresh shows it ended
        [Fact]
        public void VipEndsAndTheRefreshShowsIt()
        {
            string end = DateTime.Now.AddSeconds(15).ToString("yyyy-MM-dd HH:mm:ss");
            string url = Ui.StartServer("{\"Accounts\": {\"20001\": {\"UserId\": \"20001\", \"OutTime\": \"" + end + "\"}}, \"Devices\": {\"dev-vip\": \"20001\"}}", new List<string>());
            using var host = new AppHost(Ui.Home(new JObject { ["mainUrl"] = url }, "dev-vip"));
            Assert.Equal("20001", Ui.LoggedIn(host));
            Assert.True(User.Shared().IsVip());
            var page = (UserPage)host.ShowTab(2);
            Assert.Equal(end, Ui.Value(page, "会员到期时间"));
            host.RunUntil(() => !User.Shared().IsVip());
            page.FindByName<ListView>("listView").BeginRefresh();
            host.RunUntil(() => Ui.Value(page, "会员到期时间") == "非VIP");
        }

        // product texts from the config; a pay attempt ends unpaid with the failure toast; the links reach OpenUrl
        [Fact]
        public void StoreShowsProductsAndPaymentStaysUnpaid()
        {
            using var host = new AppHost();
            Ui.LoggedIn(host);
            var page = (UserPage)host.ShowTab(2);
            AppHost.Tap(Ui.Row(page, "会员到期时间"));
            host.RunUntil(() => Ui.Top(host) is StorePage);
            var store = (StorePage)Ui.Top(host);
            Assert.Contains("包月VIP ￥18", Ui.All(store).OfType<Label>().Select(l => l.Text));

            AppHost.Tap(store.FindByName<Frame>("frame1").Content);
            Assert.Equal("com.beldario.imageconvert_month1", store.ProductIdByFrame(store.frameSelected));
            int refused = Count("order refused");
            Ui.Button(store, "继续").SendClicked();
            host.RunUntil(() => host.Output.Contains("[toast error] 支付失败") && Count("order refused") > refused);
            Assert.Contains("com.beldario.imageconvert_month1", AppHost.ServerLines().Last(l => l.StartsWith("order refused")));
            Assert.False(User.Shared().IsVip());

            Ui.Button(store, "隐私政策").SendClicked();
            Ui.Button(store, "服务条款").SendClicked();
            Assert.Contains("[open] https://legal.example/ic/ayszc.html\n[open] https://legal.example/ic/afutk.html", host.Output);
        }

        // fewer than 5 characters are refused with the toast; a network error shows the error toast; a message with a screenshot reaches the server
        [Fact]
        public void FeedbackWithAScreenshotReachesTheServer()
        {
            using var host = new AppHost();
            Ui.LoggedIn(host);
            AppHost.Tap(Ui.Row(host.ShowTab(2), "问题/建议"));
            host.RunUntil(() => Ui.Top(host) is FeedbackPage);
            var page = (FeedbackPage)Ui.Top(host);
            var submit = (IMenuItemController)page.ToolbarItems[0];
            page.FindByName<Editor>("txtEditor").Text = "坏了";
            submit.Activate();
            Assert.Contains("[toast error] 输入文字不能少于5个！", host.Output);

            string shot = Ui.Png(host);
            host.Answer(shot);
            AppHost.Tap(Ui.All(page).OfType<Frame>().First(f => f.GestureRecognizers.Count > 0));
            host.RunUntil(() => ((FeedbackViewModel)page.BindingContext).Image1 == shot);
            page.FindByName<Editor>("txtEditor").Text = "转换后的图片打不开";
            string mainUrl = User.MainUrl;
            User.MainUrl = "http://127.0.0.1:1/Imageconvert/"; // the server can't be reached: the error toast, the loading closed, still on the page
            submit.Activate();
            host.RunUntil(() => host.Output.Contains("[toast error] 反馈提交失败！") && PopupNavigation.Instance.PopupStack.Count == 0);
            Assert.Same(page, Ui.Top(host));
            User.MainUrl = mainUrl;
            int feedback = Count("feedback:");
            submit.Activate();
            host.RunUntil(() => Count("feedback:") > feedback && host.Output.Contains("[toast success] 反馈提交成功！"));
            string upload = AppHost.ServerLines().Last(l => l.StartsWith("upload: ")).Substring(8);
            string sent = string.Join("\n", AppHost.ServerLines().SkipWhile(l => !l.StartsWith("feedback:")).Skip(feedback));
            Assert.Contains("转换后的图片打不开", sent);
            Assert.Contains(upload, sent);
            Assert.IsType<UserPage>(Ui.Top(host));
        }

        // the plain JSON settings file is re-saved encrypted; a pay result that came before the login is kept there,
        // and after a restart (settings read back decrypted) it is checked with the server once logged in
        [Fact]
        public void SettingsSurviveARestartEncryptedAndPendingOrdersAreChecked()
        {
            string home;
            using (var host = new AppHost())
            {
                home = host.Home;
                Assert.False(File.ReadAllText(Ui.Settings(home)).StartsWith("{"));
                DependencyService.Get<IExtService>().PayCallback("{\"flag\":\"payCheck\",\"receipt\":\"pending-1\",\"old\":\"0\"}");
                Assert.Contains("pending-1", (string)Ui.ReadSettings(home)["locPayOrders"]);
            }
            using (var host = new AppHost(home))
            {
                host.RunUntil(() => AppHost.ServerLines().Any(l => l.StartsWith("pay check refused") && l.Contains("pending-1")));
                Assert.Equal(AppHost.ServerUrl, User.MainUrl);
                host.RunUntil(() => (string)Ui.ReadSettings(home)["locPayOrders"] == "[]");
            }
        }

        // 恢复购买 ends in 恢复失败 (the store has nothing to restore); then the platform's pay callbacks
        // show their messages; a payCheck goes to the server and stays unpaid
        [Fact]
        public void PaymentCallbacksAfterRestore()
        {
            using var host = new AppHost();
            Ui.LoggedIn(host);
            var callback = DependencyService.Get<IExtService>().PayCallback;
            AppHost.Tap(Ui.Row(host.ShowTab(2), "恢复购买"));
            Assert.True(User.Shared().IsShowPayMsg);
            host.RunUntil(() => host.Output.Contains("[toast error] 恢复失败！"));
            callback("{\"flag\":\"showTip\",\"msg\":\"正在连接商店\"}");
            Assert.Contains("[toast] 正在连接商店", host.Output);
            callback("{\"flag\":\"payFailed\",\"msg\":\"购买失败\"}");
            host.RunUntil(() => host.Output.Contains("[toast error] 购买失败"));
            callback("{\"flag\":\"payCheck\",\"receipt\":\"receipt-2\",\"old\":\"0\"}");
            host.RunUntil(() => host.Output.Contains("[toast error] 未支付"));
            Assert.Contains("receipt-2", AppHost.ServerLines().Last(l => l.StartsWith("pay check refused")));
            Assert.False(User.Shared().IsVip());
            Assert.False(User.Shared().IsShowPayMsg);
            callback("{\"flag\":\"showTip\",\"msg\":\"不再显示\"}");
            Assert.DoesNotContain("[toast] 不再显示", host.Output);
        }
    }
}
