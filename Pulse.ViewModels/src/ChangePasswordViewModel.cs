/*
 * Backs a change-password form whose three fields are ValidatableProperty values, each constructed
 * with the same command. The command is enabled only while the view model is not busy and all
 * three fields hold text. The nested validator, attached through the Validator attribute, requires
 * a new password of at least eight characters and a confirmation equal to it. Only the current and
 * new passwords are sent to the server.
 */
using FluentValidation;
using FluentValidation.Attributes;
using Pulse.Validation;
using System.Windows.Input;
using Xamarin.Forms;

namespace Pulse.ViewModels
{
    [Validator(typeof(ChangePasswordViewModel.ChangePasswordValidator))]
    public class ChangePasswordViewModel : Base.BaseViewModel
    {
        #region Constructors

        public ChangePasswordViewModel()
        {
            // The command must exist before the three properties, because each property is
            // constructed with _changePasswordCommand; reversing the order would hand them null.
            ChangePasswordCommand = _changePasswordCommand = new Command(ChangePassword, 
                () => !Busy && CurrentPassword.Value.Length != 0 && NewPassword.Value.Length != 0 && ConfirmPassword.Value.Length != 0);

            CurrentPassword = new ValidatableProperty<string>(string.Empty, _changePasswordCommand);
            NewPassword = new ValidatableProperty<string>(string.Empty, _changePasswordCommand);
            ConfirmPassword = new ValidatableProperty<string>(string.Empty, _changePasswordCommand);
        }

        #endregion

        #region Commands

        private readonly Command _changePasswordCommand;

        #endregion

        #region Properties

        public ValidatableProperty<string> CurrentPassword { get; }

        public ValidatableProperty<string> NewPassword { get; }

        public ValidatableProperty<string> ConfirmPassword { get; }

        /// <summary>
        /// Busy is part of the command's CanExecute test, so the command is re-queried each time
        /// Busy changes.
        /// </summary>
        protected override void OnBusyChanged()
        {
            _changePasswordCommand.ChangeCanExecute();
        }

        #endregion

        #region Methods

        public ICommand ChangePasswordCommand { get; private set; }

        /// <summary>
        /// ConfirmPassword is never sent; it takes part only in validation.
        /// </summary>
        private async void ChangePassword()
        {
            await RunActionAsync(async () => await Web.Api.Users.ChangePassword(CurrentPassword.Value, NewPassword.Value),
                "Change Password", true);
        }

        private class ChangePasswordValidator : EnhancedAbstractValidator<ChangePasswordViewModel>
        {
            public ChangePasswordValidator()
            {
                // NotEmpty and MinimumLength(8) both apply, so "abc" fails on length and "" fails
                // on both; "New Password" is the name used in the messages.
                RuleForProp(vm => vm.NewPassword)
                    .NotEmpty()
                    .MinimumLength(8)
                    .WithName("New Password");

                // The equality rule runs only once a new password exists. With NewPassword
                // "abcdefgh" and ConfirmPassword "abcdefgx" it reports "The passwords do not
                // match."; with NewPassword empty it is skipped, leaving only the NotEmpty error.
                RuleForProp(vm => vm.ConfirmPassword)
                    .Equal(vm => vm.NewPassword.Value)
                    .When(vm => !string.IsNullOrEmpty(vm.NewPassword.Value))
                    .WithMessage("The passwords do not match.");
            }
        }

        #endregion
    }
}
