/*
 * Page that shows a web view defined in XAML. SetWebUrl loads a URL, and the loading label is
 * visible between the Navigating and Navigated events. OnClosed pops the modal stack, so the page
 * is meant to be shown modally.
 */
using ImageConvert.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebPage : ContentPage
    {
        public WebPage()
        {
            InitializeComponent();
        }

        public void SetWebUrl(string url)
        {
            // The string converts implicitly to a URL web view source, which starts the
            // navigation.
            webView.Source = url;
        }

        void webviewNavigating(System.Object sender, WebNavigatingEventArgs e)
        {
            labelLoading.IsVisible = true;
        }

        void webviewNavigated(System.Object sender, WebNavigatedEventArgs e)
        {
            labelLoading.IsVisible = false;
        }

        public void OnClosed(System.Object sender, EventArgs args)
        {
            Navigation.PopModalAsync();
        }
    }
}
