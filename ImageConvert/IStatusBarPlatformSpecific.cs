/*
 * Platform hook for recoloring, hiding and showing the status bar.
 */
namespace ImageConvert
{
    public interface IStatusBarPlatformSpecific
    {
        void SetStatusBarColor(Xamarin.Forms.Color color);
        void HideStatusBar();
        void ShowStatusBar();
    }
}
