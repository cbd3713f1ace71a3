/*
 * Contract for platform-specific features that shared code calls through a service: picking one or
 * many media files from the album, previewing image lists, device identity, in-app purchase and
 * restore, clipboard text, store and URL opening, and two callback-based payment entry points.
 * MediaFileType distinguishes image from video media.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using System.Threading.Tasks;

namespace ImageConvert
{
    public enum MediaFileType { Image, Video }

    public interface IIExtService
    {

        Task<MediaFile> ImageFromAlbum(bool bOrg);
        Task<IList<MediaFile>> ImagesFromAlbum(bool bOrg);
        void PreviewImages(string[] images, int startIndex);
        void PreviewImages(string[] images, int startIndex, int moreOrSave);
        string HtmlPath();
        Task<string> GetDeviceUuid();
        void SetPayCallback();
        void Pay(string proId);
        void RestorePayments();
        void OnUserLogined();
        string GetPasteboard();
        void OpenAppStore(string appId);
        void ScoreApp(string appId);//打开评分页面
        void OpenUrl(string url);
        void PayByAli(string tradeNo, Action<string> callback);
        void PayByWx(string prepayId, string nonceStr, string timeStamp, string paySign, Action<string> callback);
    }
}
