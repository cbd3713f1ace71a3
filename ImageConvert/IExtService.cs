/*
 * Provides a default implementation of IIExtService whose virtual members do nothing or return
 * empty values, so a subclass overrides only the features it supports. Album pickers return an
 * empty file or empty list, string queries return an empty string, and GetDeviceUuid returns a new
 * GUID. PathManager.WebPath resolves this type through the Xamarin.Forms DependencyService.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace ImageConvert
{
    public class IExtService : IIExtService
    {
        public Action<string> PayCallback;

        public virtual async Task<MediaFile> ImageFromAlbum(bool bOrg = false)
        {
            // The task is completed before it is awaited, so the method finishes synchronously
            // with a new MediaFile whose string properties are null.
            var tcs = new TaskCompletionSource<MediaFile>();
            tcs?.TrySetResult(new MediaFile());
            return await tcs.Task;
        }

        public virtual async Task<IList<MediaFile>> ImagesFromAlbum(bool bOrg)
        {
            // The result is an empty ObservableCollection, not null, so callers can enumerate it
            // directly.
            var tcs = new TaskCompletionSource<IList<MediaFile>>();
            var selectedMediaFiles = new ObservableCollection<MediaFile>();
            tcs?.TrySetResult(selectedMediaFiles);
            return await tcs.Task;
        }

        public virtual void PreviewImages(string[] images,int startIndex)
        {

        }
        public virtual void PreviewImages(string[] images,int startIndex,int moreOrSave)
        {

        }

        public virtual string HtmlPath()
        {
            // An empty string here makes PathManager.WebPath return an empty string too.
            return "";
        }

        public virtual async Task<string> GetDeviceUuid()
        {
            // A fresh GUID is made on each call, so the value changes from call to call unless a
            // subclass overrides this.
            return Guid.NewGuid().ToString();
        }

        public virtual void SetPayCallback()
        {

        }

        public virtual void Pay(string proId)
        {

        }

        public virtual void RestorePayments()
        {

        }

        public virtual void OnUserLogined()
        {

        }

        public virtual string GetPasteboard()
        {
            return "";
        }

        public virtual void OpenAppStore(string appId)
        {

        }

        public virtual void ScoreApp(string appId)
        {

        }

        public virtual void OpenUrl(string url)
        {

        }

        public virtual void PayByAli(string tradeNo, Action<string> callback)
        {

        }
        public virtual void PayByWx(string prepayId, string nonceStr, string timeStamp, string paySign,Action<string> callback)
        {

        }

    }
}
