// Stand-in for the Sharpnado.Tabs package (not served): a row of tab items; tapping an item selects it,
// and a change of SelectedIndex raises SelectedTabIndexChanged with Xamarin.Forms' SelectedPositionChangedEventArgs.
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Sharpnado.Tabs
{
    public enum TabType
    {
        Fixed,
        Scrollable
    }

    public class TabHostView : ContentView
    {
        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(TabHostView), 0,
                propertyChanged: (b, o, n) => ((TabHostView)b).OnSelectedIndexChanged((int)n));

        private readonly Grid grid = new Grid { ColumnSpacing = 0 };

        public TabHostView()
        {
            Content = grid;
            Tabs.CollectionChanged += (s, e) => Rebuild();
        }

        public event EventHandler SelectedTabIndexChanged;

        public ObservableCollection<TabItem> Tabs { get; } = new ObservableCollection<TabItem>();

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        /// <summary>
        /// These five settings, TabType included, are stored but never read here; the package uses
        /// them to shape the strip, draw segment outlines and separators, and scroll tabs.
        /// </summary>
        public double CornerRadius { get; set; }

        public bool IsSegmented { get; set; }

        public Color SegmentedOutlineColor { get; set; }

        public bool SegmentedHasSeparator { get; set; }

        public TabType TabType { get; set; }

        private void Rebuild()
        {
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            for (int i = 0; i < Tabs.Count; i++)
            {
                TabItem tab = Tabs[i];
                int index = i;
                tab.GestureRecognizers.Clear();
                tab.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SelectedIndex = index) });
                tab.IsSelected = i == SelectedIndex;
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.Children.Add(tab, i, 0);
            }
        }

        private void OnSelectedIndexChanged(int index)
        {
            for (int i = 0; i < Tabs.Count; i++)
            {
                Tabs[i].IsSelected = i == index;
            }
            SelectedTabIndexChanged?.Invoke(this, new SelectedPositionChangedEventArgs(index));
        }
    }

    public abstract class TabItem : ContentView
    {
        private bool isSelected;

        protected readonly Label label = new Label { HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };

        public string Label
        {
            get { return label.Text; }
            set { label.Text = value; }
        }

        public double LabelSize
        {
            get { return label.FontSize; }
            set { label.FontSize = value; }
        }

        public Color SelectedTabColor { get; set; }

        public Color SelectedLabelColor { get; set; } = Color.Default;

        public Color UnselectedLabelColor { get; set; } = Color.Default;

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                Update();
            }
        }

        protected virtual void Update()
        {
            label.TextColor = isSelected ? SelectedLabelColor : UnselectedLabelColor;
            BackgroundColor = isSelected ? SelectedTabColor : Color.Default;
        }
    }

    public class SegmentedTabItem : TabItem
    {
        public SegmentedTabItem()
        {
            Content = label;
        }
    }

    public class BottomTabItem : TabItem
    {
        private readonly Image icon = new Image();

        public BottomTabItem()
        {
            Content = new StackLayout { Spacing = 0, Children = { icon, label } };
        }

        public ImageSource IconImageSource
        {
            get { return icon.Source; }
            set { icon.Source = value; }
        }

        /// <summary>
        /// Kept but never applied here; the package tints an unselected tab's icon with this
        /// colour.
        /// </summary>
        public Color UnselectedIconColor { get; set; }
    }
}
