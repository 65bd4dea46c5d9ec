/*
 * Renders CustomSearchBar on Android so the close button stays visible and taps on the close or
 * magnifier icon raise the element's search. The native SearchView and its icons are found and
 * wired once the control exists.
 */
using System;
using Android.Content;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using SearchView = Android.Widget.SearchView;

[assembly: ExportRenderer(typeof(Torravio.Mobile.Inventura.CustomSearchBar), typeof(Torravio.Mobile.Inventura.Droid.CustomSearchBarRenderer))]

namespace Torravio.Mobile.Inventura.Droid
{
    public class CustomSearchBarRenderer : SearchBarRenderer
    {
        public CustomSearchBarRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);

            // Control is null while no native view exists, so the wiring is skipped.
            if (Control != null)
            {
                var searchView = Control as SearchView;
                searchView.Iconified = true;
                searchView.SetIconifiedByDefault(false);
                // The close and magnifier views are looked up inside the native SearchView by
                // their android: resource ids.
                var closeButtonId = Context.Resources.GetIdentifier("android:id/search_close_btn", null, null);
                var closeButton = searchView.FindViewById(closeButtonId);
                closeButton.Visibility = ViewStates.Visible;
                closeButton.Click += CloseIcon_Click;
                var searchIconId = Control.Resources.GetIdentifier("android:id/search_mag_icon", null, null);
                var searchIcon = searchView.FindViewById(searchIconId);
                searchIcon.Click += SearchIcon_Click;
            }
        }

        private void CloseIcon_Click(object sender, EventArgs e)
        {
            // Clearing Text before raising the search makes a close tap run a search with empty
            // text.
            Element.Text = null;
            Element.OnSearchButtonPressed();
        }

        private void SearchIcon_Click(object sender, EventArgs e)
        {
            Element.OnSearchButtonPressed();
        }
    }
}
