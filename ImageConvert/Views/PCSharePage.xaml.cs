/*
 * A Xamarin.Forms page whose only behaviour is calling FileServer.StopServer each time it leaves
 * the screen.
 */
using ImageConvert.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PCSharePage : ContentPage
    {
        public PCSharePage()
        {
            InitializeComponent();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Runs after the base handler, on every disappearance.
            FileServer.StopServer();
        }
    }
}
