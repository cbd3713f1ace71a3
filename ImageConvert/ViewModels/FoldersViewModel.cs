/*
 * Lets the user pick a destination folder for one file or folder and then moves it there. SetPath
 * must be called first: it records the item and opens its parent folder. EnterPath lists the
 * subfolders of rootPath, hiding the item itself, and adds a go-up entry whenever it is below the
 * save root. OnMoveFile joins rootPath with the item's name, asks before replacing an existing
 * target, then closes the page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.IO;
using System.Collections.ObjectModel;
using Plugin.Toast;

namespace ImageConvert.ViewModels
{
    public class FoldersViewModel : BaseViewModel
    {
        public Command<string> ItemTapped { get; }
        public Command MoveFileCommand { get; }

        private string opFile;
        private string rootPath;

        private string title;
        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        private ObservableCollection<string> folders;
        public ObservableCollection<string> Folders
        {
            get { return folders; }
            set { SetProperty(ref folders, value); }
        }

        public FoldersViewModel()
        {
            ItemTapped = new Command<string>(OnItemSelected);
            MoveFileCommand = new Command(OnMoveFile);
            Title = "选择文件夹";
        }

        public void SetPath(string path)
        {
            this.opFile = path;
            EnterPath(Path.GetDirectoryName(path));
        }

        protected void EnterPath(string path)
        {
            rootPath = path;
            var removePath = rootPath.Replace(PathManager.SavePath(), "");
            Title = removePath == "" ? "选择文件夹" : removePath;
            List<string> list = new List<string>();

            foreach (var dir in Directory.GetDirectories(rootPath))
            {
                // Hides the folder being moved, so it cannot be chosen as its own destination.
                if (dir == opFile)
                    continue;
                list.Add(Path.GetFileName(dir));
            }
            // The go-up entry is added only below the save root; OnItemSelected recognises it by
            // this exact text.
            if (PathManager.SavePath() != rootPath)
            {
                list.Insert(0, "返回上级目录(../)");
            }
            Folders = new ObservableCollection<string>(list);
        }

        private async void OnItemSelected(string item)
        {
            if (item == null)
                return;

            if (item == "返回上级目录(../)")
            {
                string newPath = Path.GetDirectoryName(rootPath);
                EnterPath(newPath);

            }
            else
            {
                var newPath = Path.Combine(rootPath, item);
                EnterPath(newPath);
            }
        }

        private async void OnMoveFile()
        {
            // With opFile "/lib/a/x.jpg" and rootPath "/lib/b" the target is "/lib/b/x.jpg".
            // Confirming in the item's own folder yields the same path, and nothing is done.
            var newPath = Path.Combine(rootPath, Path.GetFileName(opFile));
            if (newPath == opFile)
            {
                // 未发生移动
                return;
            }
            var bSuccessed = true;
            // Anything that is not an existing file is moved as a directory.
            if (File.Exists(opFile))
            {
                if (File.Exists(newPath))
                {
                    // 判断要不要覆盖
                    bool shouldCover = await Xamarin.Forms.Shell.Current.CurrentPage.DisplayAlert("提示", "新目录已存在同名文件，是否覆盖？", "覆盖", "取消");
                    if (shouldCover)
                    {
                        File.Delete(newPath);
                        File.Move(opFile, newPath);
                    }
                    // Declining the overwrite leaves both items untouched; the page still closes
                    // but shows no success toast.
                    bSuccessed = shouldCover;
                }
                else
                {
                    File.Move(opFile, newPath);
                }
            }
            else
            {
                if (Directory.Exists(newPath))
                {
                    bool shouldCover = await Xamarin.Forms.Shell.Current.CurrentPage.DisplayAlert("提示", "新目录已存在同名文件夹，是否覆盖？", "覆盖", "取消");
                    if (shouldCover)
                    {
                        Directory.Delete(newPath, true);
                        Directory.Move(opFile, newPath);
                    }
                    bSuccessed = shouldCover;
                }
                else
                {
                    Directory.Move(opFile, newPath);
                }
            }
            await Xamarin.Forms.Shell.Current.CurrentPage.Navigation.PopAsync();
            if (bSuccessed)
            {
                CrossToastPopUp.Current.ShowToastSuccess("移动成功");
            }
        }
    }
}
