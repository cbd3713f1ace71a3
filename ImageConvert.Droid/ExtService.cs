/*
 * Android side of the app's IExtService, registered with the Xamarin.Forms DependencyService. It
 * picks images and makes thumbnails, shows a picked image in an outside viewer, and looks up the
 * device ID. It also copies bundled HTML assets into app data, reads the clipboard, opens an
 * in-app web page, runs two payment SDK flows and opens the app's page in the first installed
 * store found. Most members reach the UI through MainActivity.Instance or the current activity
 * from CrossCurrentActivity, so they need a live activity. Payment results come back through
 * callbacks, not return values.
 */
using Android.Media;
using ImageConvert;
using ImageConvert.Droid;
using System;
using System.IO;
using System.Collections.Generic;
using Com.Alipay.Sdk.App;

using Xamarin.Forms;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Xamarin.Essentials;
using System.Linq;
using Android.Runtime;
using System.Collections.ObjectModel;
using FreeImage;
using AndroidX.Core.Content;
using Android.Provider;
using Plugin.CurrentActivity;

[assembly: Xamarin.Forms.Dependency(typeof(ExtService))]

namespace ImageConvert.Droid
{
    public class ExtService : IExtService
    {
        /// <summary>
        /// Each picked file gets a thumbnail in the temp folder named after it, so IMG_1.jpg gives
        /// IMG_1_thumb.jpg; two picks with the same file name share one thumbnail path.
        /// </summary>
        public async override Task<IList<MediaFile>> ImagesFromAlbum(bool bOrg)
        {
            TaskCompletionSource<IList<MediaFile>> mediaPickedTcs = new TaskCompletionSource<IList<MediaFile>>();

            var res = await FilePicker.PickMultipleAsync(PickOptions.Images);
            // A cancelled pick gives null, which gives an empty list.
            var resArr = (res ?? Enumerable.Empty<FileResult>()).ToList();
            ObservableCollection<MediaFile> mediaFiles = new ObservableCollection<MediaFile>();

            for (int i = 0; i < resArr.Count; i++)
            {
                var item = resArr[i];
                Console.WriteLine(item.FullPath);
                var thumb = PathManager.TempPathFile(Path.GetFileNameWithoutExtension(item.FullPath) + "_thumb" + Path.GetExtension(item.FullPath));
                var path = item.FullPath;

                // Runs on the calling path for each file, with size argument 128, before the list
                // is returned.
                FreeImageWrapper.GenerateThumb(item.FullPath, thumb, 128);

                var media = new MediaFile
                {
                    FileName = item.FileName,
                    
                    Path = path,
                    Type = MediaFileType.Image,
                    Thumb = thumb
                };

                mediaFiles.Add(media);
            }

            // The source is completed before it is awaited, so the await returns at once with the
            // finished collection.
            mediaPickedTcs?.TrySetResult(mediaFiles);

            var ret = await mediaPickedTcs.Task;

            return ret;

        }

        public async override Task<MediaFile> ImageFromAlbum(bool bOrg)
        {

            TaskCompletionSource<MediaFile> mediaPickedTcsSingle = new TaskCompletionSource<MediaFile>();

            var res = await FilePicker.PickAsync(PickOptions.Images);

            // A cancelled pick returns null without making a thumbnail.
            if (res == null)
                return null;

            Console.WriteLine(res.FullPath);

            var thumb = PathManager.TempPathFile(Path.GetFileNameWithoutExtension(res.FullPath) + "_thumb" + Path.GetExtension(res.FullPath));
            var path = res.FullPath;
            FreeImageWrapper.GenerateThumb(res.FullPath, thumb, 128);

            var media = new MediaFile
            {
                FileName = res.FileName,
                Path = path,
                Type = MediaFileType.Image,
                Thumb = thumb
            };



            mediaPickedTcsSingle?.TrySetResult(media);

            var ret = await mediaPickedTcsSingle.Task;

            return ret;

        }

