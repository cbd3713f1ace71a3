/*
 * Builds a folder page from its XAML, sets the status bar color through a platform service, then
 * passes the given path to its view model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FoldersPage : ContentPage
    {
        public FoldersPage(string path)
        {
            // Loads the page's XAML, and runs before the cast below reads the BindingContext.
            InitializeComponent();

            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Xamarin.Forms.Color.FromHex("#FF1D1D1F"));
            (BindingContext as ViewModels.FoldersViewModel).SetPath(path);
        }
    }
}
