/*
 * Code-behind for the main machine list page. The constructor takes the MainViewModel from the
 * binding context and sets the list's template, item size, filter and grouping from the
 * ShowFavourites flag. While the page is on screen, a change to that flag re-applies the same
 * setup. Tapping a machine pushes its detail page, and the drawer buttons handle logging out,
 * changing the password and showing the about page.
 */
using System.Threading;

using Xamarin.Forms;

using Pulse.ViewModels;
using Pulse.ViewModels.Grouping.Comparers;
using System.Collections.Generic;
using System.ComponentModel;
using Syncfusion.ListView.XForms;
using Pulse.Views.Controllers;

namespace Pulse.Views
{
    public partial class MainView
    {
        public MainView()
        {
            InitializeComponent();

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

            listView.SelectionController = new ListViewSelectionController(listView);

            // Read after InitializeComponent has loaded the page's XAML. SetGroupingAndFiltering
            // uses this field straight away.
            _viewModel = BindingContext as MainViewModel;

            SetGroupingAndFiltering();
        }

        /// <summary>
        /// Asks the view model to reload its data. The method is async void, so its caller cannot
        /// await it.
        /// </summary>
        public async void OnTimer()
        {
            await _viewModel?.Refresh();
        }

        void _viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_viewModel.ShowFavourites))
            {
                SetGroupingAndFiltering();
            }
        }

        private void SetGroupingAndFiltering()
        {
            var groupDescriptors = listView.DataSource.GroupDescriptors;
            
            // In favourites mode the grouping is removed, so the list shows a flat set of
            // favourite machines with their own template and item size.
            if (_viewModel.ShowFavourites)
            {
                groupDescriptors.Clear();
                ApplyFilter();
                listView.ItemSize = (double)Resources["FavouriteMachinesItemSize"];
                listView.ItemTemplate = (DataTemplate)Resources["FavouriteMachinesTemplate"];
            }
            else
            {
                listView.ItemTemplate = (DataTemplate)Resources["AllMachinesTemplate"];
                listView.ItemSize = (double)Resources["AllMachinesItemSize"];
                ApplyFilter();

                // A descriptor is added only when none exists, so switching back and forth does
                // not stack duplicate groupings. Items are grouped by their Group property and
                // ordered by MachineViewGroupComparer.
                if (groupDescriptors.Count == 0)
                {
                    groupDescriptors.Add(new Syncfusion.DataSource.GroupDescriptor
                    {
                        PropertyName = "Group",
                        Comparer = new MachineViewGroupComparer(),
                    });
                }
            }
        }

        void ApplyFilter()
        {
            // With ShowFavourites true, only machines with Favourite set pass the filter. With it
            // false, every MachineViewModel passes. Items of any other type never pass.
            // RefreshFilter re-evaluates the list with the new predicate.
            listView.DataSource.Filter = x => x is MachineViewModel machine && (machine.Favourite || !_viewModel.ShowFavourites);
            listView.DataSource.RefreshFilter();
        }

        async void ListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            var viewModel = e.ItemData as MachineViewModel;
            // WaitOne(0) returns at once. While a push is in progress the count is 0, so extra
            // taps are ignored and a second detail page cannot be opened.
            if ((viewModel != null) && _canOpenDetail.WaitOne(0))
            {
                try
                {
                    await Navigation.PushAsync(new MachineView(viewModel));
                }
                finally
                {
                    // Runs even if the push throws, so later taps can still open details.
                    _canOpenDetail.Release();
                }
            }
        }

        protected override void OnAppearing()
        {
            // The handler is attached only while the page is visible and is removed again in
            // OnDisappearing.
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;
        }

        protected override void OnDisappearing()
        {
            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
        }

        private void HamburgerButton_Clicked(object sender, System.EventArgs e)
        {
            navigationDrawer.ToggleDrawer();
        }

        private void LogOutButton_Clicked(object sender, System.EventArgs e)
        {
            // The stored token is cleared before returning to the login screen.
            Settings.Current.CurrentAuthToken = string.Empty;
            (Application.Current as App)?.ReturnToLogin();
        }

        async void ChangePasswordButton_Clicked(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new ChangePasswordView());
        }

        async void About_Clicked(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new AboutView());
        }

        MainViewModel _viewModel;

        /// <summary>
        /// An initial and maximum count of 1 allows only one detail navigation at a time.
        /// </summary>
        readonly Semaphore _canOpenDetail = new Semaphore(1, 1);
    }
}
