using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace DesktopTools.Tests
{
    // Tests of the GUI (imageconvert.MainForm) and the CLI (imageConvert.Program), run with mono, the form under
    // Xvfb. The form is driven as a user would: its buttons are clicked and its modal dialogs answered.
    class Program
    {
        static string root;
        static readonly Timer answerer = new Timer { Interval = 100 };
        static Action<Form> answer;

        [STAThread]
        static int Main()
        {
            answerer.Tick += (s, e) =>
            {
                Form dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dlg == null)
                    return;
                // Mono's file dialog makes its thumbnails on a thread that calls Invoke while it holds a lock that
                // closing the dialog takes, so an answer at that moment deadlocks: answer while the lock is free, and
                // hold it until the answer is done.
                ListView view = dlg.Controls.OfType<ListView>().FirstOrDefault(v => v.GetType().Name == "MWFFileView");
                object thumbs = view == null ? null : Get<object>(view, "thumbCreator");
                object busy = thumbs == null ? null : Get<object>(thumbs, "lockobject");
                if (busy != null && !System.Threading.Monitor.TryEnter(busy))
                    return;
                answerer.Stop();
                try
                {
                    answer(dlg);
                }
                finally
                {
                    if (busy != null)
                        System.Threading.Monitor.Exit(busy);
                }
            };
            int passed = 0, failed = 0;
            foreach (MethodInfo t in typeof(Program).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.Name.StartsWith("Test")))
            {
                root = Path.Combine(Path.GetTempPath(), "desktoptools-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                try
                {
                    t.Invoke(null, null);
                    passed++;
                    Console.WriteLine("PASS " + t.Name);
                }
                catch (TargetInvocationException e)
                {
                    failed++;
                    Console.WriteLine("FAIL " + t.Name + ": " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                }
                finally
                {
                    answerer.Stop();
                    Directory.Delete(root, true);
                }
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            return failed == 0 ? 0 : 1;
        }

        // three images (one a GIF) added through Add Image(s), a folder chosen, JPEG chosen, Convert -> all files in
        // that folder; the GIF converted to BMP and TIFF keeps its picture.
        static void TestConvertsListedImagesIntoChosenFolder()
        {
            string src = Dir("src"), outDir = Dir("out");
            Png(Path.Combine(src, "a.png"));
            Png(Path.Combine(src, "b.png"));
            File.WriteAllBytes(Path.Combine(src, "c.gif"), Gif);
            using (var form = Open())
            {
                AddImages(form, src, "a.png", "b.png", "c.gif");
                ChooseFolder(form, outDir);
                Get<ComboBox>(form, "lstFormats").SelectedItem = "JPEG";
                Check(Get<Button>(form, "btnConvert").Enabled, "Convert enabled");
                string message = null;
                Click(form, "btnConvert", dlg => { message = dlg.GetType().Name; Press(dlg, "OK"); });
                Check(message == "MessageBoxForm", "completion message shown");
                foreach (string name in new[] { "a.JPEG", "b.JPEG", "c.JPEG" })
                {
                    byte[] head = File.ReadAllBytes(Path.Combine(outDir, name)).Take(2).ToArray();
                    Check(head[0] == 0xFF && head[1] == 0xD8, name + " is a JPEG");
                }
                Check(Directory.GetFiles(root).Length == 0, "nothing written beside the folder");
                Check(Get<ListBox>(form, "lstImages").Items.Count == 0, "list cleared");
                foreach (string format in new[] { "BMP", "TIFF" })
                {
                    AddImages(form, src, "c.gif");
                    ChooseFolder(form, outDir);
                    Get<ComboBox>(form, "lstFormats").SelectedItem = format;
                    Click(form, "btnConvert", dlg => Press(dlg, "OK"));
                    using (var img = new Bitmap(Path.Combine(outDir, "c." + format)))
                        Check(img.Width == 4 && img.Height == 4 && img.GetPixel(0, 0).ToArgb() != Color.Red.ToArgb()
                            && img.GetPixel(1, 1).ToArgb() == Color.Red.ToArgb(), "c." + format + " has the GIF's picture");
                }
            }
        }

        // imageConvert <dir> *.png (and *.gif) writes <name>.bmp beside each image, transparent pixels drawn white.
        static void TestCliWritesBmpOnWhite()
        {
            string png = Path.Combine(root, "t.png");
            Png(png);
            File.WriteAllBytes(Path.Combine(root, "g.gif"), Gif);
            Assembly cli = Assembly.Load("ImageConvert.Cli");
            foreach (string pattern in new[] { "*.png", "*.gif" })
                cli.GetType("imageConvert.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new[] { root, pattern } });
            foreach (string name in new[] { "t.bmp", "g.bmp" })
                using (var bmp = new Bitmap(Path.Combine(root, name)))
                {
                    Check(bmp.GetPixel(0, 0).ToArgb() == Color.White.ToArgb(), name + ": transparent pixel white");
                    Check(bmp.GetPixel(1, 1).ToArgb() == Color.Red.ToArgb(), name + ": opaque pixel kept");
                }
        }

        // Double-clicking a listed image hands its path, as one argument, to the opener (a stand-in xdg-open on PATH).
        static void TestDoubleClickHandsPathToOpener()
        {
            string png = Path.Combine(root, "a b.png"), opened = Path.Combine(root, "opened");
            Png(png);
            File.WriteAllText(Path.Combine(root, "xdg-open"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + opened + ".tmp' && mv '" + opened + ".tmp' '" + opened + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(root, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", root + ":" + path);
            try
            {
                using (var form = Open())
                {
                    AddImages(form, root, "a b.png");
                    var list = Get<ListBox>(form, "lstImages");
                    list.SelectedIndex = 0;
                    typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
                    for (int i = 0; i < 50 && !File.Exists(opened); i++)
                        System.Threading.Thread.Sleep(100);
                    Check(File.Exists(opened) && File.ReadAllText(opened) == png + "\n", "opener given the path");
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        // Add Image(s) lists only the listed extensions, in any case.
        static void TestAddImagesKeepsListedExtensionsOnly()
        {
            string[] names = { "c.PNG", "d.Jpeg", "e.tif", "f.txt", "g.pngx", "h" };
            foreach (string n in names)
                File.WriteAllText(Path.Combine(root, n), "");
            using (var form = Open())
            {
                AddImages(form, root, names);
                var listed = Get<ListBox>(form, "lstImages").Items.Cast<string>();
                Check(listed.SequenceEqual(new[] { "c.PNG", "d.Jpeg", "e.tif" }), "listed: " + string.Join(",", listed));
            }
        }

        // Convert is enabled only when a folder is chosen and images are listed, in either order.
        static void TestConvertEnabledOnlyWithFolderAndImages()
        {
            Png(Path.Combine(root, "a.png"));
            using (var form = Open())
            {
                var convert = Get<Button>(form, "btnConvert");
                Check(!convert.Enabled, "disabled at start");
                AddImages(form, root, "a.png");
                Check(!convert.Enabled, "disabled with images until a folder is chosen");
                ChooseFolder(form, root);
                Check(convert.Enabled, "enabled with a folder and images");
            }
            using (var form = Open())
            {
                var convert = Get<Button>(form, "btnConvert");
                ChooseFolder(form, root);
                Check(!convert.Enabled, "disabled with a folder but no images");
                AddImages(form, root, "a.png");
                Check(convert.Enabled, "enabled when images are added after the folder");
            }
        }

        static imageconvert.MainForm Open()
        {
            // As Main does, less Application.Run: Show raises Load.
            var form = new imageconvert.MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        static void AddImages(Form form, string dir, params string[] names)
        {
            Get<OpenFileDialog>(form, "dlgFile").InitialDirectory = dir;
            Click(form, "btnAddImages", dlg =>
            {
                // The file name box: the combo box that is not "Files of type".
                dlg.Controls.OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text =
                    string.Join(" ", names.Select(n => "\"" + n + "\""));
                Press(dlg, "Open");
            });
        }

        static void ChooseFolder(Form form, string dir)
        {
            Get<FolderBrowserDialog>(form, "dlgFolder").SelectedPath = dir;
            Click(form, "btnTargetDir", dlg => Press(dlg, "OK"));
        }

        // Clicks a button of the form; the modal dialog it opens is handed to answerDialog.
        static void Click(Form form, string button, Action<Form> answerDialog)
        {
            answer = answerDialog;
            answerer.Start();
            Get<Button>(form, button).PerformClick();
            answerer.Stop();
        }

        static void Press(Form dlg, string text)
        {
            dlg.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static string Dir(string name)
        {
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }

        // A 4x4 GIF, palette blue (transparent) and red; pixel (0,0) is the blue, the rest red.
        static readonly byte[] Gif = Convert.FromBase64String("R0lGODlhBAAEAIAAAAAA//8AACH5BAEAAAAALAAAAAAEAAQAAAIERI6pBQA7");

        // A 4x4 red PNG whose pixel (0,0) is fully transparent.
        static void Png(string path)
        {
            using (var b = new Bitmap(4, 4, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(b))
                    g.Clear(Color.Red);
                b.SetPixel(0, 0, Color.Transparent);
                b.Save(path, ImageFormat.Png);
            }
        }

        static void Check(bool ok, string what)
        {
            if (!ok)
                throw new Exception("expected: " + what);
        }
    }
}
