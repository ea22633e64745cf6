// Stand-in for Syncfusion.XForms.TabView.SfTabView, SfTabItem and SelectionChangedEventArgs
// (Syncfusion.SfTabView.XForms.dll), which no registry here serves. A row of tab headers over the
// selected item's content; changing SelectedIndex raises SelectionChanged with the item's Title.
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.XForms.TabView
{
    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(int index, string name)
        {
            Index = index;
            Name = name;
        }

        public int Index { get; }

        /// <summary>
        /// The Title of the selected tab item.
        /// </summary>
        public string Name { get; }
    }

    [ContentProperty(nameof(Content))]
    public class SfTabItem : BindableObject
    {
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(nameof(Title), typeof(string), typeof(SfTabItem), string.Empty);

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

        public View Content { get; set; }
    }

    [ContentProperty(nameof(Items))]
    public class SfTabView : ContentView
    {
        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfTabView), 0, BindingMode.TwoWay,
                propertyChanged: (b, o, n) => ((SfTabView)b).ShowSelected(true));

        private readonly StackLayout _headers = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };
        private readonly ContentView _body = new ContentView { VerticalOptions = LayoutOptions.FillAndExpand };

        public SfTabView()
        {
            Items.CollectionChanged += (s, e) => Arrange();
            Content = new StackLayout { Spacing = 0, Children = { _headers, _body } };
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public ObservableCollection<SfTabItem> Items { get; } = new ObservableCollection<SfTabItem>();

        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }

        private void Arrange()
        {
            _headers.Children.Clear();
            for (int i = 0; i < Items.Count; i++)
            {
                int index = i;
                var header = new Button { Text = Items[i].Title, HorizontalOptions = LayoutOptions.FillAndExpand };
                header.Clicked += (s, e) => SelectedIndex = index;
                _headers.Children.Add(header);
            }
            ShowSelected(false);
        }

        private void ShowSelected(bool raise)
        {
            if (SelectedIndex < 0 || SelectedIndex >= Items.Count)
                return;

            var item = Items[SelectedIndex];
            _body.Content = item.Content;
            if (raise)
            {
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(SelectedIndex, item.Title));
            }
        }
    }
}
