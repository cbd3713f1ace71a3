/*
 * Runs a screen for passing files between a computer and the device. The constructor empties the
 * share directory, starts FileServer on it and shows the local IP with port 8080 as a hint. Files
 * that arrive at or are removed from the server are mirrored into FileItems by handlers kept in
 * static fields, so each new view model first detaches the previous one's handlers. OnFinished
 * turns the received files into MediaFiles and replaces this page with an ImageConvertPage holding
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;


using Xamarin.Forms;

namespace ImageConvert.ViewModels
{
    public class PCShareViewModel : BaseViewModel
    {
        ObservableCollection <FileItem> fileItems;
        public string TipMsg {
            get => tipMsg;
            set => SetProperty(ref tipMsg, value);
        }
       
        public Command FinishedCommand { get; }
        public Command<FileItem> ItemCickedCommand { get; }
        public Command<FileItem> ItemDeleteCommand { get; }
        public ObservableCollection<FileItem> FileItems
        {
            get => fileItems;
            set => SetProperty(ref fileItems, value);
        }

        public double BorderWidth => Device.RuntimePlatform == "iOS" ? 1 : 6;
        public double BorderRadius => Device.RuntimePlatform == "iOS" ? 8 : 20;

        private string tipMsg = "";
        // the handlers of the last share page, removed when the page is opened again
        static Action<FileItem, String> itemAdded;
        static Action<string, String> itemRemoved;
        public PCShareViewModel()
        {
            // Recursive delete, so anything left from an earlier session, subfolders included, is
            // gone before the server starts on the same path.
            Directory.Delete(PathManager.SharePath(), true);
            FileItems = new ObservableCollection<FileItem>();


            FinishedCommand = new Command(OnFinished);
            ItemDeleteCommand = new Command<FileItem>(OnDelete);
            FileServer.StartServer(PathManager.SharePath());

            
            string ip = FileServer.GetLocalIp();
            TipMsg = "电脑浏览器输入：http://" + ip + ":8080 开始互传文件";

            // Removing the stored handler before adding the new one leaves only the latest view
            // model's handler attached by this code, however often the page is opened.
            FileServer.FileItemAddedDelegate -= itemAdded;
            FileServer.FileItemAddedDelegate += itemAdded = (FileItem fi, String path) =>
            {
                FileItems.Add(fi);
            };

            ItemCickedCommand = new Command<FileItem>(async (FileItem fi) =>
            {
                var ext = DependencyService.Get<IExtService>(DependencyFetchTarget.GlobalInstance);
  

                var Preurls = new List<string>();


                // Every received file is previewed, and the start index is the clicked item's
                // position in the same list.
                foreach (var file in FileItems)
                {
                    Preurls.Add(ThumbManager.PreviewForImage(file.Path, true));
                }
                ext.PreviewImages(Preurls.ToArray(), FileItems.IndexOf(fi));
            });

            FileServer.FileItemRemovedDelegate -= itemRemoved;
            // Matches on the full path. When nothing matches, delItem stays null and Remove finds
            // nothing to remove.
            FileServer.FileItemRemovedDelegate += itemRemoved = (string fullPath, String path) =>
            {
                FileItem delItem = null;
                foreach (var fi in FileItems) {
                    if (fi.Path == fullPath)
                    {
                        delItem = fi;
                        break;
                    }
                }
                FileItems.Remove(delItem);
            };

        }

        /// <summary>
        /// Copies each received file into a MediaFile, including a preview from ThumbManager.
        /// </summary>
        public async void  OnFinished()
        {
            Console.WriteLine("OnFinished");
            var mfs = new ObservableCollection<MediaFile>();

            foreach (var i in FileItems) {
                mfs.Add(new MediaFile
                {
                    FileName = i.Name,
                    Path = i.Path,
                    Thumb = i.Icon,
                    PreviewPath = ThumbManager.PreviewForImage(i.Path, true),
                    Type = MediaFileType.Image,
                });
            }
            // The current page is popped and the pop is awaited first, so the ImageConvertPage is
            // pushed from the page beneath; that push is not awaited.
            await Shell.Current.CurrentPage.Navigation.PopAsync();
            Shell.Current.CurrentPage.Navigation.PushAsync(new ImageConvert.Views.ImageConvertPage(mfs));
        }


        /// <summary>
        /// Deletes the file from disk if it exists, then drops the entry from the list either way.
        /// </summary>
        public void OnDelete(FileItem fi)
        {
            if (File.Exists(fi.Path))
            {
                File.Delete(fi.Path);
                
            }
            FileItems.Remove(fi);
        }


    }
}
