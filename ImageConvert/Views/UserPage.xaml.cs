/*
 * Code-behind for a user page that sets the status bar to a fixed dark color when built and on
 * each appearance. It forwards appear and disappear events to the UserViewModel in BindingContext,
 * and on a login tap either logs in with the stored account or opens an AccountLoginPage.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ImageConvert.ViewModels;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserPage : ContentPage
    {
        public UserPage()
        {
            InitializeComponent();
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#FF1D1D1F"));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Set again here so the color is reapplied each time the page comes back into view,
            // not only when it is built.
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#FF1D1D1F"));
            // The cast requires BindingContext to be a UserViewModel; any other type throws
            // InvalidCastException.
            var vm = (UserViewModel)this.BindingContext;
            vm.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var vm = (UserViewModel)this.BindingContext;
            vm.OnDisappearing();
        }

        public async void OnLoginAccount(object sender, EventArgs args)
        {
            string account = UserDefault.Shared().ObjectForKey("account");

            // A non-empty stored account logs in directly; an empty one pushes the login page
            // instead.
            if (account != "")
            {
                await User.Shared().LoginAccount(account);
            }
            else
            {
                await Navigation.PushAsync(new AccountLoginPage());
            }
        }
    }
}
