/*
 * Loads the address passed in the "url" extra into a WebView, and the action bar's up arrow acts
 * as Back; NoHistory keeps the activity off the back stack once it is left.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace ImageConvert.Droid
{
    [Activity(Icon = "@mipmap/icon", NoHistory = true, Theme = "@style/MyActionBar", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    class WebviewActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            ActionBar.SetDisplayHomeAsUpEnabled(true);
            // The up arrow uses the app's back drawable instead of the default icon.
            ActionBar.SetHomeAsUpIndicator(Resource.Drawable.back);
            var url = Intent.GetStringExtra("url");
            SetContentView(Resource.Layout.WebView);

            var webView = (Android.Webkit.WebView)FindViewById(Resource.Id.webview);
            webView.LoadUrl(url);

            
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The home button id comes from Android's own resources, not the app's; pressing
                // it closes the page as Back does.
                case Android.Resource.Id.Home:
                    OnBackPressed();
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }
    }
}
