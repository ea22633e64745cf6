// Stand-in for Syncfusion.XForms.Buttons.SfSegmentedControl and SfSegmentItem (Syncfusion.Buttons.XForms.dll),
// which no registry here serves: one button per item in a row; pressing one sets SelectedIndex.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class SfSegmentItem : BindableObject
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(SfSegmentItem), string.Empty);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    }

    public class SfSegmentedControl : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfSegmentedControl), null,
                propertyChanged: (b, o, n) => ((SfSegmentedControl)b).Arrange());

        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfSegmentedControl), -1, BindingMode.TwoWay,
                propertyChanged: (b, o, n) => ((SfSegmentedControl)b).ShowSelection());

        private readonly StackLayout _row = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };

        public SfSegmentedControl()
        {
            Content = _row;
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }

        private void Arrange()
        {
            _row.Children.Clear();
            int index = 0;
            foreach (var item in ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                int itemIndex = index++;
                var button = new Button { Text = (item as SfSegmentItem)?.Text ?? item?.ToString(), HorizontalOptions = LayoutOptions.FillAndExpand };
                button.Clicked += (s, e) => SelectedIndex = itemIndex;
                _row.Children.Add(button);
            }
            ShowSelection();
        }

        private void ShowSelection()
        {
            for (int i = 0; i < _row.Children.Count; i++)
            {
                // The selected segment shows only as full opacity against half for the others;
                // Syncfusion's control draws a selection indicator instead.
                _row.Children[i].Opacity = i == SelectedIndex ? 1 : 0.5;
            }
        }
    }
}
