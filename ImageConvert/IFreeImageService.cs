/*
 * Platform service contract converting an image file from inFile to outFile.
 */
using Xamarin.Forms;

namespace ImageConvert
{
    public interface IFreeImageService
    {
        bool ConvertImage(string inFile, string outFile);
    }
}
