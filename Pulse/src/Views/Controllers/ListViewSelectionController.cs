/*
 * Adds a short dim-and-restore pulse to the list view's animation of a newly selected item.
 */
using Syncfusion.ListView.XForms;

using Xamarin.Forms;

namespace Pulse.Views.Controllers
{
    internal class ListViewSelectionController : SelectionController
    {
        public ListViewSelectionController(SfListView listView)
            : base(listView)
        {
        }

        protected override void AnimateSelectedItem(ListViewItem selectedListViewItem)
        {
            base.AnimateSelectedItem(selectedListViewItem);
            // The item drops to 0.7 so that FadeTo has a change to animate back to 1 over 300 ms.
            selectedListViewItem.Opacity = 0.7;
            selectedListViewItem.FadeTo(1, length: 300, easing: Easing.CubicOut);
        }
    }
}
