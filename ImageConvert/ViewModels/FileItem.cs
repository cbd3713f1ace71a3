/*
 * Plain data holder for one file-system entry in a list: path, name, icon, directory flag,
 * modification time as text and an extra icon.
 */
using Plugin.Toast;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ImageConvert.ViewModels
{
    public class FileItem
    {
        public string Path { get; set; }
        public string Icon { get; set; }
        public string Name { get; set; }
        public bool IsDir { get; set; }
        public string ModifyTime { get; set; }

        public string OpIcon { get; set; }
    }

}
