/*
 * Trigger action that animates the element's opacity to the configured FadeTo value over 100 ms.
 */
using Xamarin.Forms;

namespace Pulse.Views.Triggers
{
    public class FadeTriggerAction : TriggerAction<VisualElement>
    {
        public double FadeTo { get; set; }

        protected override void Invoke(VisualElement visual)
        {
            visual.FadeTo(FadeTo, length: 100, easing: Easing.CubicOut);
        }
    }
}
