using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using ImageConvert;
using ImageConvert.ViewModels;
using ImageConvert.Views;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace AppTests
{
    // 电脑传送, 文件库's toolbar server and the routes: FileServer started by the app's own taps and used over HTTP as a PC browser
    // uses it. On this host IExtService.HtmlPath() is "", so the tests run in the Android head's Assets, where
    // FileServer finds html/default.html.
    public class FileShareTests : IDisposable
    {
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri("http://127.0.0.1:8080") };
        static readonly byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        static readonly byte[] gif = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");
        readonly string cwd = Directory.GetCurrentDirectory();

        public FileShareTests()
        {
            Directory.SetCurrentDirectory(Path.Combine(Here(), "../../ImageConvert.Droid/Assets"));
        }

        static string Here([CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(file);
        }

        public void Dispose()
        {
            FileServer.StopServer();
            Directory.SetCurrentDirectory(cwd);
        }

        static AppHost Start()
        {
            var host = new AppHost();
            // the address that FileServer.GetLocalIp probes: this machine, so the server binds 127.0.0.1
            var settings = typeof(User).Assembly.GetType("ImageConvert.UserDefault");
            settings.GetMethod("SetObject").Invoke(settings.GetMethod("Shared").Invoke(null, null), new object[] { "probeIp", "127.0.0.1" });
            return host;
        }

        static int Served(AppHost host)
        {
            return Regex.Matches(host.Output, "电脑浏览器输入：http://127.0.0.1:8080 ").Count;
        }

        // tap starts the server: its alerts are answered (no WiFi on a wired machine, then the address to browse)
        static void Serve(AppHost host, Action tap)
        {
            int served = Served(host);
            if (!FileServer.isWifi())
            {
                host.Answer("Yes");
            }
            host.Answer("Yes");
            tap();
            host.RunUntil(() => Served(host) > served);
        }

        static FilesPage ServeFromFilesPage(AppHost host)
        {
            var page = (FilesPage)host.ShowTab(1);
            Serve(host, () => ((IMenuItemController)page.ToolbarItems[0]).Activate());
            return page;
        }

        static string Get(string path)
        {
            return http.GetStringAsync(path).Result;
        }

        static string Post(string path, params string[] fields)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                form[fields[i]] = fields[i + 1];
            }
            return http.PostAsync(path, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        // one multipart request, as the page's upload sends its files
        static HttpResponseMessage Upload(params (string Name, byte[] Data)[] files)
        {
            var form = new MultipartFormDataContent();
            foreach (var file in files)
            {
                form.Add(new ByteArrayContent(file.Data), "file", file.Name);
            }
            return http.PostAsync("/uploadFile", form).Result;
        }

        static string[] Names(string dir)
        {
            return JObject.Parse(Get("/dir/" + dir))["data"].Select(f => (string)f["fileName"]).OrderBy(n => n).ToArray();
        }

        // the file's bytes, null if refused
        static byte[] Download(string name, string path)
        {
            var response = http.GetAsync("/download/" + name + "?filePath=" + Uri.EscapeDataString(path)).Result;
            return response.IsSuccessStatusCode ? response.Content.ReadAsByteArrayAsync().Result : null;
        }

        static IEnumerable<Element> All(Element e)
        {
            return new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(All));
        }

        // 电脑传送 empties the share folder and serves it; browser uploads and deletes show in the page's list,
        // the page's delete removes the file; 完成 opens ImageConvertPage with the files and stops the server
        [Fact]
        public void PcShareListsUploadsAndOpensConverter()
        {
            using var host = Start();
            host.RunUntil(() => User.Shared().appCfg != null);
            string share = PathManager.SharePath();
            File.WriteAllBytes(Path.Combine(share, "old.png"), png);
            var label = All(host.Shell.CurrentPage).OfType<Label>().First(l => l.Text == "电脑传送");
            Serve(host, () => AppHost.Tap((View)label.Parent.Parent));
            host.RunUntil(() => host.Shell.CurrentPage is PCSharePage);
            var page = host.Shell.CurrentPage;
            var vm = (PCShareViewModel)page.BindingContext;
            Assert.Empty(Directory.GetFileSystemEntries(share));

            Assert.Equal("{\"root\":\"share\"}", Post("/init"));
            Assert.Empty(Names("root"));
            Assert.Equal(HttpStatusCode.OK, Upload(("a.png", png), ("b.gif", gif), ("c.png", png)).StatusCode);
            Assert.Equal(new[] { "a.png", "b.gif", "c.png" }, vm.FileItems.Select(f => f.Name));
            Post("/delete", "filePath", Path.Combine(share, "a.png"));
            Assert.Equal(new[] { "b.gif", "c.png" }, vm.FileItems.Select(f => f.Name));
            vm.ItemDeleteCommand.Execute(vm.FileItems[1]);
            Assert.Equal(new[] { "b.gif" }, vm.FileItems.Select(f => f.Name));
            Assert.Equal(new[] { "b.gif" }, Names("-"));

            ((IMenuItemController)page.ToolbarItems.Single(t => t.Text == "完成")).Activate();
            host.RunUntil(() => host.Shell.CurrentPage is ImageConvertPage);
            var files = ((ImageConvertViewModel)host.Shell.CurrentPage.BindingContext).MediaFiles;
            Assert.Equal(Path.Combine(share, "b.gif"), files[0].Path);
            Assert.Throws<AggregateException>(() => Get("/dir/-"));
        }

        // FilesPage's send button (after a visit without the server) serves the save folder; leaving the page stops
        // the server, coming back restarts it; uploads appear in the listed folder
        [Fact]
        public void FilesSendButtonServesTheSaveFolder()
        {
            using var host = Start();
            host.ShowTab(1);
            host.ShowTab(2);
            var page = ServeFromFilesPage(host);
            var vm = (FilesViewModel)page.BindingContext;
            Assert.Equal("{\"root\":\"save\"}", Post("/init"));
            Assert.Empty(Names("root"));
            Upload(("a.png", png));
            Assert.Equal(new[] { PathManager.SavePathFile("a.png") }, vm.CurItems.Select(f => f.Path));

            host.ShowTab(0);
            Assert.Throws<AggregateException>(() => Get("/dir/root"));
            Serve(host, () => host.ShowTab(1));
            Assert.Equal(new[] { "a.png" }, Names("root"));
            Upload(("b.gif", gif));
            Assert.Equal(new[] { "a.png", "b.gif" }, vm.CurItems.Select(f => f.Name).OrderBy(n => n));
        }

        // the default page, then list, make a folder, open it, upload two images in one request, rename one,
        // download it byte for byte, delete one, go up
        [Fact]
        public void BrowserManagesTheServedFolder()
        {
            using var host = Start();
            ServeFromFilesPage(host);
            string html = Get("/");
            Assert.Contains("/uploadFile", html);
            Assert.Equal(html, Get("/html/default.html"));
            Assert.Empty(Names("root"));
            Post("/addFolder", "folderName", "pics");
            Assert.Equal(new[] { "pics" }, Names("root"));
            Assert.Empty(Names("pics"));

            Assert.Equal(HttpStatusCode.OK, Upload(("a.png", png), ("b.gif", gif)).StatusCode);
            string dir = PathManager.SavePathFile("pics");
            Post("/rename", "oldName", Path.Combine(dir, "a.png"), "newName", "c.png");
            Assert.Equal(new[] { "b.gif", "c.png" }, Names("-"));
            Assert.Equal(png, Download("c.png", Path.Combine(dir, "c.png")));
            Post("/delete", "filePath", Path.Combine(dir, "b.gif"));
            Assert.Equal(new[] { "c.png" }, Names("-"));
            Assert.Equal(new[] { "pics" }, Names("--"));
        }

        // each route that reads or writes keeps to the served root: `..` and absolute paths elsewhere are ignored,
        // or refused (download, imgs 404)
        [Fact]
        public void RoutesStayInsideTheRoot()
        {
            using var host = Start();
            ServeFromFilesPage(host);
            string root = PathManager.SavePath(), outside = Path.Combine(host.Home, "outside.png");
            File.WriteAllBytes(outside, png);
            // a new server starts in its root, not where an earlier server was left
            Post("/addFolder", "folderName", "in");
            Assert.Equal(new[] { "in" }, Names("root"));
            Assert.Equal(new[] { "in" }, Names("..%2F.."));
            Assert.Equal(new[] { "in" }, Names(Uri.EscapeDataString(host.Home)));
            Assert.Equal(new[] { "in" }, Names("--"));

            Post("/addFolder", "folderName", "../made");
            Post("/addFolder", "folderName", Path.Combine(host.Home, "made"));
            Upload(("../up.png", png), (Path.Combine(host.Home, "up.png"), png));
            Post("/rename", "oldName", outside, "newName", "moved.png");
            Post("/rename", "oldName", Path.Combine(root, "in"), "newName", "../../moved");
            Post("/delete", "filePath", outside);
            Post("/delete", "filePath", Path.Combine(root, "../../outside.png"));
            foreach (var name in new[] { "made", "up.png", "moved.png", "moved" })
            {
                Assert.False(Path.Exists(Path.Combine(host.Home, name)) || Path.Exists(Path.Combine(host.Home, "Documents", name)));
            }
            Assert.True(File.Exists(outside));
            Assert.Equal(new[] { "in" }, Names("root"));

            Assert.Null(Download("f", outside));
            Assert.Null(Download("f", Path.Combine(root, "../../outside.png")));
            Assert.Equal(HttpStatusCode.NotFound, RawGet("/imgs/.."));
        }

        // a request line sent as written (HttpClient would resolve the `..`)
        static HttpStatusCode RawGet(string path)
        {
            using var tcp = new TcpClient("127.0.0.1", 8080);
            var stream = tcp.GetStream();
            byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
            stream.Write(request);
            string status = new StreamReader(stream).ReadLine();
            return (HttpStatusCode)int.Parse(status.Split(' ')[1]);
        }
    }
}
