/*
 * Runs a small HTTP server on the device so a browser on a computer in the same network can
 * browse, download, upload, rename, create and delete files under one root folder. StartServer
 * binds to the device's local address on port 8080 and serves the web page; the route handlers
 * below answer the page's requests. The handlers share the static rootPath and curPath: /dir moves
 * curPath, while /addFolder, /rename and /uploadFile resolve names against it, so the page must
 * list a folder before acting in it. Changes made from the browser are reported to the app through
 * the three delegates.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.IO;
using WatsonWebserver;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HttpMultipartParser;
using Plugin.Connectivity.Abstractions;
using System.Collections.Specialized;
using System.Web;
using Plugin.Connectivity;
using Xamarin.Essentials;
using ImageConvert.ViewModels;
using Xamarin.Forms;

namespace ImageConvert
{
    public static class FileServer
    {
        /// <summary>
        /// The single running server instance; null when stopped, and replaced whenever StartServer
        /// is called again.
        /// </summary>
        static WatsonWebserver.Server server;
        /// <summary>
        /// Top folder that every file operation must stay inside, as checked by IsInside.
        /// </summary>
        static string rootPath;
        /// <summary>
        /// Folder the browser is currently viewing. It is static, so every connected browser shares
        /// and moves the same position.
        /// </summary>
        static string curPath;

        /// <summary>
        /// Called after a folder is created or a file is uploaded, with the new item and the folder
        /// that holds it.
        /// </summary>
        public  static Action<FileItem, string> FileItemAddedDelegate;
        /// <summary>
        /// Called after a delete, with the removed path and the current folder.
        /// </summary>
        public  static Action<string, string> FileItemRemovedDelegate;
        /// <summary>
        /// Called after a rename, with the old and the new path.
        /// </summary>
        public  static Action<string, string> FileItemMovedDelegate;
        /// <summary>
        /// Returns true only if a server was running and has been stopped and released.
        /// </summary>
        public static bool StopServer()
        {
            if (server != null)
            {
                server.Stop();
                server.Dispose();
                server = null;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Declared async void, so callers cannot await it or catch its errors; failures inside the
        /// try block are only written to the console.
        /// </summary>
        public static async void StartServer(string rootPath)
        {
            FileServer.rootPath = rootPath;
            curPath = rootPath;
            // A server left from an earlier call is stopped first so the new one can bind the same
            // port.
            if (server != null)
            {
                server.Stop();
                server.Dispose();
                server = null;
            }
            try
            {
                // Only warns when Wi-Fi is missing; startup still continues after the alert is
                // dismissed.
                if (!isWifi())
                {
                    await Shell.Current.CurrentPage.DisplayAlert("提示", "需要链接Wifi才能跟电脑互传！", "Yes");
                }
                string ip = GetLocalIp();
                // Requests that match no other route fall through to DefaultRoute.
                server = new WatsonWebserver.Server(ip, 8080, false, DefaultRoute);
                server.Start();

                string webdir = PathManager.WebPath();
                // Static content is served from the app's web folder: everything under /html/ as a
                // directory, plus the index page as a single file.
                server.Routes.Content.BaseDirectory = webdir;
                server.Routes.Content.Add("/html/", true);
                server.Routes.Content.Add("/html/index.html", false);

                // Tells the user the address to type into the computer's browser.
                await Shell.Current.CurrentPage.DisplayAlert("提示", $"电脑浏览器输入：http://{ip}:8080 开始互传文件", "Yes");

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Reports true only when the list of active connection types contains Wi-Fi.
        /// </summary>
        public static bool isWifi()
        {
            var networkConnectionType = ConnectionType.WiFi;
            if (!CrossConnectivity.Current.ConnectionTypes.Contains(networkConnectionType))
                return false;
            return true;
        }

        /// <summary>
        /// Finds the device address used for outgoing traffic, falling back to the loopback address
        /// if that fails.
        /// </summary>
        public static string GetLocalIp()
        {
              string ipAddr = "127.0.0.1";
              try
              {
                  // Connecting a UDP socket sends no packets; it only makes the system pick a
                  // route, so LocalEndPoint then holds the address of the outgoing interface.
                  using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                  {
                      // The probe address can be overridden by the stored "probeIp" setting.
                      socket.Connect(UserDefault.Shared().ObjectForKey("probeIp", "8.8.8.8"), 65530);
                      IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                      ipAddr = endPoint.Address.ToString();
                      return ipAddr;
                  }
              }
              catch (Exception)
              {
                  return ipAddr;
              }

        }

        /// <summary>
        /// Answers any unmatched request with html/default.html from the web folder, streaming it
        /// with its length and a MIME type taken from its extension.
        /// </summary>
        private static async Task DefaultRoute(HttpContext ctx)
        {
            string DefaultFile = Path.Combine(PathManager.WebPath(), "html/default.html");

            using var fs = new FileStream(DefaultFile, FileMode.Open, FileAccess.Read, FileShare.Read);

            FileInfo finfo = new FileInfo(DefaultFile);
            long contentLen = finfo.Length;

            ctx.Response.StatusCode = 200;
            ctx.Response.ContentLength = contentLen;
            ctx.Response.ContentType = GetContentType(DefaultFile);
            await ctx.Response.Send(contentLen, fs);
        }

        /// <summary>
        /// Resolves both paths to absolute form and accepts the path when it equals the base or
        /// lies below it. Example with base /data/save: /data/save/a.jpg passes,
        /// /data/save/../other resolves to /data/other and fails, and /data/saved fails because the
        /// test requires the base followed by a separator. Any resolution error counts as outside.
        /// </summary>
        private static bool IsInside(string path, string baseDir)
        {
            if (String.IsNullOrEmpty(path)) return false;
            try
            {
                char[] seps = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
                string full = Path.GetFullPath(path).TrimEnd(seps);
                string root = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(seps);
                // Comparison is ordinal, so letter case must match exactly.
                return full == root || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up the MIME type by the text from the last dot, e.g. "html/default.html" gives
        /// ".html"; with no dot the generic binary type is used.
        /// </summary>
        private static string GetContentType(string path)
        {
            if (String.IsNullOrEmpty(path)) return "application/octet-stream";

            int index = path.LastIndexOf(".");
            if (index >= 0) return MimeTypes.GetFromExtension(path.Substring(index));

            return "application/octet-stream";
        }

        /// <summary>
        /// Serves images from html/imgs in the web folder, always as a binary download type.
        /// </summary>
        [ParameterRoute(HttpMethod.GET, "/imgs/{file}")]
        public static async Task ImgsRoute(HttpContext ctx)
        {
            string webdir = PathManager.WebPath();
            string file = ctx.Request.Url.Parameters["file"];
            string path = Path.Combine(webdir, $"html/imgs/{file}");
            // A name such as "../x" resolves outside html/imgs and is answered with 404.
            if (!IsInside(path, Path.Combine(webdir, "html/imgs")))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.Send();
                return;
            }
            FileInfo finfo = new FileInfo(path);
            long contentLen = finfo.Length;
            using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            ctx.Response.StatusCode = 200;
            ctx.Response.Headers["status"] = "200";
            ctx.Response.ContentType = "application/octet-stream";
            await ctx.Response.Send(contentLen, fs);
        }

        /// <summary>
        /// Moves curPath according to the {dir} segment and returns the entries of the resulting
        /// folder as JSON.
        /// </summary>
        [ParameterRoute(HttpMethod.GET, "/dir/{dir}")]
        public static async Task DirRoute(HttpContext ctx)
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";

            string dir = ctx.Request.Url.Parameters["dir"];
            // "root" jumps back to the root, "-" keeps the current folder (a refresh), and "--"
            // goes up one level unless already at the root.
            if (dir == "root")
            {
                curPath = rootPath;
                dir = "";
            }
            else if (dir == "-")
            {
                dir = "";
            }
            else if (dir == "--")
            {
                if (curPath != rootPath) {
                    curPath = Path.GetDirectoryName(curPath);
                    dir = "";
                }
                else
                {
                    dir = "";
                }

            }
            dir = HttpUtility.UrlDecode(dir);


            // If the combined path leaves the root, curPath is left unchanged and the current
            // folder is listed instead.
            string targetPath = Path.Combine(curPath, dir);
            if (IsInside(targetPath, rootPath))
            {
                curPath = targetPath;
            }


            /////搜索所有sub dir 和 file
            string[] files = Directory.GetFileSystemEntries(curPath);

            JArray dirFileArray = new JArray();
            try
            {
                foreach (string path in files)
                {
                    FileInfo fi = new FileInfo(path);

                    // Anything that is not an existing file is treated as a folder.
                    bool bDir = !File.Exists(path);// dictory
                    if (!bDir)
                    {
                        //图片则生成缩略图
                        ThumbManager.ThumbForFile(path);
                    }

                    JObject jObject = new JObject();
                    jObject["fileName"] = fi.Name;
                    jObject["modifyTime"] = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                    // For a file, the extension without its dot in upper case, e.g. "photo.jpg"
                    // gives "JPG".
                    jObject["ext"] = bDir ? "文件夹" : Path.GetExtension(fi.FullName).Replace(".", "").ToUpper();
                    // Size in megabytes with two decimals: 1572864 bytes / 1048576 = 1.5, sent as
                    // "1.50M"; folders get an empty string.
                    jObject["size"] = bDir ? "" : (fi.Length / (1024.0f * 1024)).ToString("F2") + "M";

                    jObject["bDir"] = bDir;
                    // The full path is what the page later sends back as filePath or oldName to
                    // /download, /delete and /rename.
                    jObject["fullPath"] = fi.FullName;

                    dirFileArray.Add(jObject);
                }
                // Wraps the list in the page's expected shape with code 0 and an empty msg.
                string ret = "{\"code\":0,\"msg\":\"\",\"data\":" + JsonConvert.SerializeObject(dirFileArray) + "}";
                await ctx.Response.Send(ret);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                ctx.Response.StatusCode = 500;
                await ctx.Response.Send();
            }
        }

        /// <summary>
        /// Creates a folder named by the form field folderName inside curPath.
        /// </summary>
        [StaticRoute(HttpMethod.POST, "/addFolder")]
        public static async Task AddFolder(HttpContext ctx)
        {
            NameValueCollection postItem = HttpUtility.ParseQueryString(ctx.Request.DataAsString());
            var folderName = postItem["folderName"];

            string newDir = Path.Combine(curPath, folderName);
            ///已存在也返回成功
            if (IsInside(newDir, rootPath) && !Directory.Exists(newDir)) {
                Directory.CreateDirectory(newDir);

                if (FileServer.FileItemAddedDelegate != null)
                {
                    var item = new FileItem()
                    {
                        Path = newDir,
                        Name = folderName,
                        Icon = "folder.png",
                        IsDir = true,
                        ModifyTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                    FileServer.FileItemAddedDelegate(item, curPath);
                }
            }

            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["status"] = "200";
            await ctx.Response.Send("{}");
        }

        /// <summary>
        /// Tells the page whether it is serving the shared folder or the save folder, decided by
        /// whether rootPath ends with ".share".
        /// </summary>
        [StaticRoute(HttpMethod.POST, "/init")]
        public static async Task Init(HttpContext ctx)
        {
            NameValueCollection postItem = HttpUtility.ParseQueryString(ctx.Request.DataAsString());

            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["status"] = "200";


            string ret = "{\"root\":\"save\"}";
            if (rootPath.EndsWith(".share")) {
                ret = "{\"root\":\"share\"}";
            }
            await ctx.Response.Send(ret);
        }

        /// <summary>
        /// oldName is a full path as listed by /dir, while newName is a bare name placed in
        /// curPath, so a rename can also move the item into the current folder.
        /// </summary>
        [StaticRoute(HttpMethod.POST, "/rename")]
        public static async Task Rename(HttpContext ctx)
        {
            NameValueCollection postItem = HttpUtility.ParseQueryString(ctx.Request.DataAsString());
            var newName = postItem["newName"];
            var oldName = postItem["oldName"];
            var newPath = Path.Combine(curPath, newName);
            var oldPath = oldName;
            bool inRoot = IsInside(oldPath, rootPath) && IsInside(newPath, rootPath);
            // Folders are checked before files; if neither exists or either path leaves the root,
            // nothing changes and 200 is still returned.
            if (inRoot && Directory.Exists(oldPath))
            {
                Directory.Move(oldPath, newPath);
                if (FileServer.FileItemMovedDelegate != null)
                {
                    FileServer.FileItemMovedDelegate(oldPath, newPath);
                }
            }
            else if (inRoot && File.Exists(oldPath))
            {
                File.Move(oldPath, newPath);
                if (FileServer.FileItemMovedDelegate != null)
                {
                    FileServer.FileItemMovedDelegate(oldPath, newPath);
                }
            }
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["status"] = "200";
            await ctx.Response.Send("{}");
        }

        /// <summary>
        /// The {filename} segment only forms the URL; the file actually sent comes from the
        /// filePath query parameter.
        /// </summary>
        [ParameterRoute(HttpMethod.GET, "/download/{filename}")]
        public static async Task Download(HttpContext ctx)
        {
            string filename = ctx.Request.Url.Parameters["filename"];


            // Strips the route part from the raw URL to leave the query text, e.g.
            // "/download/a.jpg?filePath=%2Fx%2Fa.jpg" becomes "filePath=%2Fx%2Fa.jpg", which
            // parses to "/x/a.jpg".
            NameValueCollection queryItem = HttpUtility.ParseQueryString(ctx.Request.Url.RawWithQuery.Replace($"/download/{filename}" + "?", ""));
            var path = queryItem["filePath"];

            if (IsInside(path, rootPath) && File.Exists(path))
            {
                FileInfo finfo = new FileInfo(path);
                long contentLen = finfo.Length;
                using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                ctx.Response.StatusCode = 200;
                ctx.Response.Headers["status"] = "200";
                ctx.Response.ContentType = "application/octet-stream";
                await ctx.Response.Send(contentLen, fs);
            }
            else
            {
                // Paths outside the root and missing files both get a 400 with a plain-text
                // message.
                ctx.Response.StatusCode = 400;
                ctx.Response.ContentType = "application/json";
                ctx.Response.Headers["status"] = "400";
                await ctx.Response.Send("File not exist!");
            }
        }

        /// <summary>
        /// Takes the full path from the form field filePath and deletes it if it lies inside the
        /// root.
        /// </summary>
        [StaticRoute(HttpMethod.POST, "/delete")]
        public static async Task Delete(HttpContext ctx)
        {
            string path = HttpUtility.ParseQueryString(ctx.Request.DataAsString())["filePath"];
            bool inRoot = IsInside(path, rootPath);

            if (inRoot && File.Exists(path))
            {
                File.Delete(path);

                if (FileServer.FileItemRemovedDelegate != null)
                {
                    FileServer.FileItemRemovedDelegate(path, curPath);
                }
            }
            else if (inRoot && Directory.Exists(path))
            {
                // Folders are removed together with everything inside them.
                Directory.Delete(path, true);

                if (FileServer.FileItemRemovedDelegate != null)
                {
                    FileServer.FileItemRemovedDelegate(path, curPath);
                }
            }

            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["status"] = "200";
            await ctx.Response.Send("{}");

        }

        [StaticRoute(HttpMethod.POST, "/uploadFile")]
        public static async Task UploadFile(HttpContext ctx)
        {
            // Only single-segment URLs such as /uploadFile are accepted.
            if (ctx.Request.Url.Elements == null || ctx.Request.Url.Elements.Length != 1)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send("Bad request");
                return;
            }

            if (ctx.Request.Data == null || !ctx.Request.Data.CanRead)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send("Bad request");
                return;
            }


            try
            {
                // Parses the request body as multipart form data; each file part is saved
                // separately.
                MultipartFormDataParser parser = MultipartFormDataParser.Parse(ctx.Request.Data);

                ///上传文件是放在当前 curPath 目录下的
                String parentDir = curPath;

                foreach (var filePart in parser.Files)
                {
                    string localPath = Path.Combine(parentDir, filePart.FileName);
                    // Parts whose names would resolve outside the root are skipped silently; the
                    // others are still saved.
                    if (!IsInside(localPath, rootPath))
                    {
                        continue;
                    }
                    Stream s = filePart.Data;

                    Console.WriteLine(filePart.FileName);
                    if (File.Exists(localPath))
                    {
                        // An existing file of the same name is deleted first so the CreateNew open
                        // below does not fail, so uploads overwrite.
                        File.Delete(localPath);
                    }

                    using FileStream fs = new FileStream(localPath, FileMode.CreateNew);
                    s.CopyTo(fs);
                    fs.Flush();
                    fs.Close();

                    if (FileServer.FileItemAddedDelegate != null)
                    {
                        var item = new FileItem()
                        {
                            Path = localPath,
                            Name = filePart.FileName,
                            Icon = ThumbManager.ThumbForFile(localPath),
                            IsDir = false,
                            ModifyTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        };
                        FileServer.FileItemAddedDelegate(item, parentDir);
                    }
                }

                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/json";
                ctx.Response.Headers["status"] = "200";
                await ctx.Response.Send("{}");
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send();
            }

        }
    }
}
