// Stand-in for DevExpress' Xamarin.Forms editors (SimpleButton, NumericEdit, ComboBoxEdit) with only
// what the apps use; each shows its value in plain Xamarin.Forms views.
using System;
using System.Collections;
using System.Linq;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/xamarin/2014/forms/popup", "DevExpress.XamarinForms.Popup")]

namespace DevExpress.XamarinForms.Editors
{
    public class SimpleButton : Button
    {
        public TextAlignment VerticalContentAlignment { get; set; }
    }

    /// <summary>A number with its suffix; Value binds two-way as the user edits it.</summary>
    public class NumericEdit : ContentView
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(NumericEdit),
            0d, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((NumericEdit)b).ShowValue());

        private readonly Label _text = new Label();
        private string _suffix;

        /// <summary>
        /// Value is shown in a plain Label that takes no input, unlike DevExpress's NumericEdit,
        /// which is an editable box.
        /// </summary>
        public NumericEdit() => Content = _text;

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public string Suffix
        {
            get => _suffix;
            set { _suffix = value; ShowValue(); }
        }

        /// <summary>
        /// These are stored but never applied to the label, unlike DevExpress, which styles the
        /// editor with them.
        /// </summary>
        public Thickness BoxPadding { get; set; }
        public double TextFontSize { get; set; }
        public double AffixFontSize { get; set; }
        public bool SelectValueOnFocus { get; set; }
        public TextAlignment TextHorizontalAlignment { get; set; }

        private void ShowValue() => _text.Text = $"{Value} {Suffix}".Trim();
    }

    /// <summary>A choice from ItemsSource; the chosen item shows by its DisplayMember property.</summary>
    public class ComboBoxEdit : ContentView
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ComboBoxEdit),
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: (b, o, n) => ((ComboBoxEdit)b).OnSelectedItemChanged());

        private readonly Label _text = new Label();
        private string _displayMember;
        private IEnumerable _itemsSource;

        /// <summary>
        /// Only the selected item's text is shown; no drop-down list opens, unlike DevExpress's
        /// ComboBoxEdit.
        /// </summary>
        public ComboBoxEdit() => Content = _text;

        public IEnumerable ItemsSource
        {
            get => _itemsSource;
            set
            {
                _itemsSource = value;
                if (SelectedItem != null && value?.Cast<object>().Contains(SelectedItem) != true)
                    SelectedItem = null;
            }
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public string DisplayMember
        {
            get => _displayMember;
            set { _displayMember = value; ShowSelected(); }
        }

        [TypeConverter(typeof(FontSizeConverter))]
        public double TextFontSize { get; set; }

        public event EventHandler SelectionChanged;

        public string DisplayText(object item) =>
            item == null ? null
            : string.IsNullOrEmpty(DisplayMember) ? item.ToString()
            : item.GetType().GetProperty(DisplayMember)?.GetValue(item)?.ToString();

        private void ShowSelected() => _text.Text = DisplayText(SelectedItem);

        private void OnSelectedItemChanged()
        {
            ShowSelected();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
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

namespace DevExpress.XamarinForms.Popup
{
    public enum PopupHorizontalAlignment { Left, Center, Right, Stretch }
    public enum PopupVerticalAlignment { Top, Center, Bottom, Stretch }

    /// <summary>Its content is shown while IsOpen.</summary>
    public class DXPopup : ContentView
    {
        public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(DXPopup),
            false, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((DXPopup)b).IsVisible = (bool)n);

        /// <summary>
        /// Content is shown in place by toggling IsVisible rather than in an overlay above the
        /// page, and the scrim and alignment properties are ignored, unlike DevExpress's DXPopup.
        /// </summary>
        public DXPopup() => IsVisible = false;

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public bool AllowAnimation { get; set; }
        public bool AllowScrim { get; set; }
        public Color ScrimColor { get; set; }
        public PopupHorizontalAlignment HorizontalAlignment { get; set; }
        public PopupVerticalAlignment VerticalAlignment { get; set; }
    }

    public static class Initializer
    {
        public static void Init()
        {
        }
    }
}
