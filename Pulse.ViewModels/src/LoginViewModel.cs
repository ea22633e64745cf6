/*
 * Drives a login form: the username lives in Settings, the password in a private field, and
 * LoginCommand is enabled only when not busy and both values hold text. Login passes both values
 * to Api.Login through RunActionAsync, and OnLoginComplete raises LoginSuccess on success and
 * stores the returned content as the current auth token.
 */
using Pulse.ViewModels.Base;
using Pulse.Web;
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Pulse.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        #region Events

        public event EventHandler LoginSuccess;

        #endregion

        #region Commands

        private readonly Command _loginCommand;

        #endregion

        #region Methods

        protected override void OnBusyChanged()
        {
            base.OnBusyChanged();

            // The null check only guards against a call before the constructor has assigned
            // _loginCommand; the base class never raises this from its own constructor.
            _loginCommand?.ChangeCanExecute();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// LoginSuccess is raised before CurrentAuthToken is assigned, so handlers of the event run
        /// while the previous token is still stored. The assignment happens on both success and
        /// failure.
        /// </summary>
        private void OnLoginComplete(Result<string> result)
        {
            if (result.Success)
                LoginSuccess?.Invoke(this, EventArgs.Empty);

            Settings.CurrentAuthToken = result.Content;
        }

        #endregion

        #region Constructor

        private string _password = string.Empty;

        public LoginViewModel()
        {
            // The username is trimmed for this test but the password is not, so a username of "  "
            // keeps the command disabled while a password of "  " enables it.
            LoginCommand = _loginCommand = new Command(Login, () => !Busy && Settings.Username.Trim().Length != 0 && Password.Length != 0);
        }

        #endregion

        #region Properties

        public string Username
        {
            get => Settings.Username;
            // The value goes straight to Settings, so it survives this view model; the command is
            // re-queried because the username is part of CanExecute.
            set
            {
                Settings.Username = value;
                _loginCommand.ChangeCanExecute();
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged();
                _loginCommand.ChangeCanExecute();
            }
        }

        #endregion

        #region ICommands

        public ICommand LoginCommand { get; private set; }

        private async void Login()
        {
            await RunActionAsync(async () => await Api.Login(Username, Password), OnLoginComplete, "Login", false);
        }

        #endregion
    }
}
