using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Pulse.Validation
{
    /// <summary>
    /// Lets the validation pass hand errors to a property without knowing its value type.
    /// </summary>
    internal interface IValidatableProperty
    {
        void SetErrors(IEnumerable<string> errors);
    }

    /// <summary>
    /// A form value with the errors the last validation found for it. Setting the value
    /// re-evaluates the command whose CanExecute reads it.
    /// </summary>
    public class ValidatableProperty<T> : INotifyPropertyChanged, IValidatableProperty
    {
        private readonly Command _command;
        private T _value;
        private IReadOnlyList<string> _errors = new List<string>();

        public ValidatableProperty(T initialValue, Command command)
        {
            _value = initialValue;
            _command = command;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;

                _value = value;
                OnPropertyChanged();
                _command?.ChangeCanExecute();
            }
        }

        /// <summary>
        /// The errors are kept until the next validation pass.
        /// </summary>
        public bool HasErrors => _errors.Count != 0;

        public string FirstError => _errors.FirstOrDefault() ?? string.Empty;

        void IValidatableProperty.SetErrors(IEnumerable<string> errors)
        {
            _errors = errors.ToList();
            OnPropertyChanged(nameof(HasErrors));
            OnPropertyChanged(nameof(FirstError));
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
