using System;
using ImageConvert;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Desktop;

namespace DesktopHost
{
    // Does on this machine what the Android head's MainActivity does on a phone: sets up the Forms platform,
    // registers the platform services and loads the App; then serves main-thread calls and timers until
    // standard input ends. Dialogs and file picks are answered by lines of standard input.
    public static class Program
    {
        public static App Start()
        {
            Forms.Init();
            DependencyService.RegisterSingleton<IExtService>(new ExtService());
            DependencyService.Register<IStatusBarPlatformSpecific, Statusbar>();
            var app = new App();
            Forms.LoadApplication(app);
            return app;
        }

        public static void Main()
        {
            Start();
            Answers.ReadFrom(Console.In);
            Forms.Loop.Run(() => Answers.Ended);
        }
    }
}
