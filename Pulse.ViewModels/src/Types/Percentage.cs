using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Pulse.ViewModels.Types
{
    /// <summary>
    /// A speed as a whole percentage of the expected speed, with the colour to show it in.
    /// </summary>
    public class Percentage : INotifyPropertyChanged
    {
        /// <summary>
        /// At or above the expected speed.
        /// </summary>
        public static readonly Color OnTarget = Color.FromHex("#39B54A");

        public static readonly Color BelowTarget = Color.Red;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// For example "90%"; empty when there is no expected speed to compare with.
        /// </summary>
        public string Text { get; private set; } = string.Empty;

        public Color Colour { get; private set; } = Color.Default;

        public void SetValues(int value, int expected)
        {
            if (expected <= 0)
            {
                Text = string.Empty;
                Colour = Color.Default;
            }
            else
            {
                // Rounded down, so "100%" is shown only once the expected speed is reached.
                Text = (int)Math.Floor(value * 100.0 / expected) + "%";
                Colour = value >= expected ? OnTarget : BelowTarget;
            }
            OnPropertyChanged(nameof(Text));
            OnPropertyChanged(nameof(Colour));
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
