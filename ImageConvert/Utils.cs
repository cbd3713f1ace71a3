/*
 * Shows and hides a loading popup through Rg.Plugins.Popup and extracts zip archives. ShowLoading
 * pops the top popup if there is one, then pushes a new ProgressPage and returns it so the caller
 * can update its text or progress. HideLoading pops the top popup, whichever it is.
 */
using System;
using Rg.Plugins.Popup.Services;
using ImageConvert.Views;
using System.Threading.Tasks;
using System.IO.Compression;

namespace ImageConvert
{
    public static class Utils
    {
        public static ProgressPage ShowLoading(string loadingText,bool bProgress = false)
        {           
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                // Neither PopAsync nor PushAsync is awaited here, so the returned page may not be
                // on screen yet when the method returns.
                PopupNavigation.Instance.PopAsync(true);
            }
            ProgressPage loading = new ProgressPage();    
            loading.IsProgress = bProgress;   
            loading.SetText(loadingText);
            PopupNavigation.Instance.PushAsync(loading, true);

            return loading;
        }

        public static async Task HideLoading(bool bAnimate = true)
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync(bAnimate);
            }
        }

        public static void UnZip(string zipFile,string destDir)
        {
            // ExtractToDirectory throws if a file it would write already exists in destDir.
            ZipFile.ExtractToDirectory(zipFile, destDir);
        }
    }
}
