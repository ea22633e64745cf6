// Stand-in for Syncfusion.SfNavigationDrawer.XForms.SfNavigationDrawer and DrawerSettings
// (Syncfusion.SfNavigationDrawer.XForms.dll), which no registry here serves. The main content fills
// the control; ToggleDrawer shows or hides a panel of header, content and footer over it.
using Xamarin.Forms;

namespace Syncfusion.SfNavigationDrawer.XForms
{
    public class DrawerSettings : BindableObject
    {
        public static readonly BindableProperty DrawerHeaderHeightProperty = Create(nameof(DrawerHeaderHeight), typeof(double), 100d);
        public static readonly BindableProperty DrawerFooterHeightProperty = Create(nameof(DrawerFooterHeight), typeof(double), 0d);
        public static readonly BindableProperty DrawerHeaderViewProperty = Create(nameof(DrawerHeaderView), typeof(View), null);
        public static readonly BindableProperty DrawerContentViewProperty = Create(nameof(DrawerContentView), typeof(View), null);
        public static readonly BindableProperty DrawerFooterViewProperty = Create(nameof(DrawerFooterView), typeof(View), null);

        private static BindableProperty Create(string name, System.Type type, object defaultValue)
        {
            return BindableProperty.Create(name, type, typeof(DrawerSettings), defaultValue,
                propertyChanged: (b, o, n) => ((DrawerSettings)b).Owner?.Arrange());
        }

        internal SfNavigationDrawer Owner { get; set; }

        public double DrawerHeaderHeight { get => (double)GetValue(DrawerHeaderHeightProperty); set => SetValue(DrawerHeaderHeightProperty, value); }
        public double DrawerFooterHeight { get => (double)GetValue(DrawerFooterHeightProperty); set => SetValue(DrawerFooterHeightProperty, value); }
        public View DrawerHeaderView { get => (View)GetValue(DrawerHeaderViewProperty); set => SetValue(DrawerHeaderViewProperty, value); }
        public View DrawerContentView { get => (View)GetValue(DrawerContentViewProperty); set => SetValue(DrawerContentViewProperty, value); }
        public View DrawerFooterView { get => (View)GetValue(DrawerFooterViewProperty); set => SetValue(DrawerFooterViewProperty, value); }
    }

    public class SfNavigationDrawer : ContentView
    {
        public static readonly BindableProperty DefaultDrawerSettingsProperty =
            BindableProperty.Create(nameof(DefaultDrawerSettings), typeof(DrawerSettings), typeof(SfNavigationDrawer), null,
                propertyChanged: (b, o, n) => ((SfNavigationDrawer)b).OnSettingsChanged((DrawerSettings)o, (DrawerSettings)n));

        public static readonly BindableProperty ContentViewProperty =
            BindableProperty.Create(nameof(ContentView), typeof(View), typeof(SfNavigationDrawer), null,
                propertyChanged: (b, o, n) => ((SfNavigationDrawer)b).Arrange());

        private readonly Grid _grid = new Grid();
        /// <summary>
        /// The drawer fills the whole control and appears at once without sliding, while the
        /// Syncfusion drawer slides in from an edge.
        /// </summary>
        private readonly StackLayout _drawer = new StackLayout { Spacing = 0, IsVisible = false, BackgroundColor = Color.White };

        public SfNavigationDrawer()
        {
            Content = _grid;
        }

        public DrawerSettings DefaultDrawerSettings { get => (DrawerSettings)GetValue(DefaultDrawerSettingsProperty); set => SetValue(DefaultDrawerSettingsProperty, value); }

        public View ContentView { get => (View)GetValue(ContentViewProperty); set => SetValue(ContentViewProperty, value); }

        public bool IsOpen => _drawer.IsVisible;

        public void ToggleDrawer()
        {
            _drawer.IsVisible = !_drawer.IsVisible;
        }

        private void OnSettingsChanged(DrawerSettings oldSettings, DrawerSettings newSettings)
        {
            if (oldSettings != null)
            {
                oldSettings.Owner = null;
            }
            if (newSettings != null)
            {
                newSettings.Owner = this;
            }
            Arrange();
        }

        internal void Arrange()
        {
            _grid.Children.Clear();
            _drawer.Children.Clear();
            if (ContentView != null)
            {
                _grid.Children.Add(ContentView);
            }

            var settings = DefaultDrawerSettings;
            if (settings != null)
            {
                AddToDrawer(settings.DrawerHeaderView, settings.DrawerHeaderHeight);
                AddToDrawer(settings.DrawerContentView, -1);
                AddToDrawer(settings.DrawerFooterView, settings.DrawerFooterHeight);
            }
            _grid.Children.Add(_drawer);
        }

        private void AddToDrawer(View view, double height)
        {
            if (view == null)
                return;

            if (height >= 0)
            {
                view.HeightRequest = height;
            }
            else
            {
                view.VerticalOptions = LayoutOptions.FillAndExpand;
            }
            _drawer.Children.Add(view);
        }
    }
}
