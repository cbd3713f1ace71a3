// Stand-in for Xamarin.Forms.Platform.Android's Forms.Init and LoadApplication: sets up Device and the
// DependencyService, enables each page the way the Android renderers do, creates the Shell's shown content
// and sends the first page appearing.
using System;
using System.Threading;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Desktop
{
    public static class Forms
    {
        public static MainLoop Loop { get; private set; }

        // the phone's main thread is the thread that calls Init
        public static void Init()
        {
            // the device's documents and local data folders under HOME
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            Loop = new MainLoop();
            SynchronizationContext.SetSynchronizationContext(Loop);
            Device.PlatformServices = new DesktopPlatformServices(Loop);
            Device.Info = new DesktopDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Answers.Reset();
            Dialogs.Subscribe();
        }

        public static void LoadApplication(Application app)
        {
            app.DescendantAdded += (s, e) => Enable(e.Element);
            app.ModalPushing += (s, e) => Enable(e.Modal);
            Enable(app.MainPage);
            if (app.MainPage is Shell shell)
            {
                shell.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == Shell.CurrentStateProperty.PropertyName)
                    {
                        ShowContent(shell);
                    }
                };
                ShowContent(shell);
            }
            app.MainPage.SendAppearing();
        }

        // the Shell renderer creates the page of the shown tab
        static void ShowContent(Shell shell)
        {
            var content = shell.CurrentItem?.CurrentItem?.CurrentItem;
            if (content != null)
            {
                ((IShellContentController)content).GetOrCreateContent();
            }
        }

        // a page gets its renderer: its pending and later alerts are shown
        static void Enable(Element element)
        {
            if (element is Page page)
            {
                page.IsPlatformEnabled = true;
            }
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                Enable(child);
            }
        }
    }
}
