/*
 * Launcher activity that shows the splash theme, starts MainActivity and finishes at once;
 * NoHistory keeps it off the back stack, so Back from MainActivity does not return here.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Content.PM;

namespace ImageConvert.Droid
{
    [Activity(Icon = "@mipmap/icon", NoHistory = true, Theme = "@style/Theme.Splash", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    
	class SplashScreen : Activity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			Intent intent = new Intent(this, typeof(MainActivity));
			StartActivity(intent);
            Finish();
		}

        
	}
}
