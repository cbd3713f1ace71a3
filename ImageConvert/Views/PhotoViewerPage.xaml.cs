/*
 * Shows one media file by making a view model built from it the page's binding context.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ImageConvert.ViewModels;

namespace ImageConvert.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PhotoViewerPage : ContentPage
	{
		public PhotoViewerPage (MediaFile mf)
		{
			InitializeComponent ();

            BindingContext = new PhotoViewerViewModel(mf);
		}
	}
}
