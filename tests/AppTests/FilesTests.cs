/*
 * Drives the 文件库 tab through an AppHost, reading and invoking its view models rather than
 * rendering, with setup helpers imported from ConvertTests. Files are made under the save folder
 * before the page lists them, and the rows are then read back through FilesViewModel.CurItems. Row
 * actions go through More, which queues the dialog answers and then runs MoreTapped. Moves go
 * through FoldersPage, and each test waits with RunUntil until the shell's current page or the
 * disk shows the result.
 */
using System;
using System.IO;
using System.Linq;
using ImageConvert;
using ImageConvert.ViewModels;
using ImageConvert.Views;
using Sharpnado.Tabs;
using Xamarin.Forms;
using Xunit;
using static AppTests.ConvertTests;

namespace AppTests
{
    // 文件库 pick mode, 文件库 browse, FoldersPage moves
    public class FilesTests
    {
        static string Save(string name) => PathManager.SavePathFile(name);

        /// <summary>
        /// The cast throws unless the shell is on FilesPage, so every helper below must be called
        /// after reaching that page.
        /// </summary>
        static FilesViewModel Vm(AppHost host) => (FilesViewModel)((FilesPage)host.Shell.CurrentPage).BindingContext;

        static string[] Names(AppHost host) => Vm(host).CurItems.Select(i => i.Name).ToArray();

        /// <summary>
        /// Single throws if the name is missing or appears twice, so a rename or delete that leaves
        /// the list stale fails here.
        /// </summary>
        static FileItem Item(AppHost host, string name) => Vm(host).CurItems.Single(i => i.Name == name);

        // the more button of the named row, with the answers to the dialogs it opens
        static void More(AppHost host, string name, params string[] answers)
        {
            // The answers are queued before Execute because the dialogs open while the command
            // runs.
            host.Answer(answers);
            Vm(host).MoreTapped.Execute(Item(host, name));
        }

        // 文件库 in pick mode: the ticked files (not folders) go to the converter with 使用
        [Fact]
        public void PickModeUsesTheTickedFiles()
        {
            using var host = Start(false);
            Image(Save("p.png"));
            Image(Save("q.jpg"));
            Directory.CreateDirectory(Save("dir"));
            Tile(host, "文件库");
            host.RunUntil(() => host.Shell.CurrentPage is FilesPage);
            // In pick mode every row starts with the unselected tick icon, folders included.
            Assert.All(Vm(host).CurItems, i => Assert.Equal("unselected.png", i.OpIcon));
            More(host, "p.png");
            More(host, "q.jpg");
            // The folder is ticked too, yet only the two images reach the converter below, because
            // folders are left out.
            More(host, "dir");
            host.Shell.CurrentPage.FindByName<Button>("btnUse").SendClicked();
            // The paths are sorted because only the set of picked files is asserted, not the order
            // in which they are sent.
            Assert.Equal(new[] { Save("p.png"), Save("q.jpg") }, Converter(host, 2).Select(f => f.Path).OrderBy(p => p));
        }

        // the save folder listed with thumbnails, sorted, searched (a sort keeps the search, clearing it shows every row),
        // new folder (with its more button), into it and back, preview, more actions (rename of a file without extension too)
        [Fact]
        public void LibraryBrowsesAndActs()
        {
            using var host = Start();
            string[] names = { "b.png", "a.bmp", "c.jpg" };
            for (int i = 0; i < 3; i++)
            {
                // With i from 0 to 2, b.png is stamped now−3h, a.bmp now−2h and c.jpg now−1h, so
                // the default sort (newest first) gives c.jpg, a.bmp, b.png.
                File.SetLastWriteTime(Image(Save(names[i])), DateTime.Now.AddHours(i - 3));
            }
            var page = (FilesPage)host.ShowTab(1);
            Assert.Equal(new[] { "c.jpg", "a.bmp", "b.png" }, Names(host));
            Assert.All(Vm(host).CurItems, i => Assert.StartsWith(PathManager.ThumbPath(), i.Icon));
            Assert.All(Vm(host).CurItems, i => Assert.True(File.Exists(i.Icon)));
            var sort = page.FindByName<TabHostView>("scSort");
            AppHost.Tap(sort.Tabs[1]);
            Assert.Equal(new[] { "a.bmp", "b.png", "c.jpg" }, Names(host));
            AppHost.Tap(sort.Tabs[2]);
            Assert.Equal(new[] { "a.bmp", "c.jpg", "b.png" }, Names(host));
            var search = page.FindByName<SearchBar>("searchBar");
            // Upper case "PNG" still matches b.png, so the search ignores case.
            search.Text = "PNG";
            ((ISearchBarController)search).OnSearchButtonPressed();
            Assert.Equal(new[] { "b.png" }, Names(host));
            AppHost.Tap(sort.Tabs[0]);
            Assert.Equal(new[] { "b.png" }, Names(host));
            // Clearing the text alone, without pressing search, restores every row in the default
            // newest-first order.
            search.Text = "";
            Assert.Equal(new[] { "c.jpg", "a.bmp", "b.png" }, Names(host));

            // One answer for each add click; the second "sub" names an existing folder and gives
            // the error toast.
            host.Answer("sub", "sub");
            var add = page.FindByName<ImageButton>("btnAddFolder");
            add.SendClicked();
            // A new folder is listed before the files.
            host.RunUntil(() => Names(host)[0] == "sub");
            Assert.Equal("more.png", Item(host, "sub").OpIcon);
            Assert.True(Directory.Exists(Save("sub")));
            add.SendClicked();
            host.RunUntil(() => host.Output.Contains("[toast error] 文件夹已存在!"));
            Vm(host).ItemTapped.Execute(Item(host, "sub"));
            Assert.Equal("/sub", page.Title);
            Assert.Empty(Names(host));
            // The file is written to the save root while the page shows /sub, so it only appears
            // after going back; it has no extension for the rename test.
            File.WriteAllText(Save("notes"), "");
            Vm(host).BackParentFolder.Execute(null);
            Assert.Equal("我的文件库", page.Title);

            Vm(host).ItemTapped.Execute(Item(host, "c.jpg"));
            Assert.Single(Directory.GetFiles(PathManager.PreviewPath()));

            More(host, "b.png", "分享");
            host.RunUntil(() => host.Output.Contains("[share] b.png: " + Save("b.png")));
            More(host, "b.png", "重命名", "d");
            host.RunUntil(() => File.Exists(Save("d.png")));
            Assert.Contains("d.png", Names(host));
            More(host, "notes", "重命名", "todo");
            host.RunUntil(() => File.Exists(Save("todo")));
            More(host, "a.bmp", "删除");
            host.RunUntil(() => !File.Exists(Save("a.bmp")));
            Assert.DoesNotContain("a.bmp", Names(host));
            More(host, "d.png", "转换格式");
            Assert.Equal(Save("d.png"), Converter(host, 1)[0].Path);
        }

