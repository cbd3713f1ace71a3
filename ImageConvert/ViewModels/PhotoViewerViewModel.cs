/*
 * Holds a single media file's path for a photo viewer. The path is copied from the MediaFile at
 * construction, and any later assignment goes through BaseViewModel's SetProperty.
 */
using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.ViewModels
{
    public class PhotoViewerViewModel : BaseViewModel
    {
        private string filePath;

        public string FilePath
        {
            get
            {
                return filePath;
            }
            set
            {
                SetProperty(ref filePath, value);
            }
        }

        public PhotoViewerViewModel(MediaFile mf)
        {
            FilePath = mf.Path;
        }

    }

}
