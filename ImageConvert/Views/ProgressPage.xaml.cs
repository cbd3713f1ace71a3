/*
 * A popup that shows work either as a busy indicator or as a progress bar with a caption, which
 * callers switch and update.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

namespace ImageConvert.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ProgressPage : PopupPage
	{
        public bool IsProgress
        {
            set
            {
                // True hides the indicator and shows the bar, and false does the reverse, so only
                // one of the two is visible.
                indicatorControl.IsVisible = !value;
                progressControl.IsVisible = value;
            }
        }

        public ProgressPage()
        {
            InitializeComponent();
        }

        public void SetProgress(float persent)
        {
            // Whatever value the caller passes goes straight to the bar.
            progressControl.Progress = persent;
        }

        public void SetText(string text)
        {
            progressText.Text = text;
        }
    }
}