        /// <summary>
        /// Only images[startIndex] is shown; the rest of the array is not read, and an out-of-range
        /// index throws.
        /// </summary>
        public override void PreviewImages(string[] images, int startIndex)
        {
            Java.IO.File previewFile = new Java.IO.File(images[startIndex]);

            Intent intent = new Intent(Intent.ActionView);
            // SetFlags replaces any earlier flags; the read grant lets the outside viewer open the
            // content URI.
            intent.SetFlags(ActivityFlags.GrantReadUriPermission);
            // The authority must match a FileProvider declared in the manifest, and the file must
            // lie under a path that provider exposes, or GetUriForFile throws.
            var resUri = AndroidX.Core.Content.FileProvider.GetUriForFile(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity,
                     "com.beldario.imageconvert.fileprovider", previewFile);
            intent.SetDataAndType(resUri, "image/*");

            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.StartActivity(intent);
            return;
        }

        public override void PreviewImages(string[] images, int startIndex, int moreOrSave)
        {
            return;
        }

        public async override Task<string> GetDeviceUuid()
        {
            // Building the factory is what fills its static UUID, so it must come before getUuid.
            DeviceUuidFactory deviceUuidFactory = new DeviceUuidFactory(MainActivity.Instance);
            return DeviceUuidFactory.getUuid().ToString();
        }

        public override string HtmlPath()
        {
            // Copies the asset tree again on every call, overwriting files; callers get the app
            // data root, under which the copy sits in html.
            CopyAssetsToDst(MainActivity.Instance, "html", "html");
            return FileSystem.AppDataDirectory;
        }
        /// <summary>
        /// Walks the asset tree recursively. A path whose listing has entries is treated as a
        /// folder and created; a path with none is copied as a file. For example html/css/a.css is
        /// reached as html, then html/css, and is then copied to AppDataDirectory/html/css/a.css.
        /// </summary>
        void CopyAssetsToDst(Android.Content.Context context, string srcPath, string dstPath)
        {
            try
            {
                string[] fileNames = context.Assets.List(srcPath);
                if (fileNames.Length > 0)
                {
                    Java.IO.File file = new Java.IO.File(Xamarin.Essentials.FileSystem.AppDataDirectory, dstPath);
                    if (!file.Exists()) file.Mkdirs();
                    foreach (string fileName in fileNames)
                    {
                        // With an empty source path the child name alone is the asset path, which
                        // avoids a leading separator.
                        if (!srcPath.Equals(""))
                        {
                            CopyAssetsToDst(context, srcPath + Java.IO.File.Separator + fileName, dstPath + Java.IO.File.Separator + fileName);
                        }
                        else
                        {
                            CopyAssetsToDst(context, fileName, dstPath + Java.IO.File.Separator + fileName);
                        }
                    }
                }
                else
                {
                    Java.IO.File outFile = new Java.IO.File(Xamarin.Essentials.FileSystem.AppDataDirectory, dstPath);
                    // File.Create truncates an existing file, so no old content survives; data
                    // moves in 1 KB chunks until Read returns 0.
                    using (System.IO.Stream stream = context.Assets.Open(srcPath))
                    using (System.IO.Stream fileOutputStream = System.IO.File.Create(outFile.AbsolutePath))
                    {
                        byte[] buff = new byte[1024];
                        int byteCount = 0;
                        while ((byteCount = stream.Read(buff)) != 0)
                        {
                            fileOutputStream.Write(buff, 0, byteCount);
                        }
                        fileOutputStream.Flush();
                    }
                }
            }
            catch (Exception exception)
            {

            }
        }

        public override string GetPasteboard()
        {
            var clipboard = (ClipboardManager)MainActivity.Instance.GetSystemService(Context.ClipboardService);
            var clip = clipboard.PrimaryClip;
            // Only the first clip item is read; no clip or no items gives the empty string.
            if (clip != null && clip.ItemCount > 0)
            {
                var item = clip.GetItemAt(0);
                if (item != null)
                    return item.Text;
            }
            return "";
        }

        public override void OpenUrl(string url)
        {
            Intent intent = new Intent(MainActivity.Instance, typeof(WebviewActivity));
            // WebviewActivity reads this same "url" extra, so the key must match there.
            intent.PutExtra("url", url);
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.StartActivity(intent);
        }

