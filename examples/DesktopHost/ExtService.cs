// Stand-in for the Android head's ExtService (ImageConvert.Droid/ExtService.cs): album picks go through
// Xamarin.Essentials' FilePicker (on this host a line of paths), previews, links and the app store are printed,
// the device id is kept in a file, and the store has nothing to restore.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FreeImage;
using ImageConvert;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DesktopHost
{
    public class ExtService : IExtService
    {
        // as the head: the thumbnail goes to the temp folder as name_thumb.ext
        static MediaFile Media(FileResult res)
        {
            var thumb = PathManager.TempPathFile(Path.GetFileNameWithoutExtension(res.FullPath) + "_thumb" + Path.GetExtension(res.FullPath));
            FreeImageWrapper.GenerateThumb(res.FullPath, thumb, 128);
            return new MediaFile { FileName = res.FileName, Path = res.FullPath, Type = MediaFileType.Image, Thumb = thumb };
        }

        public override async Task<IList<MediaFile>> ImagesFromAlbum(bool bOrg)
        {
            var res = await FilePicker.PickMultipleAsync(PickOptions.Images);
            return new ObservableCollection<MediaFile>((res ?? Enumerable.Empty<FileResult>()).Select(Media));
        }

        public override async Task<MediaFile> ImageFromAlbum(bool bOrg = false)
        {
            var res = await FilePicker.PickAsync(PickOptions.Images);
            return res == null ? null : Media(res);
        }

        public override void PreviewImages(string[] images, int startIndex)
        {
            Console.WriteLine("[preview] " + images[startIndex]);
        }

        public override void PreviewImages(string[] images, int startIndex, int moreOrSave)
        {
            PreviewImages(images, startIndex);
        }

        // one id for this machine, kept under the local application data folder as the head keeps it in its preferences
        public override async Task<string> GetDeviceUuid()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImageConvert");
            var file = Path.Combine(dir, "device-uuid");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(file, Guid.NewGuid().ToString());
            }
            return File.ReadAllText(file);
        }

        // the store stand-in has nothing to restore: it answers as a store does when a restore fails
        public override void RestorePayments()
        {
            Device.BeginInvokeOnMainThread(() => PayCallback?.Invoke("{\"flag\":\"restoreFailed\"}"));
        }

        public override void OpenAppStore(string appId)
        {
            Console.WriteLine("[app store] " + appId);
        }

        public override void ScoreApp(string appId)
        {
            Console.WriteLine("[app store] rate " + appId);
        }

        public override void OpenUrl(string url)
        {
            Console.WriteLine("[open] " + url);
        }
    }
}
