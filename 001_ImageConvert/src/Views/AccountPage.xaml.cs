using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountPage : ContentPage
    {
        public AccountPage()
        {
            InitializeComponent();
        }
    }
}
