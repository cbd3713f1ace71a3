using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            MainPage = new AppShell();
        }
    }
}
