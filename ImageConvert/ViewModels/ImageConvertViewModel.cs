/*
 * Keeps a list of images and converts them all to one chosen format. More images can come from the
 * photo album, an in-app file browser, the device file picker, a typed or pasted image URL, or the
 * img tags of a web page. Entries whose Path is "[*]" act as an add tile: clicking one opens the
 * source menu, and dragging, previewing and conversion all skip them. The chosen format lives in
 * the Frame stored in lastClicked, which both ConvertCommand and RealConvert read. ConvertCommand
 * checks the selection and the account, then RealConvert does the work on a background thread and
 * reports progress and the result on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using ImageConvert.Views;
using Plugin.Toast;
using Xamarin.Essentials;
using Xamarin.Forms;


namespace ImageConvert.ViewModels
{
    public class ImageConvertViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing field of MediaFiles. The Add methods insert new files at Count - 1, so whichever
        /// entry was last before the insert stays last.
        /// </summary>
        ObservableCollection<MediaFile> mediaFiles;
        ObservableCollection<ImageTypeItem> imageTypeItems;
        bool isGifExported = false;
        public Command<MediaFile> ItemCickedCommand { get; }
        public Command<MediaFile> ItemDeleteCommand { get; }
        public ObservableCollection<MediaFile> MediaFiles
        {
            get => mediaFiles;
            set => SetProperty(ref mediaFiles, value);
        }
        public ObservableCollection<ImageTypeItem> ImageTypeItems
        {
            get => imageTypeItems;
            set => SetProperty(ref imageTypeItems, value);
        }
        /// <summary>
        /// The Frame passed in must carry an ImageTypeItem as its BindingContext, because the
        /// handler casts it to that type.
        /// </summary>
        public Command<Xamarin.Forms.Frame> TypeCickedCommand { get; set; }
        /// <summary>
        /// iOS gets a thinner border and a smaller corner radius (1 and 8) than every other
        /// platform (6 and 20).
        /// </summary>
        public double BorderWidth => Device.RuntimePlatform == "iOS" ? 1:6;
        public double BorderRadius => Device.RuntimePlatform == "iOS" ? 8:20;
        /// <summary>
        /// True only while the selected format's TypeName is exactly "GIF". It is set by
        /// TypeCickedCommand.
        /// </summary>
        public bool IsGifExported
        {
            get => isGifExported;
            set => SetProperty(ref isGifExported, value);
        }
        /// <summary>
        /// The format tile currently highlighted. It is null until the first pick, and
        /// ConvertCommand refuses to run while it is null. RealConvert's worker reads its
        /// BindingContext to get the target ImageTypeItem.
        /// </summary>
        Frame lastClicked = null;

        public Command ConvertCommand { get; set; }
        /// <summary>
        /// Set after the user accepts the rating prompt. While it is true, ConvertCommand skips the
        /// VIP checks and OnAppearing starts RealConvert. RealConvert resets it to false, so the
        /// free conversion runs once.
        /// </summary>
        bool bSaveFree = false;
        /// <summary>
        /// The entry picked up by the last drag start. ProcessDrop clears it after a move.
        /// </summary>
        MediaFile draggedMediaFile;

        /// <summary>
        /// Each read of these properties creates a fresh Command. All drag state lives in
        /// draggedMediaFile, so the instances are interchangeable.
        /// </summary>
        public ICommand DragStartingCommand => new Command<MediaFile>(RegisterDragData);
        public ICommand DropCommand => new Command<MediaFile>(ProcessDrop);

        private void RegisterDragData(MediaFile mf)
        {
            // The "[*]" tile cannot be dragged. A drag that starts on it returns early and leaves
            // any earlier draggedMediaFile in place.
            if (mf.Path == "[*]")
            {
                return;
            }
            draggedMediaFile = mf;
        }

        private void ProcessDrop(MediaFile mf)
        {
            // Nothing happens if no drag is in progress, if an entry is dropped on itself
            // (compared by Path), or if the target is the "[*]" tile.
            if (draggedMediaFile == null || draggedMediaFile.Path == mf.Path || mf.Path == "[*]")
            {
                return;
            }
            // Move removes the item and reinserts it at the target index. For example, dragging
            // index 0 onto index 2 of [A,B,C,+] gives [B,C,A,+].
            MediaFiles.Move(mediaFiles.IndexOf(draggedMediaFile), mediaFiles.IndexOf(mf));
            draggedMediaFile = null;
        }

        /// <summary>
        /// Builds one format tile for each writable type reported by ThumbManager, all with a gray
        /// outline and the same dark foreground, then wires up the commands.
        /// </summary>
        public ImageConvertViewModel()
        {
            var writableTypes = ThumbManager.ImageTypesWrittingSupport();
            var its = new List<ImageTypeItem>();
            Color color = Color.Gray;
            Color FgColor = Color.FromHex("#FF1e1e21");

            foreach (var ext in writableTypes) 
            {
                its.Add(new ImageTypeItem { TypeName=ext, OlClr = color,FgClr = FgColor});
            }

            ImageTypeItems = new ObservableCollection<ImageTypeItem>(its);

            ItemCickedCommand = new Command<MediaFile>(async (MediaFile mf) =>
            {
                var ext = DependencyService.Get<IExtService>(DependencyFetchTarget.GlobalInstance);
                // The "[*]" tile opens a five-choice menu that maps, in order, to AddFromAlbum,
                // AddFromMyFiles, AddFromDevice, AddFromWebImage and AddFromWebPage. Cancel does
                // nothing, and the chosen method is started without being awaited.
                if (mf.Path == "[*]")
                {
                    var action = await Shell.Current.CurrentPage.DisplayActionSheet(null, "取消", null, "相册", "文件库", "本机文件", "网络图片", "网页提取");
                    if (action == "相册")
                    {
                        AddFromAlbum();
                    }
                    else if (action == "文件库")
                    {
                        AddFromMyFiles();
                    }
                    else if (action == "本机文件")
                    {
                        AddFromDevice();
                    }
                    else if (action == "网络图片")
                    {
                        AddFromWebImage();
                    }
                    else if (action == "网页提取")
                    {
                        AddFromWebPage();
                    }
                    return;
                }

                // Preview URLs are built for every entry except "[*]", but the start index comes
                // from the full collection. The index therefore points at mf only while no "[*]"
                // entry comes before it. For example, clicking B in [A,B,+] gives index 1 into
                // [A',B'].
                var Preurls = new List<string>();


                foreach (var file in mediaFiles)
                {
                    if (file.Path == "[*]")
                    {
                        continue;
                    }
                    Preurls.Add(ThumbManager.PreviewForImage(file.Path, true));
                }
                ext.PreviewImages(Preurls.ToArray(), mediaFiles.IndexOf(mf));
            });

            ItemDeleteCommand = new Command<MediaFile>(async (MediaFile mf) =>
            {
                // Only removes the entry from the list; the file on disk is left untouched.
                mediaFiles.Remove(mf);
            });

            TypeCickedCommand = new Command<Frame>(async (Frame frame) =>
            {
                // Clicking the tile that is already highlighted is ignored. Otherwise the new tile
                // turns orange, the previous one goes back to gray, and lastClicked records the
                // choice that conversion will read.
                if (lastClicked == frame)
                {
                    return;
                }
                Color defaultColor = Color.Gray;
                frame.BackgroundColor = Color.Orange;
                if (lastClicked != null)
                {
                    lastClicked.BackgroundColor = defaultColor;
                }
                lastClicked = frame;
                var imgType = (ImageTypeItem)frame.BindingContext;
                Console.WriteLine(imgType.TypeName + " selected!");
                // Compared case-sensitively here, while RealConvert lowercases TypeName before
                // comparing.
                IsGifExported = (imgType.TypeName == "GIF");
            });


            ConvertCommand = new Command(async () => {

                if (lastClicked == null)
                {
                    await Shell.Current.CurrentPage.DisplayAlert("提示", "请选择转换格式！", "确定");
                    return;
                }

                // This applies to accounts that are neither VIP nor holding a free conversion, and
                // it has two gates. Both gates are passed only when Plat() returns "android" and
                // IsDev() is true.
                if (!User.Shared().IsVip() && !bSaveFree) {
                    // The stored "pj" value defaults to "0". While it is 0, the rating offer below
                    // is shown, and accepting that offer stores "1".
                    var times = int.Parse(UserDefault.Shared().ObjectForKey("pj", "0"));
                    if (times == 0 && !User.Shared().IsDev())
                    {
                        // Accepting calls ScoreApp, grants one free conversion through bSaveFree
                        // and stores "1" so the offer is not shown again. Either answer ends the
                        // command without converting; the free conversion waits for OnAppearing.
                        var yOn = await Shell.Current.CurrentPage.DisplayAlert("提示", "五星好评，免费转换？", "好评", "取消");
                        if (yOn == true)
                        {
                            var ex = DependencyService.Get<IExtService>(DependencyFetchTarget.GlobalInstance);
                            ex.ScoreApp("YOUR_APP_STORE_ID");
                            bSaveFree = true;
                            UserDefault.Shared().SetObject("pj", "1");
                            UserDefault.Shared().Flush();
                        }
                        return;
                    }
                    // Reached once the rating offer is used up, or for developers. Unless the
                    // account is an Android developer account, this offers an upgrade, may open
                    // StorePage modally, and never converts.
                    if (User.Shared().Plat() != "android" || !User.Shared().IsDev()) {
                        var yOn = await Shell.Current.CurrentPage.DisplayAlert("提示", "需要VIP才可以转换，是否升级VIP？", "升级", "取消");
                        if (yOn == true)
                        {
                            await ((NavigableElement)Shell.Current.CurrentPage).Navigation.PushModalAsync(new StorePage());
                        }
                        return;
                    }
                }


                RealConvert();
            });
        }

        /// <summary>
        /// Runs the conversion earned through the rating prompt once the page is shown again. With
        /// bSaveFree false it does nothing.
        /// </summary>
        public void OnAppearing()
        {
            if (bSaveFree) {
                RealConvert();
            }
        }

        /// <summary>
        /// Checks that an app configuration is loaded, shows a loading popup and processes a
        /// snapshot of the list on a new thread. Each source file is converted, copied or split
        /// into frames, and every output path is collected in items. For a GIF target with more
        /// than two entries, those outputs are PNG intermediates in the temp area. They are joined
        /// into one GIF in the save folder and then deleted.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void RealConvert()
        {

            // The page is captured before the thread starts. The worker later asks it for IsWxGif
            // and GetGifFps.
            var icp = (ImageConvertPage)Shell.Current.CurrentPage; 
            // Without an app configuration nothing is converted, and bSaveFree stays set.
            if (User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }

            // Cleared before the work starts, so a later OnAppearing does not convert a second
            // time.
            bSaveFree = false;

            // pp is the progress popup that the worker updates through the main thread.
            var pp = Utils.ShowLoading("处理中...",true);

            var thread = new System.Threading.Thread(() => {
                var imgType = (ImageTypeItem)lastClicked.BindingContext;
                // The list is copied with ToArray, so later edits to MediaFiles do not affect this
                // run. files.Length, which also counts "[*]" entries, drives both the GIF decision
                // and the progress fraction.
                var files = mediaFiles.ToArray();
                var ext = imgType.TypeName.ToLower();
                // For a GIF target with more than two entries, every image is first written as
                // PNG, and these are assembled into one animated GIF after the last file. With two
                // entries or fewer, GIF is handled like any other per-file format.
                if (ext == "gif" && files.Length > 2)
                {
                    ext = "png";
                }

                var count = 0;
                var failed = false;
                // Paths of every file produced, in list order, with frames in index order. The GIF
                // assembly uses this list as its frames.
                var items = new List<string>();
                foreach (var file in files)
                {
                    try
                    {
                        if (file.Path != "[*]")
                        {
                            // The source extension lowercased and without the dot, so "Photo.JPG"
                            // gives "jpg". If it equals the target, no conversion is needed.
                            var exte = Path.GetExtension(file.Path).ToLower().Replace(".", "");
                            if (exte != ext) //需要转换
                            {
                                // SVG sources are rendered through ThumbManager. Success is judged
                                // only by whether the output file exists afterwards.
                                if (file.Path.ToLower().EndsWith(".svg"))
                                {
                                    // The output keeps the source's base name with the target
                                    // extension. When it is a GIF intermediate, it goes to the
                                    // temp area instead of the save folder.
                                    var finalPath = PathManager.SavePathFile(Path.GetFileNameWithoutExtension(file.Path) + "." + ext);
                                    if (imgType.TypeName.ToLower() == "gif" && files.Length > 2)
                                    {
                                        finalPath = PathManager.TempPathFile(Path.GetFileNameWithoutExtension(file.Path) + "." + ext);
                                    }
                                    ThumbManager.ConvertSvgToImg(file.Path, finalPath, 2048);
                                    if (File.Exists(finalPath)) {
                                        items.Add(finalPath);
                                    }
                                    else
                                    {
                                        failed = true;
                                    }
                                }
                                else if (file.Path.ToLower().EndsWith(".gif"))
                                {
                                    // A GIF source is split into one file per frame, inside a
                                    // folder named after the file with dots turned into
                                    // underscores: "anim.gif" becomes folder "anim_gif". That
                                    // folder is in the temp area for a GIF target and in the save
                                    // folder otherwise.
                                    var exPath = Path.Combine(PathManager.SavePath(), Path.GetFileName(file.Path).Replace(".", "_"));
                                    if (imgType.TypeName.ToLower() == "gif")
                                    {
                                        exPath = Path.Combine(PathManager.TempPath(), Path.GetFileName(file.Path).Replace(".", "_"));
                                    }

                                    // Deleting and recreating the folder stops frames from an
                                    // earlier run from being picked up below.
                                    if (Directory.Exists(exPath))
                                    {
                                        Directory.Delete(exPath, true);
                                    }
                                    Directory.CreateDirectory(exPath);
                           
                                    // Returns the number of frames written. Zero is counted as a
                                    // failure and adds no files.
                                    int frameCount = FreeImage.FreeImageWrapper.ConvertGifToImages(file.Path,exPath, Path.GetFileNameWithoutExtension(file.Path) + "." + ext);
                                    if (frameCount == 0)
                                    {
                                        failed = true;
                                    }

                                    for (int i = 0; i < frameCount; i++) {
                                        // Frames are looked up as base-index.ext, for example
                                        // anim-0.png, anim-1.png. Missing ones are skipped
                                        // silently.
                                        var opath = Path.Combine(exPath, Path.GetFileNameWithoutExtension(file.Path)+ "-" + i.ToString()+"." + ext);

                                        if (File.Exists(opath)) { 
                                            items.Add(opath);
                                        }
                                    }
                                   
                                }
                                else
                                {
                                    var finalPath = PathManager.SavePathFile(Path.GetFileNameWithoutExtension(file.Path) + "." + ext);
                                    if (imgType.TypeName.ToLower() == "gif" && files.Length > 2)
                                    {
                                        finalPath = PathManager.TempPathFile(Path.GetFileNameWithoutExtension(file.Path) + "." + ext);
                                    }

                                    // ConvertImage reports success with 0. Only then is the output
                                    // added, and only if the file exists.
                                    if (FreeImage.FreeImageWrapper.ConvertImage(file.Path, finalPath) == 0)
                                    {
                                        if (File.Exists(finalPath))
                                        {
                                            items.Add(finalPath);
                                        }
                                        Console.WriteLine("Convert Ok!!!");
                                    }
                                    else
                                    {
                                        failed = true;
                                    }
                                }
                            }
                            else {
                                // The source already has the target extension, so it is copied
                                // unchanged under its own name, either to the save folder or to
                                // the temp area for a GIF batch.
                                var finalPath = PathManager.SavePathFile(Path.GetFileName(file.Path));
                                if (imgType.TypeName.ToLower() == "gif" && files.Length > 2)
                                {
                                    finalPath = PathManager.TempPathFile(Path.GetFileName(file.Path));
                                }

                                var exFormat = Path.GetExtension(file.Path).Replace(".", "");

                                if (exFormat == "gif" && files.Length > 2){
                                    var exPath = Path.Combine(PathManager.TempPath(), Path.GetFileName(file.Path).Replace(".", "_"));

                                    if (Directory.Exists(exPath))
                                    {
                                        Directory.Delete(exPath, true);
                                    }
                                    Directory.CreateDirectory(exPath);

                                    int frameCount = FreeImage.FreeImageWrapper.ConvertGifToImages(file.Path, exPath,Path.GetFileNameWithoutExtension(file.Path) + "." + ext);
                                    if (frameCount == 0)
                                    {
                                        failed = true;
                                    }

                                    for (int i = 0; i < frameCount; i++)
                                    {
                                        var opath = Path.Combine(exPath, Path.GetFileNameWithoutExtension(file.Path) + "-" + i.ToString() + "." + ext);

                                        if (File.Exists(opath))
                                        {
                                            items.Add(opath);
                                        }
                                    }
                                }
                                else
                                {
                                    // File.Copy does not overwrite, so an older output with the
                                    // same name is deleted first. Both steps are skipped when the
                                    // source already is the output path (compared
                                    // case-insensitively), and that path is still added to items.
                                    if (File.Exists(finalPath) && finalPath.ToLower() != file.Path.ToLower())
                                    {
                                        File.Delete(finalPath);
                                    }

                                    if (finalPath.ToLower() != file.Path.ToLower())
                                    {
                                        File.Copy(file.Path, finalPath);
                                    }
                                    items.Add(finalPath);
                                }
                            }
                        }
                    }
                    catch (Exception e) {
                        Console.WriteLine(e.ToString());
                        failed = true;
                    }

                    // count includes "[*]" entries, so progress is count / files.Length, for
                    // example 1/3, 2/3, 3/3 for three entries. The final report runs after the
                    // last entry.
                    count++;
                    if (count == files.Length)
                    {
                        if (imgType.TypeName.ToLower() == "gif" && files.Length > 2)
                        {
                            // The combined GIF is named from the current local time in
                            // yyyyMMddHHmmss form and saved to the save folder.
                            var name = DateTime.Now.ToString("yyyyMMddHHmmss") + ".gif";
                            var exNamePath = PathManager.SavePathFile(name);
                            // The native call takes the frame paths as one comma-joined string
                            // plus their count.
                            var inputs = String.Join(",", items);
                            int widthLimit = 0;
                            int heightLimit = 0;
                            // When IsWxGif is true, both limits are set to 240; otherwise both are
                            // passed as 0.
                            if (icp.IsWxGif())
                            {
                                widthLimit = 240;
                                heightLimit = 240;
                            }
                            // A nonzero return marks failure. The library's error message is
                            // fetched and logged either way.
                            if (FreeImage.FreeImageWrapper.ConvertImagesToGif(inputs, items.Count, exNamePath,icp.GetGifFps(),widthLimit, heightLimit) != 0)
                            {
                                failed = true;
                            }

                            StringBuilder sb = new StringBuilder();
                            FreeImage.FreeImageWrapper.GetErrorMsg(sb);

                            Console.WriteLine(sb);
                            // Deletes the intermediates: every produced path that is not one of
                            // the source paths (compared case-insensitively). Original files
                            // survive even when the copy step listed them in place.
                            foreach (var j in items.Where(j => !files.Any(f => f.Path.ToLower() == j.ToLower()))) {
                                File.Delete(j);
                            }
                        }
                        // The final UI work is posted to the main thread: last progress value,
                        // hiding the popup, then one toast. The toast reports an error if any file
                        // or the GIF step failed.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            pp.SetProgress((float)count / files.Length);
                            await Utils.HideLoading(true);

                            var toaster = CrossToastPopUp.Current;
                            if (failed)
                            {
                                toaster.ShowToastError("处理出错！");
                            }
                            else
                            {
                                toaster.ShowToastSuccess("处理完成！");
                            }
                        });
                    }
                    else
                    {
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            pp.SetProgress((float)count / files.Length);

                        });

                    }
                }
            
            
            });
            thread.Start();
        }
         
    

        /// <summary>
        /// Replaces the whole list with the album selection, so the new list holds only what the
        /// album returned. Failures are only logged.
        /// </summary>
        public async Task TakePhotoAsync()
        {
            try
            {

                var files = await DependencyService.Get<IExtService>(DependencyFetchTarget.GlobalInstance).ImagesFromAlbum(true);
                MediaFiles = new ObservableCollection<MediaFile>(files);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("CapturePhotoAsync THREW: {0}", ex));
            }
        }

        /// <summary>
        /// Asks the album for images with the same argument as TakePhotoAsync and inserts each one,
        /// in the order returned, before the current last entry. Errors are only logged.
        /// </summary>
        public async void AddFromAlbum()
        {
            try
            {

                var files = await DependencyService.Get<IExtService>(DependencyFetchTarget.GlobalInstance).ImagesFromAlbum(true);
              
                foreach (var file in files)
                {
                    MediaFiles.Insert(mediaFiles.Count-1, file);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("CapturePhotoAsync THREW: {0}", ex));
            }
        }

        /// <summary>
        /// Opens the file browser page without awaiting the push and attaches the SelectedEvent
        /// handler afterwards. Each time the event fires, every selected non-directory entry is
        /// added before the last list entry.
        /// </summary>
        public void AddFromMyFiles()
        {
            FilesPage fp = new FilesPage(false);
           
            Shell.Current.CurrentPage.Navigation.PushAsync(fp);
            fp.SelectedEvent += (List<FileItem> fileItems) =>
            {
                foreach (var item in fileItems)
                {
                    if (item.IsDir == false)
                    {
                        // Browser entries get their preview from ThumbManager and reuse the
                        // browser icon as the thumbnail.
                        MediaFile mf = new MediaFile
                        {
                            FileName = item.Name,
                            Path = item.Path,
                            PreviewPath = ThumbManager.PreviewForImage(item.Path, true),
                            Thumb = item.Icon,
                            Type = MediaFileType.Image,
                        };
                        MediaFiles.Insert(mediaFiles.Count - 1, mf);
                    }
                }
            };
        }

        /// <summary>
        /// Downloads one image from a URL the user types or pastes and adds it to the list. Any
        /// failure in the download or rename shows an error toast.
        /// </summary>
        public async void AddFromWebImage()
        {
            try
            {
                var paste = DependencyService.Get<IExtService>(DependencyFetchTarget.GlobalInstance).GetPasteboard();
                if (paste==null || !(paste.ToLower().StartsWith("http://") || paste.ToLower().StartsWith("https://"))) {
                    paste = "";
                }
                var url = await Shell.Current.CurrentPage.DisplayPromptAsync("输入图片网络链接", null, "确定", "取消", null, -1, null, paste);
                // Cancel returns null and an empty entry returns an empty string; both end here.
                if (url == null || url == "") {
                    return;
                }
                WebClient client = new WebClient();
                client.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                // The download goes to a temp file named by the URL's md5 with dashes removed, so
                // the same URL always maps to the same file.
                string md5 = ThumbManager.md5(url);
                md5 = md5.Replace("-", "");
                string filePath = PathManager.TempPathFile(md5);
                await client.DownloadFileTaskAsync(url, filePath);

                string contentType = ExtensionFromContentType(client.ResponseHeaders["content-type"]);

                // The extension comes from the Content-Type header. Any existing file with the
                // final name is deleted first because File.Move does not overwrite.
                File.Delete(filePath + "." + contentType);
                File.Move(filePath, filePath + "." + contentType);

                var path = filePath + "." + contentType;
                MediaFile mf = new MediaFile
                {
                    FileName = Path.GetFileName(path),
                    Path = path,
                    PreviewPath = path,
                    Thumb = path,
                    Type = MediaFileType.Image,
                };
                MediaFiles.Insert(MediaFiles.Count - 1, mf);
            }
            catch(Exception e)
            {
                CrossToastPopUp.Current.ShowToastError("下载出错！");
                Console.WriteLine(e.ToString());
            }

        }

        /// <summary>
        /// Lets the user pick several files and keeps only those whose extension, uppercased and
        /// without the dot, is in ThumbManager's readable list. For example, ".jpeg" is checked as
        /// "JPEG". Unlisted files are skipped without a message.
        /// </summary>
        public async void AddFromDevice()
        {
            try
            {
                var pickFiles = (await FilePicker.PickMultipleAsync()).ToList();

                for (int i =0; i<pickFiles.Count; i++) {
                    var result = pickFiles[i];
                    string extension = Path.GetExtension(result.FullPath);
                    if (ThumbManager.ImageTypesReadingSupport().Contains(extension.Replace(".", "").ToUpper()))
                    {
                        Console.WriteLine(result.FullPath);
                        var newPath = result.FullPath;
                        var thumb = ThumbManager.ThumbForFile(result.FullPath);
                        MediaFile mf = new MediaFile
                        {
                            FileName = result.FileName,
                            Path = newPath,
                            Type = MediaFileType.Image,
                            Thumb = thumb
                        };
                        // Unlike the other sources, no PreviewPath is set; the thumbnail comes
                        // from ThumbManager.ThumbForFile.
                        MediaFiles.Insert(MediaFiles.Count - 1, mf);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());

            }

        }

        /// <summary>
        /// Fetches the HTML of a page the user enters, extracts every img src, and downloads each
        /// image the same way AddFromWebImage does.
        /// </summary>
        private async void AddFromWebPage()
        {
            try
            {
                var paste = DependencyService.Get<IExtService>(DependencyFetchTarget.GlobalInstance).GetPasteboard();
                if (paste == null || !(paste.ToLower().StartsWith("http://") || paste.ToLower().StartsWith("https://")))
                {
                    paste = "";
                }
                var url = await Shell.Current.CurrentPage.DisplayPromptAsync("输入网页链接地址", null, "确定", "取消", null, -1, null, paste);
                if (url == null || url == "")
                {
                    return;
                }
                // A failure fetching the page, or a URL that new Uri cannot parse, goes to the
                // outer catch and shows the error toast.
                var html = await GetHtmlFromUrl(url);

                

                foreach (var imgUrl in GetImgsFromHtml(html)) {
                    // Each src is resolved against the page address, so a relative value such as
                    // "img/a.png" becomes absolute under the page's directory. When resolution
                    // fails, the raw src is used.
                    var imgUrlProt = Uri.TryCreate(new Uri(url), imgUrl, out Uri abs) ? abs.AbsoluteUri : imgUrl;

                    // Protocol-relative sources, starting with //, are forced to http: whatever
                    // the page's own scheme.
                    if (imgUrl.StartsWith("//")) {
                        imgUrlProt = "http:"+imgUrl;
                    }
                    using WebClient client = new WebClient();
                    client.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    string md5 = ThumbManager.md5(imgUrlProt);
                    md5 = md5.Replace("-", "");
                    string filePath = PathManager.TempPathFile(md5);
                    // Each image has its own try, so a failed image is logged and skipped and the
                    // rest still download.
                    try
                    {
                        await client.DownloadFileTaskAsync(imgUrlProt, filePath);

                        string contentType = ExtensionFromContentType(client.ResponseHeaders["content-type"]);

                        File.Delete(filePath + "." + contentType);
                        File.Move(filePath, filePath + "." + contentType);

                        var path = filePath + "." + contentType;
                        MediaFile mf = new MediaFile
                        {
                            FileName = Path.GetFileName(path),
                            Path = path,
                            PreviewPath = path,
                            Thumb = path,
                            Type = MediaFileType.Image,
                        };
                        MediaFiles.Insert(MediaFiles.Count - 1, mf);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
  
            }
            catch (Exception e)
            {
                CrossToastPopUp.Current.ShowToastError("下载出错！");
                Console.WriteLine(e.ToString());
            }

        }
        /// <summary>
        /// Strips "image/" and uses the rest as the file extension, so "image/jpeg" gives "jpeg". A
        /// result containing a path separator or an invalid filename character is rejected;
        /// "text/html" keeps its slash and throws InvalidDataException. A missing header is null
        /// and throws on Replace. Both cases end in the callers' catch blocks.
        /// </summary>
        private static string ExtensionFromContentType(string contentType)
        {
            var extension = contentType.Replace("image/", "");
            if (extension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || extension.IndexOf(Path.DirectorySeparatorChar) >= 0
                || extension.IndexOf(Path.AltDirectorySeparatorChar) >= 0)
            {
                throw new InvalidDataException("Unsupported content type: " + contentType);
            }
            return extension;
        }

        /// <summary>
        /// Downloads the page as raw bytes and decodes them with Encoding.Default, without looking
        /// at any charset the server or page declares.
        /// </summary>
        private async Task<string> GetHtmlFromUrl(String webUrl)
        {
            //声明WebClient

            WebClient wc = null;

            //声明String类型变量

            string readStr;

            //声明并实例化字节类型变量，用于接收数据流的字节流
            byte[] strByte;

            try
            {
                wc = new WebClient();

                // Sends the default credentials of the app's security context with the request.
                wc.Credentials = CredentialCache.DefaultCredentials;

                strByte = await wc.DownloadDataTaskAsync(webUrl);

                readStr = System.Text.Encoding.Default.GetString(strByte);

                Console.WriteLine(readStr);
                return readStr;
            }

            catch (WebException We)

            {

                //显示异常信息

                Console.WriteLine(We.Message.ToString());
                // The WebException is rethrown unchanged so AddFromWebPage shows its error toast.
                // Other exception types pass through without being logged here.
                throw;
            }
        }

        /// <summary>
        /// Returns the src value of each img tag in document order. Matching is case-insensitive,
        /// accepts double, single or no quotes and spaces around the equals sign, and ends the
        /// value at whitespace, a quote or an angle bracket. For example, IMG alt=x SRC = 'p/a.png'
        /// gives "p/a.png", and an empty src gives "". Because \b also matches after a hyphen, a
        /// data-src attribute placed before src is the one captured.
        /// </summary>
        private String[] GetImgsFromHtml(string htmlText)
        {
   
            //定义正则表达式用来匹配 img 标签
            Regex regImg = new Regex(@"<img\b[^<>]*?\bsrc[\s\t\r\n]*=[\s\t\r\n]*[""']?[\s\t\r\n]*(?<imgUrl>[^\s\t\r\n""'<>]*)[^<>]*?/?[\s\t\r\n]*>", RegexOptions.IgnoreCase);
            // 搜索匹配的字符串
            MatchCollection matches = regImg.Matches(htmlText);
            int i = 0;
            String[] sUrlList = new String[matches.Count];
            // 取得匹配项列表
            foreach (Match match in matches)
                sUrlList[i++] = match.Groups["imgUrl"].Value;
            return sUrlList;
        }


    }
}
