/*
 * Plain data holder for an image type's name and two display colors.
 */
using Xamarin.Forms;

namespace ImageConvert.ViewModels
{
    public class ImageTypeItem
    {
        public string TypeName { get; set; }
        public Color FgClr { get; set; }
        public Color OlClr { get; set; }
    }
}
