// Stand-in for Syncfusion.ListView.XForms.SfListView and its helpers (Syncfusion.SfListView.XForms.dll),
// which no registry here serves. It lays the header, the group headers and one ListViewItem per
// item out in a vertical stack, from the templates, shaped by its DataSource; a tap on an item
// raises ItemTapped and goes to the SelectionController.
using System;
using System.Collections;
using Xamarin.Forms;

namespace Syncfusion.ListView.XForms
{
    public enum AutoFitMode
    {
        None,
        Height,
        DynamicHeight
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object itemData)
        {
            ItemData = itemData;
        }

        public object ItemData { get; }
    }

    public abstract class LayoutBase : BindableObject
    {
    }

    /// <summary>
    /// SpanCount is never read, so items always form one column, while Syncfusion's GridLayout
    /// places them in SpanCount columns.
    /// </summary>
    public class GridLayout : LayoutBase
    {
        public static readonly BindableProperty SpanCountProperty =
            BindableProperty.Create(nameof(SpanCount), typeof(int), typeof(GridLayout), 1);

        public int SpanCount { get => (int)GetValue(SpanCountProperty); set => SetValue(SpanCountProperty, value); }
    }

    /// <summary>
    /// The view that holds one item's template content.
    /// </summary>
    public class ListViewItem : ContentView
    {
    }

    public class SelectionController
    {
        public SelectionController(SfListView listView)
        {
            ListView = listView;
        }

        protected SfListView ListView { get; }

        internal void HandleTap(ListViewItem item)
        {
            AnimateSelectedItem(item);
        }

        protected virtual void AnimateSelectedItem(ListViewItem selectedListViewItem)
        {
        }
    }

    public class SfListView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = Create(nameof(ItemsSource), typeof(IEnumerable), null);
        public static readonly BindableProperty ItemSizeProperty = Create(nameof(ItemSize), typeof(double), 48d);
        public static readonly BindableProperty HeaderSizeProperty = Create(nameof(HeaderSize), typeof(double), 48d);
        public static readonly BindableProperty GroupHeaderSizeProperty = Create(nameof(GroupHeaderSize), typeof(double), 40d);
        public static readonly BindableProperty ItemSpacingProperty = Create(nameof(ItemSpacing), typeof(Thickness), default(Thickness));
        public static readonly BindableProperty SelectionBackgroundColorProperty = Create(nameof(SelectionBackgroundColor), typeof(Color), Color.Default);
        /// <summary>
        /// AllowSwiping, SwipeOffset, SwipeThreshold, the sticky-header flags,
        /// AllowGroupExpandCollapse and SelectionBackgroundColor are stored but never acted on
        /// here, unlike Syncfusion, which swipes, pins headers, collapses groups and highlights
        /// selection by them.
        /// </summary>
        public static readonly BindableProperty AllowSwipingProperty = Create(nameof(AllowSwiping), typeof(bool), false);
        public static readonly BindableProperty SwipeOffsetProperty = Create(nameof(SwipeOffset), typeof(double), 0d);
        public static readonly BindableProperty SwipeThresholdProperty = Create(nameof(SwipeThreshold), typeof(double), 0d);
        public static readonly BindableProperty AllowGroupExpandCollapseProperty = Create(nameof(AllowGroupExpandCollapse), typeof(bool), false);
        public static readonly BindableProperty IsStickyGroupHeaderProperty = Create(nameof(IsStickyGroupHeader), typeof(bool), false);
        public static readonly BindableProperty IsStickyHeaderProperty = Create(nameof(IsStickyHeader), typeof(bool), false);
        public static readonly BindableProperty AutoFitModeProperty = Create(nameof(AutoFitMode), typeof(AutoFitMode), AutoFitMode.None);
        public static readonly BindableProperty ItemTemplateProperty = Create(nameof(ItemTemplate), typeof(DataTemplate), null);
        public static readonly BindableProperty HeaderTemplateProperty = Create(nameof(HeaderTemplate), typeof(DataTemplate), null);
        public static readonly BindableProperty GroupHeaderTemplateProperty = Create(nameof(GroupHeaderTemplate), typeof(DataTemplate), null);
        public static readonly BindableProperty LayoutManagerProperty = Create(nameof(LayoutManager), typeof(LayoutBase), null);

        private static BindableProperty Create(string name, Type type, object defaultValue)
        {
            return BindableProperty.Create(name, type, typeof(SfListView), defaultValue,
                propertyChanged: (b, o, n) => ((SfListView)b).OnListPropertyChanged(name));
        }

        private readonly StackLayout _stack = new StackLayout { Spacing = 0 };
        private Syncfusion.DataSource.DataSource _dataSource;

        public SfListView()
        {
            Content = new ScrollView { Content = _stack };
            DataSource = new Syncfusion.DataSource.DataSource();
            SelectionController = new SelectionController(this);
        }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public double ItemSize { get => (double)GetValue(ItemSizeProperty); set => SetValue(ItemSizeProperty, value); }
        public double HeaderSize { get => (double)GetValue(HeaderSizeProperty); set => SetValue(HeaderSizeProperty, value); }
        public double GroupHeaderSize { get => (double)GetValue(GroupHeaderSizeProperty); set => SetValue(GroupHeaderSizeProperty, value); }
        public Thickness ItemSpacing { get => (Thickness)GetValue(ItemSpacingProperty); set => SetValue(ItemSpacingProperty, value); }
        public Color SelectionBackgroundColor { get => (Color)GetValue(SelectionBackgroundColorProperty); set => SetValue(SelectionBackgroundColorProperty, value); }
        public bool AllowSwiping { get => (bool)GetValue(AllowSwipingProperty); set => SetValue(AllowSwipingProperty, value); }
        public double SwipeOffset { get => (double)GetValue(SwipeOffsetProperty); set => SetValue(SwipeOffsetProperty, value); }
        public double SwipeThreshold { get => (double)GetValue(SwipeThresholdProperty); set => SetValue(SwipeThresholdProperty, value); }
        public bool AllowGroupExpandCollapse { get => (bool)GetValue(AllowGroupExpandCollapseProperty); set => SetValue(AllowGroupExpandCollapseProperty, value); }
        public bool IsStickyGroupHeader { get => (bool)GetValue(IsStickyGroupHeaderProperty); set => SetValue(IsStickyGroupHeaderProperty, value); }
        public bool IsStickyHeader { get => (bool)GetValue(IsStickyHeaderProperty); set => SetValue(IsStickyHeaderProperty, value); }
        public AutoFitMode AutoFitMode { get => (AutoFitMode)GetValue(AutoFitModeProperty); set => SetValue(AutoFitModeProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public DataTemplate HeaderTemplate { get => (DataTemplate)GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }
        public DataTemplate GroupHeaderTemplate { get => (DataTemplate)GetValue(GroupHeaderTemplateProperty); set => SetValue(GroupHeaderTemplateProperty, value); }
        public LayoutBase LayoutManager { get => (LayoutBase)GetValue(LayoutManagerProperty); set => SetValue(LayoutManagerProperty, value); }

        public SelectionController SelectionController { get; set; }

        public Syncfusion.DataSource.DataSource DataSource
        {
            get => _dataSource;
            set
            {
                if (_dataSource != null)
                {
                    _dataSource.DisplayItemsChanged -= DataSource_DisplayItemsChanged;
                    _dataSource.Source = null;
                }
                _dataSource = value;
                _dataSource.DisplayItemsChanged += DataSource_DisplayItemsChanged;
                _dataSource.Source = ItemsSource;
                Rebuild();
            }
        }

        private void DataSource_DisplayItemsChanged(object sender, EventArgs e)
        {
            Rebuild();
        }

        private void OnListPropertyChanged(string name)
        {
            if (name == nameof(ItemsSource))
            {
                // Setting Source shapes the list, which rebuilds it.
                _dataSource.Source = ItemsSource;
            }
            else if (name == nameof(ItemTemplate) || name == nameof(HeaderTemplate) || name == nameof(GroupHeaderTemplate)
                || name == nameof(ItemSize) || name == nameof(HeaderSize) || name == nameof(GroupHeaderSize))
            {
                Rebuild();
            }
        }

        private void Rebuild()
        {
            if (_stack == null || _dataSource == null)
                return;

            _stack.Children.Clear();
            var header = MakeView(HeaderTemplate, null, HeaderSize);
            if (header != null)
            {
                _stack.Children.Add(header);
            }

            if (_dataSource.GroupDescriptors.Count != 0)
            {
                foreach (var group in _dataSource.Groups)
                {
                    var groupHeader = MakeView(GroupHeaderTemplate, group, GroupHeaderSize);
                    if (groupHeader != null)
                    {
                        _stack.Children.Add(groupHeader);
                    }
                    foreach (var item in group.Items)
                    {
                        AddItem(item);
                    }
                }
            }
            else
            {
                foreach (var item in _dataSource.DisplayItems)
                {
                    AddItem(item);
                }
            }
        }

        private void AddItem(object item)
        {
            var content = MakeView(ItemTemplate, item, AutoFitMode == AutoFitMode.None ? ItemSize : -1);
            var listViewItem = new ListViewItem { Content = content, BindingContext = item, Margin = ItemSpacing };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) =>
            {
                ItemTapped?.Invoke(this, new ItemTappedEventArgs(item));
                SelectionController?.HandleTap(listViewItem);
            };
            listViewItem.GestureRecognizers.Add(tap);
            _stack.Children.Add(listViewItem);
        }

        /// <summary>
        /// The header binds to the list's own context; a null context here keeps it.
        /// </summary>
        private static View MakeView(DataTemplate template, object context, double height)
        {
            if (template == null)
                return null;

            var content = template.CreateContent();
            var view = content as View ?? (content as ViewCell)?.View;
            if (view == null)
                return null;

            if (context != null)
            {
                view.BindingContext = context;
            }
            if (height >= 0)
            {
                view.HeightRequest = height;
            }
            return view;
        }
    }
}
