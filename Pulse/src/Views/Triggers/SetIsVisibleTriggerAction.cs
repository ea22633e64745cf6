/*
 * Trigger action that, when fired, sets the element's visibility to the configured IsVisible
 * value.
 */
using Xamarin.Forms;

namespace Pulse.Views.Triggers
{
    public class SetIsVisibleTriggerAction : TriggerAction<VisualElement>
    {
        public bool IsVisible { get; set; }

        protected override void Invoke(VisualElement visual)
        {
            visual.IsVisible = IsVisible;
        }
    }
}
