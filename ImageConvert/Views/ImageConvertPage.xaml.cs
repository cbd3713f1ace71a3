/*
 * Builds the image conversion page: the constructor copies the caller's media files into the view
 * model's collection and appends an "add image" entry at the end. The page also reports the user's
 * GIF frame rate and the WeChat GIF switch from its controls.
 */
using ImageConvert.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageConvertPage : ContentPage
    {
        public ImageConvertPage(IList<MediaFile> mediaFiles)
        {
            InitializeComponent();
            // 设置状态栏颜色
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#1D1D1F"));
            // The cast throws if the binding context isn't an ImageConvertViewModel, so this must
            // come after InitializeComponent.
            var vm = (ViewModels.ImageConvertViewModel)BindingContext;
            vm.PropertyChanged += OnPropertyChanged;
            // The files are copied into a new collection, so appending the add entry doesn't
            // change the caller's list.
            var list = new ObservableCollection<MediaFile>(mediaFiles);
            // 添加图片项
            MediaFile item = new MediaFile
            {
                FileName = "添加图片",
                Path = "[*]",
                Thumb = "add.png",
                Type = MediaFileType.Image,
                PreviewPath=""
            };
            // Added last, so the add entry always follows the user's files.
            list.Add(item);
            vm.MediaFiles = list;
        }
        /// <summary>
        /// 获取用户定义的gif帧率
        /// </summary>
        /// <returns></returns>
        public int GetGifFps()
        {
            // The cast truncates the slider value, e.g. 0.7 becomes 0, and a result of 0 is
            // returned as 1.
            var value = (int)this.fpsSlider.Value;
            if (value != 0)
                return value;
            return 1;
        }
        /// <summary>
        /// 判断用户是否开启了微信gif
        /// </summary>
        /// <returns></returns>
        public bool IsWxGif()
        {
            return wxGifSwitch.IsToggled;
        }
        void OnCollectionViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var previousSelection = e.PreviousSelection;
            var currentSelection = e.CurrentSelection;
        }

        void OnPropertyChanged(object sender,System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The view model's property changes are only logged.
            Console.WriteLine(e.PropertyName);
        }
        protected override void OnAppearing()
        {
            // The base is called first, then the appearing event is passed on to the view model.
            base.OnAppearing();
            ((ViewModels.ImageConvertViewModel)BindingContext).OnAppearing();
        }
    }
}
