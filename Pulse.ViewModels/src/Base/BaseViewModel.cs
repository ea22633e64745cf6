using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Pulse.Validation;
using Pulse.Web;

namespace Pulse.ViewModels.Base
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected Settings Settings => Settings.Current;

        private bool _busy;

        /// <summary>
        /// True while an action runs. The constructor never raises OnBusyChanged.
        /// </summary>
        public bool Busy
        {
            get => _busy;
            protected set
            {
                if (SetProperty(ref _busy, value))
                {
                    OnBusyChanged();
                }
            }
        }

        protected virtual void OnBusyChanged()
        {
        }

        private string _errorMessage = string.Empty;

        /// <summary>
        /// The last action's error, or empty when it succeeded.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            protected set
            {
                if (SetProperty(ref _errorMessage, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(HasError));
                }
            }
        }

        public bool HasError => ErrorMessage.Length != 0;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected Task RunActionAsync(Func<Task<Result>> action, string actionName, bool validate)
        {
            return RunCoreAsync(action, null, actionName, validate);
        }

        protected Task RunActionAsync<T>(Func<Task<Result<T>>> action, Action<Result<T>> onComplete, string actionName, bool validate)
        {
            return RunCoreAsync(action, onComplete, actionName, validate);
        }

        /// <summary>
        /// Runs one server action at a time. With validate set, the view model's [Validator] is
        /// run first and the action is skipped while any rule fails. A failed Result shows its
        /// message; an exception shows its own and is reported, with the action's name.
        /// </summary>
        private async Task RunCoreAsync<TResult>(Func<Task<TResult>> action, Action<TResult> onComplete, string actionName, bool validate)
            where TResult : Result
        {
            if (Busy)
                return;

            if (validate && !ViewModelValidator.Validate(this))
            {
                ErrorMessage = string.Empty;
                return;
            }

            Busy = true;
            ErrorMessage = string.Empty;
            try
            {
                var result = await action();
                ErrorMessage = result.Success ? string.Empty : result.Message;
                onComplete?.Invoke(result);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                Crashes.TrackError(ex, new Dictionary<string, string> { { "action", actionName } });
            }
            finally
            {
                Busy = false;
            }
        }
    }
}
