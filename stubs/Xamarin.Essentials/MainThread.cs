// Stand-in for Xamarin.Essentials MainThread: the host's main thread is the Forms platform stand-in's loop.
using System;
using DesktopForms = Xamarin.Forms.Platform.Desktop.Forms;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action)
        {
            if (DesktopForms.Loop.IsMainThread)
            {
                action();
            }
            else
            {
                DesktopForms.Loop.BeginInvoke(action);
            }
        }
    }
}
