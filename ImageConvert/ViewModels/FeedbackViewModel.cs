/*
 * Submits user feedback: a message read from the feedback page plus up to three images picked from
 * the album. "add.png" marks an empty image slot; any other value is a local file path. OnSubmit
 * uploads the filled slots one after another, collects the returned URLs and sends them with the
 * message through Suggest. A loading popup covers the work and is dismissed on both the failure
 * and success paths.
 */
using ImageConvert.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Toast;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ImageConvert.ViewModels
{
    public class FeedbackViewModel : BaseViewModel
    {
        public Command SubmitCommand { get; }
        public Command<String> ImageCommand { get; }
    
        private string image1;
        public string Image1
        {
            get => image1;
            set => SetProperty(ref image1, value);
        }

        private string image2;
        public string Image2
        {
            get => image2;
            set => SetProperty(ref image2, value);
        }

        private string image3;
        public string Image3
        {
            get => image3;
            set => SetProperty(ref image3, value);
        }

        public FeedbackViewModel()
        {
            SubmitCommand = new Command(OnSubmit);
            ImageCommand = new Command<String>(OnUploadImage);

            // Backing fields are set directly because nothing is bound yet, so no notification is
            // needed.
            image1 = "add.png";
            image2 = "add.png";
            image3 = "add.png";
        }

        public async void OnSubmit()
        {
            // The cast means this command must run while a FeedbackPage is the current Shell page.
            var feedbackPage = (FeedbackPage)Shell.Current.CurrentPage;
            var message = feedbackPage.GetMsg();
            // Messages shorter than five characters are rejected before any upload. A
            // four-character message shows the error toast and returns.
            if(message == null || message.Length < 5)
            {
                CrossToastPopUp.Current.ShowToastError("输入文字不能少于5个！");
                return;
            }

            Console.WriteLine("Submit!");

            Utils.ShowLoading("处理中...");

            // Holds URLs in slot order for filled slots only. Filling slots 1 and 3 yields two
            // URLs.
            List<string> urls = new List<string>();
            try
            {
            if(Image1 != null && Image1 != "add.png")
            {
                // A status other than 1 throws with the server's "msg", which aborts the whole
                // submit, so URLs from earlier uploads are never sent.
                var data1 = (JObject)JsonConvert.DeserializeObject(await User.Shared().UploadFile(Image1));
                if ((int)data1["status"] == 1)
                {
                    var headUrl = (string)data1["urls"][0];
                    urls.Add(headUrl);
                }
                else throw new Exception((string)data1["msg"]);
            }

            if (Image2 != null && Image2 != "add.png")
            {
                var data2 = (JObject)JsonConvert.DeserializeObject(await User.Shared().UploadFile(Image2));
                if ((int)data2["status"] == 1)
                {
                    var headUrl = (string)data2["urls"][0];
                    urls.Add(headUrl);
                }
                else throw new Exception((string)data2["msg"]);
            }
            if (Image3 != null && Image3 != "add.png")
            {
                var data3 = (JObject)JsonConvert.DeserializeObject(await User.Shared().UploadFile(Image3));
                if ((int)data3["status"] == 1)
                {
                    var headUrl = (string)data3["urls"][0];
                    urls.Add(headUrl);
                }
                else throw new Exception((string)data3["msg"]);
            }
            await User.Shared().Suggest(message, urls);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // The popup opened by ShowLoading is dismissed without awaiting before the failure
                // toast.
                _ = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
                CrossToastPopUp.Current.ShowToastError("反馈提交失败！");
                return;
            }

            _ = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
            // The success toast runs once, half a second later, on the main thread. Returning
            // false stops the timer after that single tick.
            Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CrossToastPopUp.Current.ShowToastSuccess("反馈提交成功！");
                });
                return false;
            });
            // Leaves the feedback page right away, without waiting for the toast.
            _ = feedbackPage.Navigation.PopAsync();

        }

        /// <summary>
        /// The command parameter is the slot number as text, "1" to "3". Other numbers are ignored,
        /// and cancelling the picker keeps the slot's current value.
        /// </summary>
        public async void OnUploadImage(string idxStr)
        {
            int idx = int.Parse(idxStr);

            var file = await DependencyService.Get<IExtService>().ImageFromAlbum();
            if (file == null)
                return;

            if(idx == 1)
            {
                Image1 = file.Path;
            }
            else if(idx == 2)
            {
                Image2 = file.Path;
            }
            else if(idx == 3)
            {
                Image3 = file.Path;
            }
        }
     }
}
