/*
 * Loads the page layout from XAML, then binds the page to a new ItemDetailViewModel instance.
 */
using ImageConvert.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.Views
{
    public partial class ItemDetailPage : ContentPage
    {
        public ItemDetailPage()
        {
            InitializeComponent();
            BindingContext = new ItemDetailViewModel();
        }
    }
}
