/*
 * A Xamarin.Forms page shows a multi-select file list whose controls depend on a browser flag:
 * browser mode shows the add-folder button, and the other mode hides the tab bar and shows the use
 * button. Every handler casts BindingContext to FilesViewModel, so that must be set first. Leaving
 * the page records whether StopServer reported a stop, and coming back refreshes the list and
 * restarts the server only in that case. Tab and search events pass positions and text to the view
 * model.
 */
using ImageConvert.ViewModels;
using Sharpnado.Tabs;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ImageConvert.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilesPage : ContentPage
    {
        public bool IsBrowser { get; set; }

        /// <summary>
        /// With no argument, the page opens in browser mode.
        /// </summary>
        public FilesPage()
            : this(true)
        {
        }

        public FilesPage(bool isBrowser)
        {
            IsBrowser = isBrowser;

            InitializeComponent();
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#FF1D1D1F"));

            filesListView.SelectionMode = SelectionMode.Multiple;
            if (!IsBrowser)
            {
                Shell.SetTabBarIsVisible(this, false);
            }

            btnAddFolder.IsVisible = isBrowser;
            btnUse.IsVisible = !isBrowser;
        }

        public bool OnToggleSelected(View itemView)
        {
            // The selection state is read back from the image source's string form. Any value
            // other than the selected file counts as unselected, so the image switches to selected
            // and the method returns true.
            var img = (Image)itemView.FindByName("btnRight");
            System.Console.WriteLine(img.Source.ToString());
            if (img.Source.ToString() == "File: selected.png")
            {
                img.Source = "unselected.png";
                return false;
            }
            img.Source = "selected.png";
            return true;
        }

        /// <summary>
        /// This flag carries StopServer's result from OnDisappearing to the next OnAppearing.
        /// </summary>
        private bool bRestoreServer = false;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var vm = (FilesViewModel)BindingContext;
            vm.Refresh();
            if( bRestoreServer )
            {
                vm.StartServer();
            }
            // It is cleared so that a later appearance with no stop in between does not start the
            // server.
            bRestoreServer = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var vm = (FilesViewModel)BindingContext;
            bRestoreServer = vm.StopServer();
        }


        public Action<List<FileItem>> SelectedEvent;
        public void OnSelectedTabIndexChanged(object sender, EventArgs args)
        {
            var vm = (FilesViewModel)BindingContext;
            var selPositionArgs = (SelectedPositionChangedEventArgs)args;
            var tabHost = (TabHostView)sender;

            // The sender decides which view model call gets the position. Events from any other
            // tab host are ignored.
            if (sender == scSort)
            {
                vm.OnSorted((int)selPositionArgs.SelectedPosition);
            }
            else if( sender == scLayout )
            {
                vm.OnLayoutType((int)selPositionArgs.SelectedPosition);
            }
        }

        public void OnSearchButtonPressed(object sender, EventArgs args)
        {
            var searchBox = (SearchBar)sender;
            var vm = (FilesViewModel)BindingContext;

            vm.OnSearch(searchBox.Text);
        }

        public void OnTextChanged(object sender, EventArgs args)
        {
            var searchBox = (SearchBar)sender;
            var vm = (FilesViewModel)BindingContext;

            // Typing alone does not search. Only clearing the box runs the search again, with an
            // empty query and no button press.
            if( searchBox.Text == "" )
            {
                vm.OnSearch(searchBox.Text);
            }
        }
    }
}
