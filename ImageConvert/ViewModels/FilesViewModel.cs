/*
 * Backs a file-browser page over the app's save directory. LoadPath reads one folder's entries
 * into FileItems, sorts them and publishes them as CurItems. orgItems keeps the full sorted
 * listing, and search and sorting rebuild CurItems from it. The view model runs in one of two
 * modes, read from the current FilesPage. In browse mode the per-item button opens an action sheet
 * for convert, share, move, rename and delete. In selection mode it toggles items into
 * SelectedItems, which OnUse hands back to the page. Handlers registered on FileServer keep the
 * shown list in step with items the server adds, moves or removes.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Threading;
using ImageConvert.Views;
using System.Linq;
using System.IO.Compression;
using System.IO;
using Xamarin.Essentials;
using Plugin.Toast;

namespace ImageConvert.ViewModels
{
    public class FilesViewModel : BaseViewModel
    {
        public string OrgPath { get; set; }
        /// <summary>
        /// Full sorted listing of the current folder. With no search text CurItems is this same
        /// instance; during a search CurItems is a filtered copy built from it.
        /// </summary>
        private ObservableCollection<FileItem> orgItems;
        private string searchText = "";
        /// <summary>
        /// Icon for each item's op button: "more.png" in browse mode, "unselected.png" in selection
        /// mode. LoadPath sets it, and items added later reuse it.
        /// </summary>
        private string opIcon;
        private ObservableCollection<FileItem> curItems;
        public ObservableCollection<FileItem> CurItems
        {
            get { return curItems; }
            set { SetProperty(ref curItems, value); }
        }
        /// <summary>
        /// Items toggled on in selection mode. Nothing in this class clears it, so picks made in
        /// several folders accumulate until OnUse hands them over.
        /// </summary>
        private List<FileItem> selectedItems;
        public List<FileItem> SelectedItems { get { return selectedItems; } }

        private string title;
        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }
        private int sortType = 0; // 0: 按时间 1: 按文件名 2: 按文件类型

        public Command<FileItem> ItemTapped { get; }
        public Command<FileItem> MoreTapped { get; }
        public Command NewFolderCommand { get; }
        public Command BackParentFolder { get; }
        public Command MobilePCSendCommand { get; }
        public Command<string> SearchCommand { get; }
        public Command UseCommand { get; }

        public FilesViewModel()
        {
            ItemTapped = new Command<FileItem>(OnItemSelected);
            MoreTapped = new Command<FileItem>(OnMoreClicked);
            NewFolderCommand = new Command(OnNewFolder);
            BackParentFolder = new Command(OnBackParentFolder);
            MobilePCSendCommand = new Command(OnMobilePCSend);
            SearchCommand = new Command<string>(OnSearch);
            UseCommand = new Command(OnUse);
            selectedItems = new List<FileItem>();
            // Adds an item reported by the file server only when its parent path equals the folder
            // on screen, giving it the current mode's op icon.
            FileServer.FileItemAddedDelegate += (FileItem fi, string path) =>
            {
                if (path == OrgPath)
                {
                    fi.OpIcon = opIcon;
                    CurItems.Add(fi);
                }
            };
            // Finds the shown item with the old path and updates its path and name in place. It
            // then removes and reinserts the item at the same index so the bound list sees a
            // change and redraws the row. This handler has no folder filter.
            FileServer.FileItemMovedDelegate += (string oldPath, string newPath) =>
            {
                FileItem curItem = null;
                foreach (FileItem item in CurItems)
                {
                    if (item.Path == oldPath)
                    {
                        item.Path = newPath;
                        item.Name = Path.GetFileName(newPath);
                        curItem = item;
                        break;
                    }
                }
                if (curItem == null)
                {
                    return;
                }
                var nIndex = CurItems.IndexOf(curItem);
                CurItems.Remove(curItem);
                CurItems.Insert(nIndex, curItem);
            };
            FileServer.FileItemRemovedDelegate += (string fullPath, string path) =>
            {
                if (path != OrgPath)
                {
                    return;
                }
                FileItem curItem = null;
                foreach (FileItem item in CurItems)
                {
                    if (item.Path == fullPath)
                    {
                        curItem = item;
                        break;
                    }
                }
                // If no item matched, curItem is still null and Remove simply returns false.
                CurItems.Remove(curItem);
            };
        }

        /// <summary>
        /// The server is always rooted at the save directory, not at the folder currently shown.
        /// </summary>
        public void StartServer()
        {
            var serverPath = PathManager.SavePath();
            FileServer.StartServer(serverPath);
        }

        public bool StopServer()
        {
            return FileServer.StopServer();
        }

        /// <summary>
        /// The first call defaults to the save root. Later calls re-read whichever folder is shown
        /// from disk and display its full listing even if search text was entered.
        /// </summary>
        public void Refresh()
        {
            if (OrgPath == null)
            {
                OrgPath = PathManager.SavePath();
            }
            LoadPath(OrgPath);
        }

        public void LoadPath(string path)
        {
            // Requires the current Shell page to be a FilesPage; its browse or selection mode
            // decides the op icon.
            var bIsBrowser = (Xamarin.Forms.Shell.Current.CurrentPage as FilesPage).IsBrowser;
            opIcon = bIsBrowser ? "more.png" : "unselected.png";
            var entries = Directory.GetFileSystemEntries(path);
            List<FileItem> items = new List<FileItem>();
            foreach (string entry in entries)
            {
                FileInfo finfo = new FileInfo(entry);
                // Any entry that is not an existing file is treated as a folder and gets the
                // folder icon; files get a thumbnail from ThumbManager.
                bool isDir = !File.Exists(entry);
                var icon = "folder.png";
                if (!isDir)
                {
                    icon = ThumbManager.ThumbForFile(entry);
                }
                // ModifyTime is a fixed-width, largest-unit-first string, so sorting it as text
                // gives the same order as sorting by time.
                FileItem item = new FileItem
                {
                    Path = entry,
                    Name = finfo.Name,
                    Icon = icon,
                    IsDir = isDir,
                    OpIcon = opIcon,
                    ModifyTime = finfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                };
                items.Add(item);
            }
            switch (sortType)
            {
                case 0:
                    // Newest first: ascending by the time string, then reversed.
                    CurItems = new ObservableCollection<FileItem>(items.OrderBy(i => i.ModifyTime).Reverse());
                    orgItems = CurItems;
                    break;
                case 1:
                    CurItems = new ObservableCollection<FileItem>(items.OrderBy(i => i.Name));
                    orgItems = CurItems;
                    break;
                case 2:
                    // Sorts by the extension of Name; a folder name without an extension yields ""
                    // and so sorts ahead of files.
                    CurItems = new ObservableCollection<FileItem>(items.OrderBy(i => Path.GetExtension(i.Name)));
                    orgItems = CurItems;
                    break;
            }
            // Whatever the sort, orgItems and CurItems are the same instance after a load, so a
            // removal through one shows in the other.
            orgItems = CurItems;
            OrgPath = path;
            // Shows the path relative to the save root. With save root "/data/lib" and path
            // "/data/lib/Trips/Beach" the title is "/Trips/Beach"; the root itself gives "" and
            // falls back to the fixed library title.
            Title = path.Replace(PathManager.SavePath(), "");
            if (Title == "")
            {
                Title = "我的文件库";
            }
        }

        /// <summary>
        /// Case-insensitive substring match on Name against orgItems. Empty text restores the
        /// orgItems instance itself rather than a copy.
        /// </summary>
        public void OnSearch(string searchText)
        {
            this.searchText = searchText;
            if (searchText == "")
            {
                if (orgItems != null)
                {
                    CurItems = orgItems;
                }
                return;
            }
            List<FileItem> items = new List<FileItem>();
            var lowerSearchText = searchText.ToLower();
            foreach (FileItem item in orgItems)
            {
                if (item.Name.ToLower().Contains(lowerSearchText))
                {
                    items.Add(item);
                }
            }
            CurItems = new ObservableCollection<FileItem>(items);
        }

        /// <summary>
        /// Picking the current sort does nothing. Otherwise orgItems is replaced with a newly
        /// sorted collection and the saved search text is reapplied so CurItems follows. With empty
        /// search text, CurItems becomes that new collection again.
        /// </summary>
        public void OnSorted(int sortIndex)
        {
            if (sortIndex == sortType)
            {
                return;
            }
            sortType = sortIndex;
            if (sortIndex == 0)
            {
                orgItems = new ObservableCollection<FileItem>(orgItems.OrderBy(i => i.ModifyTime).Reverse());
            }
            else if (sortIndex == 1)
            {
                orgItems = new ObservableCollection<FileItem>(orgItems.OrderBy(i => i.Name));
            }
            else if (sortIndex == 2)
            {
                orgItems = new ObservableCollection<FileItem>(orgItems.OrderBy(i => Path.GetExtension(i.Name)));
            }
            OnSearch(searchText);
        }

        public void OnLayoutType(int layoutIndex)
        {
        }

        /// <summary>
        /// A folder is opened in place. A file opens the platform image previewer over every file
        /// in the displayed list, skipping folders and honouring the search filter, starting at the
        /// tapped file.
        /// </summary>
        private async void OnItemSelected(FileItem item)
        {
            if (item == null)
                return;
            if (item.IsDir)
            {
                LoadPath(item.Path);
            }
            else
            {
                var dependencyService = DependencyService.Get<IExtService>();
                List<string> previews = new List<string>();
                List<string> orgFiles = new List<string>();
                // index counts files only. With [folder, a, b], tapping b gives index 1; index
                // stays 0 if the item is not found.
                int index = 0;
                int j = 0;
                foreach(FileItem fi in curItems)
                {
                    if(fi.IsDir)
                        continue;
                    if(fi == item)
                    {
                        index = j;
                    }
                    previews.Add(ThumbManager.PreviewForImage(fi.Path));
                    orgFiles.Add(fi.Path);
                    j += 1;
                }
                // Files within one step of the tapped one are reloaded on the calling thread
                // below, and this thread works outward from distance 2. Example: 5 files with
                // index 2 gives 2, 1 and 3 below; the thread's i=2 gives 4 and 0, and i=3 and i=4
                // fall out of range.
                new Thread(() => {
                    for(var i = 2; i < orgFiles.Count; i++)
                    {
                        if(index + i < orgFiles.Count)
                        {
                            ThumbManager.PreviewForImage(orgFiles[index + i], reload: true);
                        }
                        if(index - i >= 0)
                        {
                            ThumbManager.PreviewForImage(orgFiles[index - i], reload: true);
                        }
                    }
                }).Start();
                //预加载
                if(index >= 0 && index < orgFiles.Count)
                {
                    ThumbManager.PreviewForImage(orgFiles[index], reload: true);
                }
                if(index + 1 < orgFiles.Count)
                {
                    ThumbManager.PreviewForImage(orgFiles[index + 1], reload: true);
                }
                if(index - 1 >= 0)
                {
                    ThumbManager.PreviewForImage(orgFiles[index - 1], reload: true);
                }

                // previews was filled in the same order as orgFiles, so index points at the tapped
                // file in both.
                dependencyService.PreviewImages(previews.ToArray(), index);
            }
        }

        /// <summary>
        /// In selection mode this only toggles the item. In browse mode the chosen action-sheet
        /// label is matched against the same literal strings below, so labels and branches must
        /// stay identical. Any exception is logged and shown as an error toast.
        /// </summary>
        private async void OnMoreClicked(FileItem item)
        {
            if (item == null)
                return;
            try
            {
                bool bIsBrowser = (Xamarin.Forms.Shell.Current.CurrentPage as FilesPage).IsBrowser;
                if (!bIsBrowser)
                {
                    if (item.OpIcon == "unselected.png")
                    {
                        item.OpIcon = "selected.png";
                        selectedItems.Add(item);
                    }
                    else
                    {
                        item.OpIcon = "unselected.png";
                        selectedItems.Remove(item);
                    }
                    // Assigning the item to its own slot raises a Replace change, so the row
                    // re-renders with its new icon.
                    CurItems[CurItems.IndexOf(item)] = item;
                    return;
                }
                string[] actions = null;
                if (item.IsDir)
                {
                    actions = new string[] { "移动", "重命名", "删除" };
                }
                else
                {
                    actions = new string[] { "转换格式", "分享", "移动", "重命名", "删除" };
                }
                var actionName = await Xamarin.Forms.Shell.Current.CurrentPage.DisplayActionSheet(null, "取消", null, actions);
                System.Console.WriteLine("Action: " + actionName);
                if (actionName == "删除")
                {
                    if (item.IsDir)
                    {
                        Directory.Delete(item.Path, true);
                    }
                    else
                    {
                        File.Delete(item.Path);
                    }
                    // The item is removed from both lists because they are separate collections
                    // during a search; otherwise they are one collection and the second Remove
                    // returns false.
                    orgItems.Remove(item);
                    CurItems.Remove(item);
                }
                else if (actionName == "移动")
                {
                    // The move itself happens on FoldersPage, which receives this item's full
                    // path.
                    await Xamarin.Forms.Shell.Current.CurrentPage.Navigation.PushAsync(new FoldersPage(item.Path));
                }
                else if (actionName == "转换格式")
                {
                    MediaFile mediaFile = new MediaFile
                    {
                        FileName = item.Name,
                        Path = item.Path,
                        PreviewPath = ThumbManager.PreviewForImage(item.Path, reload: true),
                        Thumb = ThumbManager.ThumbForFile(item.Path),
                        Type = MediaFileType.Image
                    };
                    IList<MediaFile> lists = new List<MediaFile> { mediaFile };
                    // Conversion gets a one-item list; the navigation task is discarded rather
                    // than awaited.
                    _ = Xamarin.Forms.Shell.Current.CurrentPage.Navigation.PushAsync(new ImageConvertPage(lists));
                }
                else if (actionName == "重命名")
                {
                    var initVal = item.IsDir ? item.Name : Path.GetFileNameWithoutExtension(item.Name);
                    var newName = await Xamarin.Forms.Shell.Current.CurrentPage.DisplayPromptAsync("输入新名称", null, "确定", "取消", "", 128, null, initVal);
                    if (newName == null || newName == "")
                    {
                        return;
                    }
                    // A file keeps its extension: for "cat.jpg" the prompt shows "cat", and
                    // entering "dog" gives "dog.jpg" in the same directory. A folder takes the
                    // name as typed. If the target already exists the move throws, and the catch
                    // shows the error toast.
                    var newPath = Path.Combine(Path.GetDirectoryName(item.Path), newName + (item.IsDir ? "" : Path.GetExtension(item.Name)));
                    if (item.IsDir)
                    {
                        Directory.Move(item.Path, newPath);
                    }
                    else
                    {
                        File.Move(item.Path, newPath);
                    }
                    item.Path = newPath;
                    item.Name = Path.GetFileName(newPath);
                    // Same self-assignment trick, so the row shows the new name.
                    CurItems[CurItems.IndexOf(item)] = item;
                }
                else if (actionName == "分享")
                {
                    var req = new ShareFileRequest
                    {
                        Title = item.Name,
                        File = new ShareFile(item.Path),
                    };
                    await Share.RequestAsync(req);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
                CrossToastPopUp.Current.ShowToastError("操作失败!");
            }
        }

        /// <summary>
        /// The FilesPage is captured before popping because CurrentPage changes after PopAsync. The
        /// selection is then passed to that page's SelectedEvent, if one is set.
        /// </summary>
        public async void OnUse()
        {
            FilesPage filesPage = Xamarin.Forms.Shell.Current.CurrentPage as FilesPage;
            await Xamarin.Forms.Shell.Current.CurrentPage.Navigation.PopAsync();
            if (filesPage.SelectedEvent != null)
            {
                filesPage.SelectedEvent(selectedItems);
            }
        }

        private async void OnNewFolder()
        {
            string result = await Shell.Current.CurrentPage.DisplayPromptAsync("输入新建文件夹名称", null);
            // A cancelled or empty prompt does nothing; an existing name only shows a toast.
            if (result == null || result == "")
            {
                return;
            }
            var newFolderPath = Path.Combine(OrgPath, result);
            if (Directory.Exists(newFolderPath))
            {
                CrossToastPopUp.Current.ShowToastError("文件夹已存在!");
                return;
            }
            Directory.CreateDirectory(newFolderPath);

            FileItem newItem = new FileItem
            {
                Path = newFolderPath,
                Name = result,
                Icon = "folder.png",
                IsDir = true,
                OpIcon = opIcon,
                ModifyTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            // The new folder goes to the top of the displayed list whatever the sort order.
            CurItems.Insert(0, newItem);
        }

        /// <summary>
        /// Does nothing at the save root; otherwise it loads the parent of the shown folder.
        /// </summary>
        private async void OnBackParentFolder()
        {
            string newPath = Path.GetDirectoryName(OrgPath);
            if (PathManager.SavePath() != OrgPath)
            {
                LoadPath(newPath);
            }
        }

        private async void OnMobilePCSend()
        {
            StartServer();
        }
    }
}
