using Xamarin.Forms;

namespace Pulse.Validation
{
    /// <summary>
    /// An Entry bound to "{BindingName}.Value" of the page's context, with the property's first
    /// validation error shown beneath it.
    /// </summary>
    public class ValidatableEntryControl : ContentView
    {
        /// <summary>
        /// Setting BindingName rebinds the entry and the error label together, and each set
        /// replaces the earlier bindings, so the control follows the name set last.
        /// </summary>
        public static readonly BindableProperty BindingNameProperty =
            BindableProperty.Create(nameof(BindingName), typeof(string), typeof(ValidatableEntryControl), null,
                propertyChanged: (b, o, n) => ((ValidatableEntryControl)b).Bind((string)n));

        public static readonly BindableProperty IsPasswordProperty =
            BindableProperty.Create(nameof(IsPassword), typeof(bool), typeof(ValidatableEntryControl), false,
                propertyChanged: (b, o, n) => ((ValidatableEntryControl)b)._entry.IsPassword = (bool)n);

        private readonly Entry _entry = new Entry();
        private readonly Label _error = new Label { TextColor = Color.Red, IsVisible = false };

        public ValidatableEntryControl()
        {
            Content = new StackLayout { Spacing = 2, Children = { _entry, _error } };
        }

        public string BindingName { get => (string)GetValue(BindingNameProperty); set => SetValue(BindingNameProperty, value); }

        public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }

        private void Bind(string name)
        {
            // TwoWay, so typed text is written back to the property's Value. The two label
            // bindings below only read FirstError and HasErrors.
            _entry.SetBinding(Entry.TextProperty, $"{name}.Value", BindingMode.TwoWay);
            _error.SetBinding(Label.TextProperty, $"{name}.FirstError");
            // IsVisibleProperty is applied to _error, so the error label is hidden whenever the
            // property has no errors.
            _error.SetBinding(IsVisibleProperty, $"{name}.HasErrors");
        }
    }
}
