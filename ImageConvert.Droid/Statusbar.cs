/*
 * Dependency-service class that colors, hides or shows the status bar of the current activity's
 * window.
 */
using Android.OS;
using ImageConvert;
using ImageConvert.Droid;
using Plugin.CurrentActivity;
using Xamarin.Forms.Platform.Android;
using Color = Xamarin.Forms.Color;

[assembly: Xamarin.Forms.Dependency(typeof(Statusbar))]
namespace ImageConvert.Droid
{
	public class Statusbar : IStatusBarPlatformSpecific
	{
		public Statusbar()
		{
		}

		public void SetStatusBarColor(Color color)
		{

			// Window.SetStatusBarColor exists only from API 21, so older devices keep their bar
			// color.
			if ((int)Build.VERSION.SdkInt >= 21)
			{
				var androidColor = color.ToAndroid();
				
				CrossCurrentActivity.Current.Activity.Window.SetStatusBarColor(androidColor);
			}
		}

		public void HideStatusBar()
		{
			// Assigning this flag replaces all other visibility flags; ShowStatusBar sets Visible,
			// which clears them again.
			CrossCurrentActivity.Current.Activity.Window.DecorView.SystemUiVisibility = (Android.Views.StatusBarVisibility)Android.Views.SystemUiFlags.Fullscreen;
		}

        public void ShowStatusBar()
        {
            CrossCurrentActivity.Current.Activity.Window.DecorView.SystemUiVisibility = Android.Views.StatusBarVisibility.Visible;
        }
	}


}
