/*
 * Code-behind for a Xamarin.Forms page that reloads account info through its AccountViewModel each
 * time it appears; any other BindingContext fails the cast.
 */
using ImageConvert.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountPage : ContentPage
    {
        public AccountPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ((AccountViewModel)BindingContext).LoadAccountInfo();
        }
    }
}
