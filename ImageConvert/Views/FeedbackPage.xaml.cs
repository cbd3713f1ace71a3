/*
 * A Xamarin.Forms page, built from compiled XAML, that lets callers read the text typed into its
 * editor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ImageConvert.ViewModels;
using ImageConvert.Views;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FeedbackPage : ContentPage
    {
        public FeedbackPage()
        {
            // This must run first because it assigns txtEditor, which GetMsg reads.
            InitializeComponent();
        }

        public string GetMsg()
        {
            return txtEditor.Text;
        }
    }
}