        // a folder and a file moved into another folder; a file of the same name there: asked, kept or overwritten;
        // moving sub/sub, the move page opens at /sub and goes up from /sub/d1/sub to /sub/d1; the library's parent button
        // goes from /sub/sub to /sub
        [Fact]
        public void FoldersPageMovesAndAsksBeforeOverwriting()
        {
            using var host = Start();
            Directory.CreateDirectory(Save("sub"));
            Directory.CreateDirectory(Save("d1"));
            // The two widths, 10 and 20, show which x.png survives the overwriting move.
            Image(Save("x.png"), 10, 10);
            Image(Save("sub/x.png"), 20, 20);
            host.ShowTab(1);

            // Opens the move page for the row, picks "sub" as the target and confirms, answering
            // the overwrite question when one is given.
            void Move(string name, string answer = null)
            {
                More(host, name, "移动");
                host.RunUntil(() => host.Shell.CurrentPage is FoldersPage);
                var page = host.Shell.CurrentPage;
                var vm = (FoldersViewModel)page.BindingContext;
                // The item being moved is not offered as its own target.
                Assert.DoesNotContain(name, vm.Folders);
                vm.ItemTapped.Execute("sub");
                Assert.Equal("/sub", vm.Title);
                if (answer != null)
                {
                    host.Answer(answer);
                }
                ((IMenuItemController)page.ToolbarItems[0]).Activate();
                host.RunUntil(() => host.Shell.CurrentPage is FilesPage);
            }

            Move("d1");
            Assert.True(Directory.Exists(Save("sub/d1")));
            Assert.DoesNotContain("d1", Names(host));
            Assert.Contains("[toast success] 移动成功", host.Output);
            // Answer "0" keeps both files; the "1" below overwrites, so the source is gone and
            // sub/x.png is 10 wide.
            Move("x.png", "0");
            Assert.Contains("新目录已存在同名文件，是否覆盖？", host.Output);
            Assert.True(File.Exists(Save("x.png")));
            Move("x.png", "1");
            Assert.False(File.Exists(Save("x.png")));
            Assert.Equal(10, SkiaSharp.SKBitmap.Decode(Save("sub/x.png")).Width);

            Directory.CreateDirectory(Save("sub/sub"));
            Directory.CreateDirectory(Save("sub/d1/sub"));
            // Entering /sub makes the move page open there, as the title check below confirms.
            Vm(host).ItemTapped.Execute(Item(host, "sub"));
            More(host, "sub", "移动");
            host.RunUntil(() => host.Shell.CurrentPage is FoldersPage);
            var folders = (FoldersViewModel)host.Shell.CurrentPage.BindingContext;
            Assert.Equal("/sub", folders.Title);
            folders.ItemTapped.Execute("d1");
            folders.ItemTapped.Execute("sub");
            // This row is the parent entry; from /sub/d1/sub it leads to /sub/d1.
            folders.ItemTapped.Execute("返回上级目录(../)");
            Assert.Equal("/sub/d1", folders.Title);
            // Popping leaves without moving anything, and the page then returns to FilesPage.
            host.Shell.CurrentPage.Navigation.PopAsync();
            host.RunUntil(() => host.Shell.CurrentPage is FilesPage);
            Vm(host).ItemTapped.Execute(Item(host, "sub"));
            Vm(host).BackParentFolder.Execute(null);
            Assert.Equal("/sub", host.Shell.CurrentPage.Title);
        }
    }
}
