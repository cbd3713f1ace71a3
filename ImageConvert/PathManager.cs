/*
 * Builds the app's storage paths. Temporary files sit directly under LocalApplicationData, while
 * saved, shared, thumbnail, preview and user files each get their own folder under MyDocuments,
 * named save, .share, .thumb, .preview and .user. Each folder getter creates its folder if
 * missing, on every call, and each matching *PathFile method joins a file name onto it.
 * ThumbManager hashes the result of RelativePath to name cached thumbnails and previews.
 */
using System;
using System.IO;
using Xamarin.Forms;

namespace ImageConvert
{
    public static class PathManager
    {

        public static string WebPath()
        {
            // Delegates to whatever IExtService implementation the DependencyService resolves.
            return DependencyService.Get<IExtService>().HtmlPath();
        }


        public static string TempPath()
        {
            // Unlike the other folder getters, this one neither adds a subfolder nor checks or
            // creates anything.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static string TempPathFile(string fileName)
        {
            return Path.Combine(TempPath(), fileName);
        }

        public static string SavePath()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            dir = Path.Combine(dir, "save");
            // CreateDirectory also succeeds on an existing folder; the check only skips the call.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        public static string SavePathFile(string fileName)
        {
            return Path.Combine(SavePath(), fileName);
        }

        public static string SharePath()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            dir = Path.Combine(dir, ".share");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        public static string SharePathFile(string fileName)
        {
            return Path.Combine(SharePath(), fileName);
        }

        //缩略图
        public static string ThumbPath()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            dir = Path.Combine(dir, ".thumb");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        public static string ThumbPathFile(string fileName)
        {
            return Path.Combine(ThumbPath(), fileName);
        }

        //预览图
        public static string PreviewPath()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            dir = Path.Combine(dir, ".preview");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        public static string PreviewPathFile(string fileName)
        {
            return Path.Combine(PreviewPath(), fileName);
        }

        public static string RelativePath(string filePath)
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Replace removes every occurrence of the documents path, not just a leading one, and
            // leaves a path elsewhere unchanged; for example "<documents>/save/a.png" becomes
            // "/save/a.png".
            return filePath.Replace(dir, "");
        }

        public static string UserPath()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            dir = Path.Combine(dir, ".user");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        public static string UserPathFile(string fileName)
        {
            return Path.Combine(UserPath(), fileName);
        }

    }
}