        public override void PayByAli(string tradeNo, Action<string> callback)
        {
            // PayV2 blocks until the payment flow finishes, so it runs on a new thread rather than
            // the UI thread.
            var thread = new System.Threading.Thread(() => {
                var task = new PayTask(MainActivity.Instance).PayV2(tradeNo, true);
                string resultStatus = string.Empty;
                // A missing key leaves null, which passes the check below, so the callback then
                // gets null; only an empty status is skipped.
                task.TryGetValue("resultStatus", out resultStatus);
                if (resultStatus != string.Empty)
                {
                    // The callback is posted to the main thread so it can touch the UI.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                        if (callback != null)
                            callback(resultStatus);
                    });
                }

            });
            thread.Start();

        }

        public override void PayByWx(string prepayId, string nonceStr, string timeStamp, string paySign, Action<string> callback)
        {
            WXPayEntryActivity.InitWxApi("YOUR_WX_APP_ID");
            var req = new Com.Tencent.MM.Opensdk.Modelpay.PayReq();
            req.AppId = "YOUR_WX_APP_ID";
            req.PartnerId = "YOUR_WX_PARTNER_ID";

            req.PrepayId = prepayId;
            req.PackageValue = "Sign=WXPay";
            req.NonceStr = nonceStr;
            req.TimeStamp = timeStamp;
            req.Sign = paySign;
            bool result = WXPayEntryActivity.WxApi().SendReq(req);
            // A false result from SendReq means the request did not go out; the caller gets "-2"
            // at once and no callback is stored.
            if (!result)
            {
                callback("-2");
                return;
            }


            // On success the callback is not called here but assigned to a static member of
            // WXPayEntryActivity.
            WXPayEntryActivity.PayCallback = callback;
        }

	/// <summary>
	/// Scans the installed package list for an exact, case-sensitive name match, and a null list
	/// gives false. Each call fetches the whole list again.
	/// </summary>
	public static	bool isApplicationAvilible(Context context,string appPackageName)
        {
            PackageManager packageManager = context.PackageManager;
            // On Android 11 and later this list only holds packages visible to the app: the stores
            // that ScoreApp names are declared in the manifest's <queries>.
            IList<PackageInfo> packageInfos = packageManager.GetInstalledPackages(PackageInfoFlags.Activities);
            if (packageInfos != null)
            {
                for (int i = 0; i < packageInfos.Count; i++)
                {
                    string packageName = packageInfos[i].PackageName;
                    if (appPackageName == packageName)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static void launchAppDetail(string appPkg, string marketPkg)
        {
            try
            {
                // An empty app package means there is no page to open.
                if (appPkg == string.Empty)
                    return;
                Android.Net.Uri uri = Android.Net.Uri.Parse("market://details?id=" + appPkg);
                Intent intent = new Intent(Intent.ActionView, uri);
                if (marketPkg != string.Empty)
                    intent.SetPackage(marketPkg);
                // NewTask starts the store in its own task.
                intent.AddFlags(ActivityFlags.NewTask);
                MainActivity.Instance.StartActivity(intent);
            }
            catch (Exception anfe)
            {
                // A failure, such as no app handling the link, is only logged.
                Console.WriteLine(anfe.ToString());
            }
        }


        /// <summary>
        /// Stores are tried in this fixed order and the first installed one opens the app's page;
        /// if none is installed, nothing happens.
        /// </summary>
        public override void ScoreApp(string appId)
        {
            if (isApplicationAvilible(MainActivity.Instance, "com.bbk.appstore"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.bbk.appstore");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "com.oppo.market"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.oppo.market");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "com.xiaomi.market"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.xiaomi.market");
            }
            
            else if (isApplicationAvilible(MainActivity.Instance, "com.huawei.appmarket"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.huawei.appmarket");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "com.tencent.android.qqdownloader"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.tencent.android.qqdownloader");
            }
            
            else if (isApplicationAvilible(MainActivity.Instance, "com.baidu.appsearch"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.baidu.appsearch");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "com.hiapk.marketpho"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.hiapk.marketpho");
            }
            
            else if (isApplicationAvilible(MainActivity.Instance, "com.nd.assistance"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.nd.assistance");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "com.qihoo.appstore"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.qihoo.appstore");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "cn.goapk.market"))
            {
                launchAppDetail("com.beldario.imageconvert", "cn.goapk.market");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "com.taobao.appcenter"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.taobao.appcenter");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "com.android.vending"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.android.vending");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "com.wandoujia.phoenix2"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.wandoujia.phoenix2");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "com.pp.assistant"))
            {
                launchAppDetail("com.beldario.imageconvert", "com.pp.assistant");
            }
            else if (isApplicationAvilible(MainActivity.Instance, "cn.ninegame.gamemanager"))
            {
                launchAppDetail("com.beldario.imageconvert", "cn.ninegame.gamemanager");
            }
        }
        
    }
    
}
