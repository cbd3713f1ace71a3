/*
 * Drives the app's account flows end to end. Each test starts an AppHost, taps through pages and
 * dialogs, and waits with RunUntil on a page change, a control's text, printed output or the
 * server's log. Sms and Code read verification codes out of the lines the server prints. A restart
 * reuses the earlier host's Home, so saved settings carry over, while AppHost's constructor clears
 * the static User and UserDefault instances first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using ImageConvert;
using ImageConvert.Views;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace AppTests
{
    public class AccountTests
    {
        /// <summary>
        /// "1" plus a value from NextInt64's range (upper bound exclusive) gives an 11-character
        /// number, e.g. 3000000000 gives "13000000000"; a fresh random number keeps tests apart on
        /// the shared server, whose accounts live for the whole run.
        /// </summary>
        static string NewPhone() => "1" + Random.Shared.NextInt64(3000000000, 9999999999);

        /// <summary>
        /// Matches by the exact prefix "SMS to &lt;pno&gt;:", so a code sent to another phone is
        /// never picked up.
        /// </summary>
        static string[] Sms(string pno) => AppHost.ServerLines().Where(l => l.StartsWith("SMS to " + pno + ":")).ToArray();

        // the code that the server stand-in "sends" when tap asks for one
        static string Code(AppHost host, string pno, Action tap)
        {
            // Counting before the tap means only a line added after it counts; a phone that
            // already got a code (p1 is sent one at login and again when changing phone) would
            // otherwise return the old code at once.
            int n = Sms(pno).Length;
            tap();
            host.RunUntil(() => Sms(pno).Length > n);
            // The code is the last space-separated word of the newest line for that phone, e.g. a
            // line ending " 123456" gives "123456".
            return Sms(pno).Last().Split(' ').Last();
        }

        /// <summary>
        /// Taps a row and returns only once the page Ui.Top gives is a different one; a row that
        /// does not navigate makes RunUntil throw its TimeoutException after 20 seconds.
        /// </summary>
        static void Open(AppHost host, Page from, string row)
        {
            var top = Ui.Top(host);
            AppHost.Tap(Ui.Row(from, row));
            host.RunUntil(() => Ui.Top(host) != top);
        }

        // 帐号登录 with an unregistered phone binds it to the guest account by a code (wrong code refused, countdown runs);
        // then 绑定手机 changes the phone: an unregistered old phone is refused, the old phone's code, then the new phone's;
        // AccountPage shows the new phone, and a restart logs the account in with it on this device
        [Fact]
        public void PhoneLoginBindsByCodeAndChangesPhone()
        {
            using var host = new AppHost();
            // V looks the name up on whatever Ui.Top gives at each call, so after a navigation it
            // finds the new page's controls rather than those of a page captured earlier.
            T V<T>(string name) => Ui.Top(host).FindByName<T>(name);
            Ui.LoggedIn(host);
            // ShowTab proposes section index 2, the third tab, and returns Shell.CurrentPage,
            // which this test expects to be the UserPage.
            var user = (UserPage)host.ShowTab(2);
            ((Button)user.FindByName<StackLayout>("accountTips").Children[1]).SendClicked();
            host.RunUntil(() => Ui.Top(host) is AccountLoginPage);
            string p1 = NewPhone(), p2 = NewPhone();
            V<Entry>("entryPhone").Text = p1;
            // With only a phone entered, tapping btnLogin is what makes the server print a code
            // for p1.
            string c1 = Code(host, p1, V<Button>("btnLogin").SendClicked);
            // Once a code is sent, btnCode counts down; the test waits for the label "59秒" and
            // then checks the button is disabled during the countdown.
            host.RunUntil(() => V<Button>("btnCode").Text == "59秒");
            Assert.False(V<Button>("btnCode").IsEnabled);
            V<Entry>("entryCode").Text = "000000";
            // The answer is queued before the tap so the alert raised by the wrong code finds it
            // waiting.
            host.Answer("0");
            V<Button>("btnLogin").SendClicked();
            host.RunUntil(() => host.Output.Contains("[alert] 提示: 验证码不正确!"));
            V<Entry>("entryCode").Text = c1;
            V<Button>("btnLogin").SendClicked();
            // The account is bound only after the correct code; the server log line then confirms
            // the binding on its side.
            host.RunUntil(() => User.Shared().PhoneNo() == p1);
            Assert.Contains(AppHost.ServerLines(), l => l.EndsWith("bound to " + p1));
            host.RunUntil(() => Ui.Top(host) == user && host.Output.Contains("[toast success] 帐号登录成功！"));

            Open(host, user, "帐号");
            host.Answer("1");
            Open(host, Ui.Top(host), "绑定手机");
            // A phone no account holds is refused before any code is sent.
            V<Entry>("entryPhone").Text = NewPhone();
            host.Answer("0");
            V<Button>("btnLogin").SendClicked();
            host.RunUntil(() => host.Output.Contains("[alert] 提示: 手机号未注册"));
            V<Entry>("entryPhone").Text = p1;
            // p1 now receives a second code; Code counts only lines after this tap, so the login
            // code from earlier is not reused.
            V<Entry>("entryCode").Text = Code(host, p1, V<Button>("btnLogin").SendClicked);
            // The button's label changes to 确定 once the old phone's code is entered, and the next
            // tap moves on to asking for the new phone.
            host.RunUntil(() => V<Button>("btnLogin").Text == "确定");
            V<Button>("btnLogin").SendClicked();
            host.RunUntil(() => V<Label>("tipText").Text == "输入新手机号");
            V<Entry>("entryPhone").Text = p2;
            V<Entry>("entryCode").Text = Code(host, p2, V<Button>("btnLogin").SendClicked);
            // Same two steps for p2; the label 更换 marks the final confirm.
            host.RunUntil(() => V<Button>("btnLogin").Text == "更换");
            V<Button>("btnLogin").SendClicked();
            host.RunUntil(() => host.Output.Contains("[toast success] 手机更换成功！"));
            Assert.Equal(p2, User.Shared().PhoneNo());
            Assert.Contains(AppHost.ServerLines(), l => l.EndsWith("phone " + p1 + " -> " + p2));
            host.RunUntil(() => Ui.Top(host) is AccountPage);
            // The account page's 绑定手机 row shows p2 after the change.
            Assert.Equal(p2, Ui.Value(Ui.Top(host), "绑定手机"));

            // Dispose only resets Console.Out, so calling it here and again when the using scope
            // ends is harmless.
            host.Dispose();
            // Passing Home skips writing a fresh settings file, so the restart reads what the
            // first run saved.
            using var restarted = new AppHost(host.Home);
            Ui.LoggedIn(restarted);
            Assert.Equal(p2, User.Shared().PhoneNo());
            // The server's log proves the restart logged in with the new phone p2, not p1.
            Assert.Contains(AppHost.ServerLines(), l => l.StartsWith("login phone " + p2));
        }

        // 其他帐号登录 with an unregistered phone registers it (注册新号); a new device then logs in with a code, a wrong code refused
        [Fact]
        public void OtherPhoneRegistersAndLogsInWithACode()
        {
            // One phone for both runs: run 0 registers it, run 1 logs into it from a fresh Home.
            string p = NewPhone();
            for (int run = 0; run < 2; run++)
            {
                using var host = new AppHost();
                T V<T>(string name) => Ui.Top(host).FindByName<T>(name);
                Ui.LoggedIn(host);
                var user = (UserPage)host.ShowTab(2);
                // Run 0 reaches the login page through 帐号 then 其他帐号登录, with 注册新号 queued for the
                // dialog that follows; run 1 uses the UserPage's accountTips button.
                if (run == 0)
                {
                    Open(host, user, "帐号");
                    Open(host, Ui.Top(host), "其他帐号登录");
                    host.Answer("注册新号");
                }
                else
                {
                    ((Button)user.FindByName<StackLayout>("accountTips").Children[1]).SendClicked();
                    host.RunUntil(() => Ui.Top(host) is AccountLoginPage);
                }
                V<Entry>("entryPhone").Text = p;
                string code = Code(host, p, V<Button>("btnLogin").SendClicked);
                // The button reads 注册帐号 when registering and 登录 when logging in, which shows which
                // flow the app chose.
                host.RunUntil(() => V<Button>("btnLogin").Text == (run == 0 ? "注册帐号" : "登录"));
                // A wrong code is only tried on run 1, where it must give the error toast and
                // leave the login page open.
                if (run == 1)
                {
                    V<Entry>("entryCode").Text = "000000";
                    V<Button>("btnLogin").SendClicked();
                    host.RunUntil(() => host.Output.Contains("[toast error] 验证码错误！"));
                }
                V<Entry>("entryCode").Text = code;
                V<Button>("btnLogin").SendClicked();
                host.RunUntil(() => host.Output.Contains(run == 0 ? "[toast success] 帐号注册成功！" : "[toast success] 帐号登录成功！"));
                Assert.Equal(p, User.Shared().PhoneNo());
                // After success the login page is no longer on top.
                Assert.IsNotType<AccountLoginPage>(Ui.Top(host));
            }
            Assert.Contains(AppHost.ServerLines(), l => l.StartsWith("account created for " + p));
        }

        // IsDev: a server (state in test code) whose config has dis 0 and newVer 1, two phone accounts trusted on this device.
        // With the local setting dis 1 the app is not in dev mode: nickname, sex and avatar change (取消 changes nothing),
        // 退出帐号 logs the device in, and so does the next start.
        // Without it the app is in dev mode: no VIP rows, 关于 offers the new version, 注销帐号 deletes the account.
        [Fact]
        public void AccountPageEditsLogsOutAndDeletesInDevMode()
        {
            var log = new List<string>();
            // A separate server with its own log list and configuration is started for this test
            // only, so the shared server's accounts are untouched.
            string url = Ui.StartServer("{\"Cfg\": {\"newVer\": 1, \"newMsgs\": \"\", \"dis\": 0, \"wx\": 0}, \"Accounts\": {"
                + "\"30001\": {\"UserId\": \"30001\", \"Mobile\": \"13000000001\", \"Devices\": [\"dev-acc\"]},"
                + "\"30002\": {\"UserId\": \"30002\", \"Mobile\": \"13000000002\", \"Devices\": [\"dev-acc\"]}}}", log);
            string home = Ui.Home(new JObject { ["mainUrl"] = url, ["loginType"] = "account", ["account"] = "13000000001", ["dis"] = "1" }, "dev-acc");
            using (var host = new AppHost(home))
            {
                Assert.Equal("30001", Ui.LoggedIn(host));
                // The local "dis" setting "1" outweighs the server's dis 0, so the app is not in
                // dev mode; the VIP row is present and 注销帐号 is absent.
                Assert.False(User.Shared().IsDev());
                var user = host.ShowTab(2);
                Assert.NotNull(Ui.Row(user, "会员到期时间"));
                Open(host, user, "帐号");
                var page = Ui.Top(host);
                Assert.Equal("13000000001", Ui.Value(page, "绑定手机"));
                Assert.Null(Ui.Row(page, "注销帐号"));

                // Each answer is queued before its tap so the prompt the tap opens finds it.
                host.Answer("小明");
                AppHost.Tap(Ui.Row(page, "昵称"));
                host.RunUntil(() => Ui.Value(page, "昵称") == "小明");
                host.Answer("男");
                AppHost.Tap(Ui.Row(page, "性别"));
                host.RunUntil(() => Ui.Value(page, "性别") == "男");
                // The cancelled sex choice is not awaited; the later check that sex is still 男
                // runs after the avatar upload's wait has run the main loop past it.
                host.Answer("取消");
                AppHost.Tap(Ui.Row(page, "性别"));
                // Ui.Png gives a file path; it is queued as the file picked for the avatar.
                string shot = Ui.Png(host);
                host.Answer(shot);
                AppHost.Tap(Ui.Row(page, "头像"));
                host.RunUntil(() => Ui.Value(page, "头像").StartsWith(url + "uploads/"));
                Assert.Equal("男", Ui.Value(page, "性别"));
                using var http = new HttpClient();
                // The uploaded avatar's URL serves exactly the bytes of the picked file.
                Assert.Equal(File.ReadAllBytes(shot), http.GetByteArrayAsync(Ui.Value(page, "头像")).Result);

                host.Answer("1");
                AppHost.Tap(Ui.Row(page, "退出帐号"));
                host.RunUntil(() => Ui.Top(host) == user);
                // After 退出帐号 the phone is empty, and the next start of the same Home still has
                // none.
                Assert.Equal("", User.Shared().PhoneNo());
            }
            using (var host = new AppHost(home))
            {
                Ui.LoggedIn(host);
                Assert.Equal("", User.Shared().PhoneNo());
            }
            // Rewriting settings without "dis" and with the second phone switches the next start
            // to account 30002 and to dev mode.
            Ui.WriteSettings(home, new JObject { ["mainUrl"] = url, ["loginType"] = "account", ["account"] = "13000000002" });
            using (var host = new AppHost(home))
            {
                Assert.Equal("30002", Ui.LoggedIn(host));
                Assert.True(User.Shared().IsDev());
                var user = host.ShowTab(2);
                // In dev mode the VIP row is gone.
                Assert.Null(Ui.Row(user, "会员到期时间"));
                // Accepts the new-version alert that 关于 raises; the app store output follows.
                host.Answer("1");
                AppHost.Tap(Ui.Row(user, "关于"));
                host.RunUntil(() => host.Output.Contains("[app store] "));
                Assert.Contains("[alert] 提示: 有新版本，是否更新", host.Output);

                Open(host, user, "帐号");
                host.Answer("1");
                AppHost.Tap(Ui.Row(Ui.Top(host), "注销帐号"));
                // Waits for both the toast and for userInfo to hold another user id, so the
                // account's deletion has reached the app's state.
                host.RunUntil(() => host.Output.Contains("[toast error] 注销帐号成功！") && (string)User.Shared().userInfo["userId"] != "30002");
                // The server's deletion is read from this test's own log list under its lock.
                host.RunUntil(() => { lock (log) return log.Contains("user 30002 deleted"); });
            }
        }
    }
}
