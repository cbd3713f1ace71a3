/*
 * Exercises how images reach the converter page and how it converts them, driving the app through
 * AppHost the way its platform taps would. Images are made with SkiaSharp or FreeImage, and web
 * sources come from a small HTTP listener in this class: its paths and bodies live in a static
 * dictionary shared with the listener thread under one lock. Start brings up a logged-in host,
 * optionally as VIP; Tile opens a Home source; Converter waits for the converter's list; AddItem,
 * Media, Cell and Convert act on that list and its toolbar. Outputs are checked in the save folder
 * through PathManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FreeImage;
using ImageConvert;
using ImageConvert.ViewModels;
using ImageConvert.Views;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;

namespace AppTests
{
    // Home's sources and ImageConvertPage: the VIP gate, GIF frames, GIF assembly (SVG and downloaded sources too), an SVG source
    public class ConvertTests
    {
        /// <summary>
        /// Request path to content type and body; static so the one listener, started by the first
        /// Serve, answers paths that any later test adds.
        /// </summary>
        static readonly Dictionary<string, (string, byte[])> served = new Dictionary<string, (string, byte[])>();
        /// <summary>
        /// Base URL of that listener, null until the first Serve starts it.
        /// </summary>
        static string web;

        // the app started and logged in; vip: the account set paid here, in test code only
        internal static AppHost Start(bool vip = true)
        {
            var host = new AppHost();
            // Waits for the configuration and user info to load so Home's tiles act on a logged-in
            // app.
            host.RunUntil(() => User.Shared().appCfg != null && User.Shared().userInfo != null);
            if (vip)
            {
                var now = DateTime.Now;
                // VIP runs thirty days past cur_time, both written in the "yyyy-MM-dd HH:mm:ss"
                // form.
                User.Shared().vipInfo = new JObject { ["out_time"] = now.AddDays(30).ToString("yyyy-MM-dd HH:mm:ss"), ["cur_time"] = now.ToString("yyyy-MM-dd HH:mm:ss") };
            }
            // Every test's source images go in the pics folder of its own Home.
            Directory.CreateDirectory(Path.Combine(host.Home, "pics"));
            return host;
        }

        // an image of the extension's format: png/jpg/webp by SkiaSharp, others converted from png by FreeImage
        internal static string Image(string path, int w = 64, int h = 48)
        {
            var ext = Path.GetExtension(path);
            // Only ".jpg" and ".webp" get their own SkiaSharp encoder; every other extension, e.g.
            // ".bmp" or ".tiff", is first encoded as PNG.
            var format = ext == ".jpg" ? SKEncodedImageFormat.Jpeg : ext == ".webp" ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Png;
            using var bmp = new SKBitmap(w, h);
            bmp.Erase(SKColors.Teal);
            // The encoded bytes always go to path + ".png" first, so the target path is written
            // only in its final format.
            File.WriteAllBytes(path + ".png", bmp.Encode(format, 90).ToArray());
            // A non-PNG extension still holding PNG bytes is converted by FreeImage into the
            // target format (a return of 0 is asserted), and the temporary PNG is then deleted;
            // e.g. "b.bmp" goes from b.bmp.png to b.bmp.
            if (format == SKEncodedImageFormat.Png && ext != ".png")
            {
                Assert.Equal(0, FreeImageWrapper.ConvertImage(path + ".png", path));
                File.Delete(path + ".png");
            }
            else
            {
                // For .jpg, .webp and .png the encoded file already has the right format and only
                // needs its name; overwrite replaces a file already at path.
                File.Move(path + ".png", path, true);
            }
            // Returning the path lets calls sit inline in Answer strings.
            return path;
        }

        // a URL of the test's own HTTP server on 127.0.0.1 that answers path with the body and content type
        internal static string Serve(string path, string type, byte[] body)
        {
            // The lock covers both the one-time start and each registration, and the listener
            // thread takes the same lock to read.
            lock (served)
            {
                if (web == null)
                {
                    // Binding port 0 gets a free port from the system; it is released so
                    // HttpListener can take it.
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    web = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                    probe.Stop();
                    var http = new HttpListener();
                    http.Prefixes.Add(web);
                    http.Start();
                    // A background thread handles one request at a time and does not keep the test
                    // process alive.
                    new Thread(() =>
                    {
                        while (true)
                        {
                            var c = http.GetContext();
                            lock (served)
                            {
                                // Lookup is by AbsolutePath, e.g. "/a7/3.png"; any query string is
                                // ignored.
                                if (served.TryGetValue(c.Request.Url.AbsolutePath, out var r))
                                {
                                    c.Response.ContentType = r.Item1;
                                    c.Response.OutputStream.Write(r.Item2);
                                }
                                else
                                {
                                    // Paths never registered get 404, which is how
                                    // WebPageImagesAreDownloaded's "gone.png" fails.
                                    c.Response.StatusCode = 404;
                                }
                            }
                            c.Response.Close();
                        }
                    }) { IsBackground = true }.Start();
                }
                // Serving a path again replaces its type and body.
                served[path] = (type, body);
                return web + path.TrimStart('/');
            }
        }

        internal static void Tile(AppHost host, string text)
        {
            // Home's tiles are the Grid that is child 1 of the StackLayout inside the page's
            // ScrollView; each tile is a Frame whose StackLayout's first Label holds its text, and
            // Single throws unless exactly one tile matches.
            var grid = (Grid)((StackLayout)((ScrollView)((HomePage)host.Shell.CurrentPage).Content).Content).Children[1];
            AppHost.Tap(grid.Children.Single(f => ((Label)((StackLayout)((Frame)f).Content).Children[0]).Text == text));
        }

        // the cell that the platform makes from the list's item template for item
        internal static View Cell(Page page, string list, object item)
        {
            var cv = page.FindByName<CollectionView>(list);
            // The cell is made fresh from the template, given item as its BindingContext and
            // parented to the list, as the platform's cells are, so its bindings and taps act on
            // that item.
            var cell = (View)cv.ItemTemplate.CreateContent();
            cell.BindingContext = item;
            cell.Parent = cv;
            return cell;
        }

        internal static List<MediaFile> Converter(AppHost host, int count)
        {
            // The converter's list always ends with an add entry whose Path is "[*]", so count
            // files means count + 1 entries, e.g. Converter(host, 2) waits for 3 and returns the
            // first 2.
            host.RunUntil(() => host.Shell.CurrentPage is ImageConvertPage p && Vm(p).MediaFiles.Count == count + 1);
            var files = Vm(host.Shell.CurrentPage).MediaFiles.ToList();
            Assert.Equal("[*]", files.Last().Path);
            return files.Take(count).ToList();
        }

        static ImageConvertViewModel Vm(Page page) => (ImageConvertViewModel)page.BindingContext;

        /// <summary>
        /// Splitting on the text gives one more part than its occurrences, e.g. two toasts give 3
        /// parts and a count of 2.
        /// </summary>
        static int Count(AppHost host, string text) => host.Output.Split(text).Length - 1;

        // taps the type in the type list, then 转换; with done, waits for the done toast
        static void Convert(AppHost host, string type, bool done = true)
        {
            var page = (ImageConvertPage)host.Shell.CurrentPage;
            // Toasts are counted before converting so only a new done toast ends the wait.
            int toasts = Count(host, "[toast success] 处理完成！");
            // A null type keeps whatever type is already selected.
            if (type != null)
            {
                AppHost.Tap(Cell(page, "imageTypeView", Vm(page).ImageTypeItems.Single(t => t.TypeName == type)));
            }
            ((IMenuItemController)page.ToolbarItems[0]).Activate();
            // Conversions get 60 seconds; with done false the condition holds at once, so RunUntil
            // returns without waiting for the toast.
            host.RunUntil(() => !done || Count(host, "[toast success] 处理完成！") > toasts, 60);
        }

        // part 0 of the converter's cell for f: the picture (tap, drag, drop); part 1: its delete button
        static View Media(Page page, MediaFile f, int part) => ((AbsoluteLayout)Cell(page, "collectionView", f)).Children[part];

        static void AddItem(AppHost host, params string[] answers)
        {
            // Answers are queued before tapping the trailing add entry, so its action sheet and
            // any prompt or pick after it are answered in order.
            host.Answer(answers);
            AppHost.Tap(Media(host.Shell.CurrentPage, Vm(host.Shell.CurrentPage).MediaFiles.Last(), 0));
        }

        static string Save(string name) => PathManager.SavePathFile(name);

        // the album's picks (a line of paths on this host) open the converter, with their thumbnails
        [Fact]
        public void AlbumOpensTheConverter()
        {
            using var host = Start(false);
            // A pick is one line of paths joined with ':'.
            host.Answer(Image(Path.Combine(host.Home, "pics", "a.png")) + ":" + Image(Path.Combine(host.Home, "pics", "b.jpg")));
            Tile(host, "相册图片");
            var files = Converter(host, 2);
            Assert.Equal(new[] { "a.png", "b.jpg" }, files.Select(f => f.FileName));
            Assert.All(files, f => Assert.NotNull(SKBitmap.Decode(f.Thumb)));
        }

        // the image at the prompted URL is downloaded and named by its content type; another type: the error toast
        [Fact]
        public void WebImageIsDownloaded()
        {
            using var host = Start(false);
            // An HTML content type is refused with the error toast and the app stays on HomePage.
            host.Answer(Serve("/a4.html", "text/html", Encoding.UTF8.GetBytes("<html></html>")));
            Tile(host, "网络图片");
            host.RunUntil(() => host.Output.Contains("[toast error] 下载出错！"));
            Assert.IsType<HomePage>(host.Shell.CurrentPage);

            host.Answer(Serve("/a4.jpg", "image/jpeg", File.ReadAllBytes(Image(Path.Combine(host.Home, "pics", "a4.jpg")))));
            Tile(host, "网络图片");
            var file = Converter(host, 1)[0];
            // The file's extension comes from the content type "image/jpeg", not from the URL's
            // ".jpg".
            Assert.EndsWith(".jpeg", file.Path);
            Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(file.Path).EncodedFormat);
        }

        // 本机文件 keeps the readable image types, with thumbnails; no image among them: the toast
        [Fact]
        public void DeviceFilesKeepImages()
        {
            using var host = Start(false);
            var pics = Path.Combine(host.Home, "pics");
            // A pick holding only a text file gives the toast and no converter.
            File.WriteAllText(Path.Combine(pics, "notes.txt"), "text");
            host.Answer(Path.Combine(pics, "notes.txt"));
            Tile(host, "本机文件");
            host.RunUntil(() => host.Output.Contains("[toast error] 选择文件中没有图片文件"));

            // The text file between the two images is dropped, leaving 2 files in pick order.
            host.Answer(Image(Path.Combine(pics, "a.png")) + ":" + Path.Combine(pics, "notes.txt") + ":" + Image(Path.Combine(pics, "b.bmp")));
            Tile(host, "本机文件");
            var files = Converter(host, 2);
            Assert.Equal(new[] { "a.png", "b.bmp" }, files.Select(f => f.FileName));
            Assert.All(files, f => Assert.NotNull(SKBitmap.Decode(f.Thumb)));
        }

        // every <img src> of the prompted page is downloaded (absolute, "//" and relative sources; a missing one is skipped); the converter's 网页提取 too
        [Fact]
        public void WebPageImagesAreDownloaded()
        {
            using var host = Start(false);
            var png = File.ReadAllBytes(Image(Path.Combine(host.Home, "pics", "a7.png")));
            var one = Serve("/a7/1.png", "image/png", png);
            var two = Serve("/a7/2.png", "image/webp", File.ReadAllBytes(Image(Path.Combine(host.Home, "pics", "a7.webp"))));
            Serve("/a7/3.png", "image/png", png);
            // Covers an absolute src; a protocol-relative "//" src written with uppercase IMG and
            // single quotes; a 404 source; and "3.png", relative to /a7/p.html, so it resolves to
            // /a7/3.png; 3 files result.
            var html = "<html><body><img src=\"" + one + "\"><p><IMG alt='x' src='" + two.Replace("http:", "") + "' /><img src=\"" + web + "gone.png\"><img src=\"3.png\"></body></html>";
            var page = Serve("/a7/p.html", "text/html", Encoding.UTF8.GetBytes(html));
            host.Answer(page);
            Tile(host, "网页提取");
            var files = Converter(host, 3);
            // The second file is served as image/webp from a ".png" URL and saved as ".webp",
            // again named by content type.
            Assert.Equal(new[] { ".png", ".webp", ".png" }, files.Select(f => Path.GetExtension(f.Path)));
            Assert.All(files, f => Assert.NotNull(SKBitmap.Decode(f.Path)));
            // The converter's own 网页提取 adds the same page's 3 images again, giving 6.
            AddItem(host, "网页提取", page);
            Assert.All(Converter(host, 6).Skip(3), f => Assert.NotNull(SKBitmap.Decode(f.Path)));
        }

        // add through each action-sheet choice (the album's pick cancelled), drag to reorder, delete, preview, no type -> alert, 转换 into the save folder
        [Fact]
        public void ConverterAddsOrdersAndConverts()
        {
            using var host = Start();
            var pics = Path.Combine(host.Home, "pics");
            // Putting lib.png in the save folder gives the file library a single item to pick
            // later.
            Image(Save("lib.png"));
            // An empty album pick still opens the converter, with no files.
            host.Answer("");
            Tile(host, "相册图片");
            Converter(host, 0);
            // The cancelled album pick adds nothing, so the next count is 2.
            AddItem(host, "相册", "");
            AddItem(host, "本机文件", Image(Path.Combine(pics, "a.png")) + ":" + Image(Path.Combine(pics, "b.bmp")));
            Converter(host, 2);
            AddItem(host, "网络图片", Serve("/a8.png", "image/png", File.ReadAllBytes(Path.Combine(pics, "a.png"))));
            Converter(host, 3);
            Serve("/a8b.png", "image/png", File.ReadAllBytes(Path.Combine(pics, "a.png")));
            AddItem(host, "网页提取", Serve("/a8.html", "text/html", Encoding.UTF8.GetBytes("<img src=\"" + web + "a8b.png\">")));
            Converter(host, 4);
            AddItem(host, "文件库");
            host.RunUntil(() => host.Shell.CurrentPage is FilesPage);
            var fvm = (FilesViewModel)host.Shell.CurrentPage.BindingContext;
            // Opens the library's sole item and uses it, bringing lib.png back to the converter as
            // the 5th file.
            fvm.MoreTapped.Execute(fvm.CurItems.Single());
            host.Shell.CurrentPage.FindByName<Button>("btnUse").SendClicked();
            var files = Converter(host, 5);
            Assert.Equal(new[] { "a.png", "b.bmp", "lib.png" }, new[] { files[0], files[1], files[4] }.Select(f => f.FileName));
            // The two downloaded images live in the temp folder, unlike the picked files that keep
            // their own paths.
            Assert.All(files.Skip(2).Take(2), f => Assert.StartsWith(PathManager.TempPath(), f.Path));

            var page = host.Shell.CurrentPage;
            var from = Media(page, files[0], 0);
            var to = Media(page, files[1], 0);
            // The drag starts on files[0]'s picture and its data is dropped on files[1]'s; the
            // drop completes asynchronously, so the test waits on its task before checking the
            // order is swapped.
            var drag = from.GestureRecognizers.OfType<DragGestureRecognizer>().Single().SendDragStarting(from);
            var drop = to.GestureRecognizers.OfType<DropGestureRecognizer>().Single().SendDrop(new DropEventArgs(drag.Data.View));
            host.RunUntil(() => drop.IsCompleted);
            Assert.Equal(new[] { files[1], files[0] }, Vm(page).MediaFiles.Take(2));
            // Each delete is files[i]'s own delete button, bound to that item, so deleting by item
            // is unaffected by the reorder.
            for (int i = 2; i < 5; i++)
            {
                ((ImageButton)Media(page, files[i], 1)).SendClicked();
            }
            Assert.Equal(new[] { "b.bmp", "a.png" }, Converter(host, 2).Select(f => f.FileName));
            // Tapping a picture previews it, leaving one file in the preview folder.
            AppHost.Tap(Media(page, files[1], 0));
            Assert.Single(Directory.GetFiles(PathManager.PreviewPath()));

            // Answers the alert that converting with no type raises.
            host.Answer("0");
            Convert(host, null, false);
            host.RunUntil(() => host.Output.Contains("请选择转换格式！"));
            foreach (var type in new[] { "TIFF", "WEBP", "HDR", "PFM", "WBMP" })
            {
                Convert(host, type);
                // Each type's lowercase name is the file extension, e.g. "TIFF" gives a.tiff and
                // b.tiff in the save folder.
                Assert.All(new[] { "a.", "b." }, n => Assert.True(new FileInfo(Save(n + type.ToLower())).Length > 0, n + type));
            }
            // "II*" is the start of a little-endian TIFF header.
            Assert.Equal("II*", Encoding.ASCII.GetString(File.ReadAllBytes(Save("a.tiff")), 0, 3));
            // b.bmp was made at the default 64x48, and the WebP keeps that size.
            Assert.Equal(new SKSizeI(64, 48), SKCodec.Create(Save("b.webp")).Info.Size);
        }

        // not VIP: the five-star prompt accepted gives one free conversion, the next asks for VIP and opens the store
        [Fact]
        public void VipGateGivesOneFreeConversion()
        {
            using var host = Start(false);
            // Non-VIP with one image, so only the free conversion is available.
            host.Answer(Image(Path.Combine(host.Home, "pics", "v.png")));
            Tile(host, "本机文件");
            Converter(host, 1);
            // Accepts the five-star prompt; that first attempt converts nothing.
            host.Answer("1");
            Convert(host, "JPG", false);
            Assert.Contains("五星好评", host.Output);
            Assert.False(File.Exists(Save("v.jpg")));
            // JPG is still selected, so converting again uses the free conversion and writes
            // v.jpg.
            Convert(host, null);
            Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(Save("v.jpg")).EncodedFormat);

            // A second conversion asks for VIP; accepting opens StorePage modally and no PNG is
            // written.
            host.Answer("1");
            Convert(host, "PNG", false);
            host.RunUntil(() => host.Shell.Navigation.ModalStack.LastOrDefault() is StorePage);
            Assert.Contains("需要VIP才可以转换", host.Output);
            Assert.False(File.Exists(Save("v.png")));
        }

        // a GIF source gives its frames in a folder of the save folder
        [Fact]
        public void GifSourceGivesItsFrames()
        {
            using var host = Start();
            var pics = Path.Combine(host.Home, "pics");
            var gif = Path.Combine(pics, "anim.gif");
            // The two sources become a two-frame GIF to use as the source.
            Assert.Equal(0, FreeImageWrapper.ConvertImagesToGif(Image(Path.Combine(pics, "1.png")) + "," + Image(Path.Combine(pics, "2.jpg")), 2, gif, 4, 0, 0));
            host.Answer(gif);
            Tile(host, "本机文件");
            Converter(host, 1);
            Convert(host, "PNG");
            // The frames land in anim_gif in the save folder as anim-0.png and anim-1.png.
            Assert.Equal(new[] { "anim-0.png", "anim-1.png" }, Directory.GetFiles(Save("anim_gif")).Select(Path.GetFileName).OrderBy(n => n));
        }

        // GIF target: one image gives its GIF; two or more give one animated GIF at the fps, within 240x240 with the WeChat switch
        [Fact]
        public void GifTargetAssemblesTheImages()
        {
            using var host = Start();
            var pics = Path.Combine(host.Home, "pics");
            host.Answer(Image(Path.Combine(pics, "big.png"), 400, 300) + ":" + Image(Path.Combine(pics, "small.jpg")));
            Tile(host, "本机文件");
            var files = Converter(host, 2);
            var page = (ImageConvertPage)host.Shell.CurrentPage;
            // 5 fps gives a frame duration of 1000 / 5 = 200 ms, checked on frame 1.
            page.FindByName<Slider>("fpsSlider").Value = 5;
            page.FindByName<Switch>("wxGifSwitch").IsToggled = true;
            Convert(host, "GIF");
            var made = Directory.GetFiles(PathManager.SavePath(), "*.gif").Single();
            using (var codec = SKCodec.Create(made))
            {
                Assert.Equal(2, codec.FrameCount);
                // With the switch on, 400x300 is scaled by 0.6 to 240x180 so it fits within
                // 240x240, keeping 4:3.
                Assert.Equal(new SKSizeI(240, 180), codec.Info.Size);
                Assert.Equal(200, codec.FrameInfo[1].Duration);
            }
            // Assembly writes only the GIF to the save folder and leaves the sources in place.
            Assert.Single(Directory.GetFiles(PathManager.SavePath()));
            Assert.True(File.Exists(files[0].Path));

            ((ImageButton)Media(page, files[1], 1)).SendClicked();
            // With one image left and GIF still selected, big.gif keeps 400x300 even with the
            // switch still on.
            Convert(host, null);
            Assert.Equal(new SKSizeI(400, 300), SKCodec.Create(Save("big.gif")).Info.Size);
        }

        // GIF target: SVG sources give their frames; a downloaded source (its own file in the temp folder) is kept
        [Fact]
        public void GifTargetKeepsSvgFramesAndDownloads()
        {
            using var host = Start();
            var pics = Path.Combine(host.Home, "pics");
            // The downloaded PNG is one frame, the two SVGs add one each, giving 3.
            host.Answer(Serve("/gif.png", "image/png", File.ReadAllBytes(Image(Path.Combine(pics, "red.png")))));
            Tile(host, "网络图片");
            Converter(host, 1);
            File.WriteAllText(Path.Combine(pics, "wide.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"100\"><rect width=\"200\" height=\"100\" fill=\"#0000ff\"/></svg>");
            File.WriteAllText(Path.Combine(pics, "tall.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"50\" height=\"100\"><rect width=\"50\" height=\"100\" fill=\"#00ff00\"/></svg>");
            AddItem(host, "本机文件", Path.Combine(pics, "wide.svg") + ":" + Path.Combine(pics, "tall.svg"));
            var files = Converter(host, 3);
            Convert(host, "GIF");
            Assert.Equal(3, SKCodec.Create(Directory.GetFiles(PathManager.SavePath(), "*.gif").Single()).FrameCount);
            // The downloaded file in the temp folder still exists after assembly.
            Assert.True(File.Exists(files[0].Path));
        }

        // a source that fails to convert gives the error toast, not the done toast
        [Fact]
        public void FailedSourceIsReported()
        {
            using var host = Start();
            var bad = Path.Combine(host.Home, "pics", "bad.svg");
            // An SVG with no SVG content cannot be rendered.
            File.WriteAllText(bad, "not an image");
            host.Answer(bad);
            Tile(host, "本机文件");
            Converter(host, 1);
            Convert(host, "PNG", false);
            // Waiting for any toast means a done toast would also end the wait, so the Contains
            // below reports it as a failure instead of timing out.
            host.RunUntil(() => host.Output.Contains("[toast"));
            Assert.Contains("[toast error] 处理出错！", host.Output);
        }

        // an SVG source is rendered (its thumbnail too) and written in the chosen type
        [Fact]
        public void SvgSourceIsRendered()
        {
            using var host = Start();
            var svg = Path.Combine(host.Home, "pics", "logo.svg");
            File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"100\"><rect width=\"200\" height=\"100\" fill=\"#0000ff\"/></svg>");
            host.Answer(svg);
            Tile(host, "本机文件");
            // The SVG's thumbnail decodes, so the source was rendered when it was added.
            Assert.NotNull(SKBitmap.Decode(Converter(host, 1)[0].Thumb));
            Convert(host, "JPG");
            using var codec = SKCodec.Create(Save("logo.jpg"));
            Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
            // The 200x100 SVG is written at 2048x1024, keeping its 2:1 ratio.
            Assert.Equal(new SKSizeI(2048, 1024), codec.Info.Size);
        }
    }
}
