using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ImageConvert;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Desktop;
using Xunit;

// the app's state is static (Application.Current, Shell.Current, User.Shared, UserDefault): one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppTests
{
    // Starts the App as examples/DesktopHost does, in a fresh HOME, pointed at the server stand-in
    // (started once per test run on a free 127.0.0.1 port). Tests are plain synchronous [Fact]s: they send taps
    // the way the platform does (Tap, Button.SendClicked, a command's Execute, ShowTab), queue the answers of
    // the dialogs and file picks to come (Answer), and run the app's main loop until a condition holds (RunUntil).
    public sealed class AppHost : IDisposable
    {
        static readonly string DefaultMainUrl = User.MainUrl;
        static readonly TextWriter ConsoleOut = Console.Out;
        // this test run's folder: the server's data and each run's HOME, removed when the tests end
        static readonly string root = Directory.CreateTempSubdirectory("AppTests").FullName;
        static int runs;

        static readonly List<string> serverLog = new List<string>();

        // the address that the app's "mainUrl" setting holds
        public static string ServerUrl { get; private set; }

        readonly StringWriter output = new StringWriter();
        readonly TextWriter writer;

        public string Home { get; }
        public App App { get; }
        public Shell Shell => (Shell)App.MainPage;
        // what the app and the platform printed (dialogs, status bar, share...)
        public string Output { get { lock (writer) return output.ToString(); } }

        // home: the HOME of an earlier run (a restart), else a fresh one with the settings file that points at the server
        public AppHost(string home = null)
        {
            StartServer();
            Home = home ?? Path.Combine(root, "home" + ++runs);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            if (home == null)
            {
                var user = Path.Combine(Home, "Documents", ".user");
                Directory.CreateDirectory(user);
                File.WriteAllText(Path.Combine(user, "usercfg"), "{\"mainUrl\":\"" + ServerUrl + "\"}");
            }
            User.instance = null;
            User.MainUrl = DefaultMainUrl;
            typeof(User).Assembly.GetType("ImageConvert.UserDefault").GetField("instance").SetValue(null, null);
            writer = TextWriter.Synchronized(output);
            Console.SetOut(writer);
            App = DesktopHost.Program.Start();
        }

        // what the server printed so far (logins, SMS codes...)
        public static string[] ServerLines()
        {
            lock (serverLog) return serverLog.ToArray();
        }

        public void Answer(params string[] lines)
        {
            foreach (var line in lines)
            {
                Answers.Add(line);
            }
        }

        public void RunUntil(Func<bool> condition, int seconds = 20)
        {
            if (!Forms.Loop.Run(condition, TimeSpan.FromSeconds(seconds)))
            {
                throw new TimeoutException("condition not met in " + seconds + " s; output:\n" + Output);
            }
        }

        // the bottom tab bar's tap on tab index; returns the page it shows
        public Page ShowTab(int index)
        {
            var item = Shell.CurrentItem;
            ((IShellItemController)item).ProposeSection(item.Items[index]);
            return Shell.CurrentPage;
        }

        public static void Tap(View view)
        {
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
            {
                tap.SendTapped(view);
            }
        }

        public void Dispose()
        {
            Console.SetOut(ConsoleOut);
        }

        static void StartServer()
        {
            if (ServerUrl == null)
            {
                ServerUrl = StartServer(Path.Combine(root, "server"), serverLog);
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(root, true);
            }
        }

        // a server stand-in on a free 127.0.0.1 port with its state in dataDir, its printed lines going to log;
        // returns the address that the "mainUrl" setting takes; the server is stopped when the tests end
        public static string StartServer(string dataDir, List<string> log)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string dll = typeof(AppHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ServerDll").Value;
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var arg in new[] { dll, "--urls", "http://127.0.0.1:" + port, "--data", dataDir })
            {
                psi.ArgumentList.Add(arg);
            }
            var proc = Process.Start(psi);
            proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
            proc.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                proc.Kill();
                proc.WaitForExit();
            };
            string url = "http://127.0.0.1:" + port + "/Imageconvert/";
            using var http = new HttpClient();
            for (int i = 0; ; i++)
            {
                try
                {
                    http.GetStringAsync(url + "Index/appCfg").Wait();
                    return url;
                }
                catch (Exception) when (i < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }
    }
}
