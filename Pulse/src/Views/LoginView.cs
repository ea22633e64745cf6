/*
 * A login page that creates its own view model as binding context, listens for that view model's
 * login-success event only while the page is visible, and on success swaps itself for the main
 * page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pulse.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginView : ContentPage
    {
        private ViewModels.LoginViewModel _viewModel;
        public LoginView()
        {
            InitializeComponent();
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            BindingContext = _viewModel = new ViewModels.LoginViewModel();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Paired with the unsubscribe in OnDisappearing, so each appearance adds exactly one
            // handler and it never piles up across repeated visits.
            _viewModel.LoginSuccess += _viewModel_LoginSuccess;
            // Focus on Password Entry if Return is pressed while in Username Entry
            usernameEntry.ReturnCommand = new Command(() => passwordEntry.Focus());
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _viewModel.LoginSuccess -= _viewModel_LoginSuccess;
            usernameEntry.ReturnCommand = null;
        }

        private void _viewModel_LoginSuccess(object sender, EventArgs e)
        {
            // Navigation is marshalled to the UI thread because the event may be raised from a
            // background task.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Putting MainView beneath this page and then popping leaves MainView as the only
                // page, so Back cannot return to login.
                Navigation.InsertPageBefore(new MainView(), this);

                await Navigation.PopAsync();
            });
        }
    }
}
