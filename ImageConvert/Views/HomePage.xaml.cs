/*
 * Home screen that collects images from several sources and opens the conversion page with them.
 * Each entry handler except OnTest first checks that User.Shared().appCfg is set; if not, it shows
 * a login and network alert and stops. The album, app files and device picker turn chosen files
 * into MediaFile items. The two web handlers download one image, or every img source found on a
 * page, into temp files named from a hash of the URL, rename each with a suffix taken from the
 * response content type, and push ImageConvertPage with the result.
 */
using ImageConvert.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ImageConvert.Views
{
    public partial class HomePage : ContentPage
    {
        public HomePage()
        {
            InitializeComponent();
            // The same status bar colour is applied again in OnAppearing so that it is restored
            // when the user returns to this page from another page.
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#FF191921"));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#FF191921"));
        }

        //从相册选择图片
        async void OnPickPhoto(object sender, EventArgs args)
        {

            if (User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }
            try
            {
                // Any exception from the album service or navigation is only logged, so a failed
                // or cancelled pick leaves the user on this page with no message.
                var images = await DependencyService.Get<IExtService>().ImagesFromAlbum(true);
                Navigation.PushAsync(new ImageConvertPage(images));
            }
            catch (Exception e)
            {
                Console.WriteLine($"CapturePhotoAsync THREW: {e}");
            }
        }

        //从应用文件中选择
        void OnMyFiles(object sender, EventArgs args)
        {
            if (User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }

            // FilesPage is pushed before SelectedEvent is subscribed. The handler runs once per
            // selection, and each run pushes its own ImageConvertPage.
            FilesPage filesPage = new FilesPage(false);
            Navigation.PushAsync(filesPage);

            filesPage.SelectedEvent += delegate (List<FileItem> fileItems){
                List<MediaFile> mediaFiles = new List<MediaFile>();
                foreach (FileItem f in fileItems)
                {
                    // Directories in the selection are skipped. If only directories are chosen,
                    // ImageConvertPage still opens with an empty list.
                    if (!f.IsDir)
                    {
                        MediaFile p = new MediaFile
                        {
                            FileName = f.Name,
                            Path = f.Path,
                            PreviewPath = ThumbManager.PreviewForImage(f.Path, true),
                            Thumb = f.Icon,
                            Type = MediaFileType.Image
                        };
                        mediaFiles.Add(p);
                    }
                }

                Navigation.PushAsync(new ImageConvertPage(mediaFiles));
            };
        }

        //从网页中连接选择
        async void OnWebImage(object sender, EventArgs args)
        {
            if (User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }

            try
            {
                string pasteboard = DependencyService.Get<IExtService>().GetPasteboard();
                if (pasteboard == null || (!pasteboard.ToLower().StartsWith("http://") && !pasteboard.ToLower().StartsWith("https://")))
                {
                    pasteboard = "";
                }

                string result = await Shell.Current.CurrentPage.DisplayPromptAsync("输入图片网络链接", null, "确定", "取消", null, -1, null, pasteboard);
                // Both cancel, which returns null, and an empty entry end the handler without
                // downloading.
                if (result == null || result == "")
                {
                    return;
                }

                WebClient client = new WebClient();
                client.Credentials = CredentialCache.DefaultNetworkCredentials;
                // The temp file name is the URL's hash with dashes removed, so the same URL always
                // maps to the same temp path and overwrites the earlier download.
                string md5 = ThumbManager.md5(result);
                md5 = md5.Replace("-", "");
                string filePath = PathManager.TempPathFile(md5);

                await client.DownloadFileTaskAsync(result, filePath);
                // A header of "image/png" gives the suffix "png", so the file is moved to the
                // hashed path plus ".png".
                string suffix = SuffixFromContentType(client.ResponseHeaders["content-type"]);
                // Any file already at the target name is removed first, because File.Move fails
                // when the destination exists. File.Delete does nothing when the file is absent.
                System.IO.File.Delete(filePath + "." + suffix);
                System.IO.File.Move(filePath, filePath + "." + suffix);

                string newFilePath = filePath + "." + suffix;

                MediaFile mediaFile = new MediaFile
                {
                    FileName = System.IO.Path.GetFileName(newFilePath),
                    Path = newFilePath,
                    PreviewPath = newFilePath,
                    Thumb = newFilePath,
                    Type = MediaFileType.Image
                };

                IList<MediaFile> datas = new List<MediaFile>() { mediaFile };
                Navigation.PushAsync(new ImageConvertPage(datas));
            }
            catch (Exception e)
            {
                Plugin.Toast.CrossToastPopUp.Current.ShowToastError("下载出错！", Plugin.Toast.Abstractions.ToastLength.Short);
                Console.WriteLine(e.ToString());
            }
        }

        //从本机文件中选择
        async void OnFilesDevice(object sender, EventArgs args)
        {

            if (User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }

            try
            {
                var result = (await FilePicker.PickMultipleAsync()).ToList();

                List<MediaFile> mfs = new List<MediaFile>();
                for (int index = 0; index < result.Count; index++)
                {
                    var r = result[index];

                    // The extension is normalised before the lookup, so "photo.jpg" becomes "JPG".
                    // A file with no extension gives an empty string.
                    string tmpExt = System.IO.Path.GetExtension(r.FullPath).Replace(".", "").ToUpper();

                    if ((ThumbManager.ImageTypesReadingSupport()).Contains(tmpExt))
                    {
                        Console.WriteLine(r.FullPath);
                        string path = r.FullPath;

                        string thumb = ThumbManager.ThumbForFile(r.FullPath);

                        MediaFile file = new MediaFile()
                        {
                            FileName = r.FileName,
                            Path = path,
                            Type = MediaFileType.Image,
                            Thumb = thumb,
                        };
                        mfs.Add(file);
                    }
                }

                // The page opens only if at least one picked file has a supported image extension.
                // Otherwise an error toast is shown.
                if (mfs.Count > 0)
                {
                    Navigation.PushAsync(new ImageConvertPage(mfs));
                }
                else
                {
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastError("选择文件中没有图片文件", Plugin.Toast.Abstractions.ToastLength.Short);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        void OnPCShare(object sender, EventArgs args)
        {
            if (User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }

            Navigation.PushAsync(new PCSharePage());
        }

        //网页中提取图片
        async void OnImagesFromWebPage(object sender, EventArgs args)
        {
            if (User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }

            try
            {
                string pasteboard = DependencyService.Get<IExtService>().GetPasteboard();
                if (pasteboard == null || (!pasteboard.ToLower().StartsWith("http://") && !pasteboard.ToLower().StartsWith("https://")))
                {
                    pasteboard = "";
                }

                string result = await Shell.Current.CurrentPage.DisplayPromptAsync("输入网页链接地址", null, "确定", "取消", null, -1, null, pasteboard);
                if (result == null || result == "")
                {
                    return;
                }

                // The loading overlay stays up for the page fetch and every image download. It is
                // hidden on success and in the outer catch.
                Utils.ShowLoading("处理中...", false);
                string webHtmlString = await GetHtmlFromUrl(result);
                string[] allUrl = GetImgsFromHtml(webHtmlString);

                List<MediaFile> mediaFiles = new List<MediaFile>();
                foreach (string siteUrl in allUrl)
                {
                    string tmpSiteUrl = Uri.TryCreate(new Uri(result), siteUrl, out Uri abs) ? abs.AbsoluteUri : siteUrl;
                    if (siteUrl.StartsWith("//"))
                    {
                        tmpSiteUrl = "http:" + siteUrl;
                    }

                    using WebClient client = new WebClient();
                    client.Credentials = CredentialCache.DefaultNetworkCredentials;
                    string md5 = ThumbManager.md5(tmpSiteUrl);
                    md5 = md5.Replace("-", "");

                    string filePath = PathManager.TempPathFile(md5);
                    // Each image has its own try, so a failed download or a rejected content type
                    // skips that image and the loop continues.
                    try
                    {
                        await client.DownloadFileTaskAsync(tmpSiteUrl, filePath);
                        
                        string suffix = SuffixFromContentType(client.ResponseHeaders["content-type"]);
                        System.IO.File.Delete(filePath + "." + suffix);
                        System.IO.File.Move(filePath, filePath + "." + suffix);

                        string newFilePath = filePath + "." + suffix;

                        MediaFile mediaFile = new MediaFile
                        {
                            FileName = System.IO.Path.GetFileName(newFilePath),
                            Path = newFilePath,
                            PreviewPath = newFilePath,
                            Thumb = newFilePath,
                            Type = MediaFileType.Image
                        };

                       
                        mediaFiles.Add(mediaFile);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }

                await Utils.HideLoading(false);
                // If no image was found or downloaded, the page is still pushed with an empty
                // list.
                Navigation.PushAsync(new ImageConvertPage(mediaFiles));
            }
            catch (Exception e)
            {
                await Utils.HideLoading(false);
                Plugin.Toast.CrossToastPopUp.Current.ShowToastError("下载出错！", Plugin.Toast.Abstractions.ToastLength.Short);
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Removes the "image/" prefix from the Content-Type header to build a file suffix. If the
        /// header is absent, contentType is null and the Replace call throws, which each caller's
        /// catch handles.
        /// </summary>
        private static string SuffixFromContentType(string contentType)
        {
            string suffix = contentType.Replace("image/", "");
            // Rejecting separators, ".." and invalid file-name characters keeps the suffix from
            // changing the directory of the renamed file. For example, "text/html" still contains
            // "/" and is refused.
            if (suffix.Contains("/") || suffix.Contains("\\") || suffix.Contains("..")
                || suffix.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidOperationException("Unexpected content type: " + contentType);
            }
            return suffix;
        }

        /// <summary>
        /// Downloads the page as raw bytes and decodes them with Encoding.Default rather than a
        /// charset from the response. A WebException is logged and rethrown, so the caller shows
        /// the download error toast.
        /// </summary>
        private async System.Threading.Tasks.Task<string> GetHtmlFromUrl(string webUrl)
        {
            try
            {
                WebClient client = new WebClient();
                client.Credentials = CredentialCache.DefaultCredentials;
                Byte[] pageData = await client.DownloadDataTaskAsync(webUrl);
                string pageHtml = Encoding.Default.GetString(pageData);
                Console.WriteLine(pageHtml);
                return pageHtml;
            }
            catch (WebException webEx)
            {
                Console.WriteLine(webEx.Message.ToString());
                throw;
            }
        }

        /// <summary>
        /// Collects the src value of every img tag in document order. The regex ignores case and
        /// allows spaces around "=" and optional quotes, so `&lt;IMG class="a" src='pic.jpg'&gt;`
        /// yields "pic.jpg". The value stops at whitespace, a quote or an angle bracket. A page
        /// with no matches gives an empty array.
        /// </summary>
        private string[] GetImgsFromHtml(string htmlText)
        {
            //定义正则表达式用来匹配 img 标签
            Regex regImg = new Regex(@"<img\b[^<>]*?\bsrc[\s\t\r\n]*=[\s\t\r\n]*[""']?[\s\t\r\n]*(?<imgUrl>[^\s\t\r\n""'<>]*)[^<>]*?/?[\s\t\r\n]*>", RegexOptions.IgnoreCase);

            //搜索匹配的字符串
            MatchCollection matches = regImg.Matches(htmlText);
            int i = 0;
            // The array is sized to the match count, so the index never goes past its end.
            string[] urlStrs = new string[matches.Count];

            foreach (Match match in matches)
            {
                urlStrs[i++] = match.Groups["imgUrl"].Value;

            }
            return urlStrs;
        }

        /// <summary>
        /// Unlike the other handlers, this one opens ProgressPage without checking appCfg.
        /// </summary>
        void OnTest(object sender, EventArgs args)
        {
            Navigation.PushAsync(new ProgressPage());
        }
    }
}
