// Stand-in for the Android head's Statusbar (IStatusBarPlatformSpecific): this host has no status bar, so it prints what it would do.
using System;
using ImageConvert;
using Xamarin.Forms;

namespace DesktopHost
{
    public class Statusbar : IStatusBarPlatformSpecific
    {
        public void SetStatusBarColor(Color color)
        {
            Console.WriteLine("[status bar] colour " + color.ToHex());
        }

        public void HideStatusBar()
        {
            Console.WriteLine("[status bar] hidden");
        }

        public void ShowStatusBar()
        {
            Console.WriteLine("[status bar] shown");
        }
    }
}
