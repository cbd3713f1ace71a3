/*
 * Sets the home title and starts an async startup sequence from the constructor. It fetches the
 * main URL, then the app configuration, then logs in. Login uses the stored account when the saved
 * loginType is "account" and the default login otherwise. Last, it presents StorePage modally when
 * not in dev mode on iOS. Any exception along the way is only written to the console.
 */
using ImageConvert.Views;
using System;
using Xamarin.Forms;

namespace ImageConvert.ViewModels
{
    public class HomeViewModel : BaseViewModel
    {
        public HomeViewModel()
        {
            Title = "首页";
            AppCfgAsync();
        }

        async void AppCfgAsync()
        {
            try
            {
                await User.Shared().MainUrlAsync();
                await User.Shared().AppCfgAsync();
                if (UserDefault.Shared().ObjectForKey("loginType") == "account")
                {
                    var account = UserDefault.Shared().ObjectForKey("account");
                    await User.Shared().LoginAccount(account);
                }
                else
                {
                    await User.Shared().LoginAsync();
                }
                if (User.Shared().IsDev() == false && User.Shared().Plat() == "ios")
                {
                    await Xamarin.Forms.Shell.Current.CurrentPage.Navigation.PushModalAsync(new StorePage());
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }
        }
    }
}
