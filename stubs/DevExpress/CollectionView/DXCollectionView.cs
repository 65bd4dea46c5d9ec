// Stand-in for DevExpress' DXCollectionView: builds one view per shown item from ItemTemplate (so bindings
// and taps work), filters the items by FilterExpression and keeps the selected item's visual state.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using DevExpress.XamarinForms.Core.Filtering;
using Xamarin.Forms;

namespace DevExpress.XamarinForms.CollectionView
{
    public enum SelectionMode { None, Single, Multiple }

    /// <summary>
    /// Carries no data in this stub, unlike DevExpress, whose arguments list the added and removed
    /// items.
    /// </summary>
    public class CollectionViewSelectionChangedEventArgs : EventArgs
    {
    }

    public class DXCollectionView : StackLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(DXCollectionView),
            propertyChanged: (b, o, n) => ((DXCollectionView)b).OnItemsSourceChanged(o as IEnumerable, n as IEnumerable));

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(DXCollectionView),
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: (b, o, n) => ((DXCollectionView)b).OnSelectedItemChanged());

        private DataTemplate _itemTemplate;
        private CriteriaOperator _filterExpression;
        private string _filterString;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => _itemTemplate;
            set { _itemTemplate = value; Rebuild(); }
        }

        public SelectionMode SelectionMode { get; set; } = SelectionMode.None;

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public event EventHandler<CollectionViewSelectionChangedEventArgs> SelectionChanged;

        public CriteriaOperator FilterExpression
        {
            get => _filterExpression;
            set { _filterExpression = value; _filterString = null; Rebuild(); }
        }

        /// <summary>Null clears the filter; other text is parsed as a criteria.</summary>
        public string FilterString
        {
            get => _filterString;
            // This stub's CriteriaOperator.Parse accepts only "true" and "false" and throws on any
            // other text, unlike DevExpress, whose parser takes its full criteria language.
            set { _filterExpression = value == null ? null : CriteriaOperator.Parse(value); _filterString = value; Rebuild(); }
        }

        /// <summary>The shown items, in order, after the filter.</summary>
        public object[] VisibleItems => Children.Select(child => child.BindingContext).ToArray();

        /// <summary>Position of the item among the shown ones, -1 when it is not shown.</summary>
        public int FindItemHandle(object item) => Array.IndexOf(VisibleItems, item);

        public void ScrollTo(int itemHandle)
        {
            // Every shown item is laid out: there is nothing to scroll.
        }

        private void OnItemsSourceChanged(IEnumerable oldSource, IEnumerable newSource)
        {
            if (oldSource is INotifyCollectionChanged oldObservable)
                oldObservable.CollectionChanged -= OnCollectionChanged;
            if (newSource is INotifyCollectionChanged newObservable)
                newObservable.CollectionChanged += OnCollectionChanged;
            Rebuild();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Rebuild();

        private void Rebuild()
        {
            Children.Clear();
            if (ItemsSource == null || ItemTemplate == null)
                return;
            foreach (var item in ItemsSource.Cast<object>().Where(item => _filterExpression?.Fits(item) ?? true))
            {
                var view = (View)ItemTemplate.CreateContent();
                view.BindingContext = item;
                Children.Add(view);
                VisualStateManager.GoToState(view, Equals(item, SelectedItem) ? "Selected" : "Normal");
            }
        }

        private void OnSelectedItemChanged()
        {
            foreach (var child in Children)
                VisualStateManager.GoToState(child, Equals(child.BindingContext, SelectedItem) ? "Selected" : "Normal");
            SelectionChanged?.Invoke(this, new CollectionViewSelectionChangedEventArgs());
        }
    }

    public static class Initializer
    {
        /// <summary>The real library registers its renderers here; the stand-in has none.</summary>
        public static void Init()
        {
        }
    }
}

namespace DevExpress.XamarinForms.Charts
{
    public static class Initializer
    {
        public static void Init()
        {
        }
    }
}

namespace DevExpress.XamarinForms.Navigation
{
    public static class Initializer
    {
        public static void Init()
        {
        }
    }
}
