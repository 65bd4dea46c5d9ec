/*
 * Lists items for a database address kept in Preferences, with a settings popup for entering or
 * scanning that address. The constructor restores the address and pictures flag into the view
 * model and opens the popup when no address is stored. Otherwise it passes the address to
 * DataStore.pouzit. Every handler that changes the address, refreshes or closes the search follows
 * the same steps: optionally call pouzit, persist to Preferences, set poprve to true, then call
 * OnAppearing(null) to reload.
 */
using Torravio.Mobile.Demo.ViewModels;
using DevExpress.XamarinForms.CollectionView;
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace Torravio.Mobile.Demo.Views
{
    [QueryProperty(nameof(Filter1), "filter1")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemsPage : ContentPage
    {
        /// <summary>
        /// Shared with the bindings as BindingContext; the handlers below change its UriAddress,
        /// ViewPictures and poprve.
        /// </summary>
        ItemsViewModel _viewModel;
        string filter1;
        public string Filter1
        {
            get
            {
                return filter1;
            }
            set
            {
                // Shell has already decoded the query value; the data store escapes it for the feed.
                filter1 = value;
            }
        }

        public ItemsPage()
        {
            InitializeComponent();

            BindingContext = _viewModel = new ItemsViewModel();
            // With no stored "url" the default null is returned, which leads to the popup branch
            // below.
            _viewModel.UriAddress = Preferences.Get("url", null);
            _viewModel.ViewPictures = Preferences.Get("pictures", true);
            entryUrl.Text = _viewModel.UriAddress;

            // Both null and empty count as no address, so nothing is loaded until the user
            // supplies one in the popup.
            if (_viewModel.UriAddress == string.Empty || _viewModel.UriAddress == null)//adresa databáze není definována
            {
                popup.IsOpen = true;//otevřít popup
            }
            else _viewModel.DataStore.pouzit(_viewModel.UriAddress);
        }

        protected async override void OnAppearing()
        {
            // Permission checks and loading run only while poprve is true; each reload path sets
            // it before calling the view model.
            if (_viewModel.poprve)
            {
                base.OnAppearing();
                if (await Permissions.CheckStatusAsync<Permissions.Camera>() != PermissionStatus.Granted)
                {
                    await Permissions.RequestAsync<Permissions.Camera>();
                }
                // An empty query value becomes null, the same filter value the unfiltered reloads
                // pass.
                if (filter1 == "") filter1 = null;
                // Without an address nothing loads here; the popup handlers load once one is
                // chosen.
                if (_viewModel.UriAddress != null) _viewModel.OnAppearing(filter1);
            }
        }

        private void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            searchbar.IsVisible = !searchbar.IsVisible;
            ToolbarItems.First().Text = searchbar.IsVisible ? "Zrušit hledání" : "Hledat";
            // Closing the search reloads the full, unfiltered list.
            if (searchbar.IsVisible == false)
            {
                searchbar.Unfocus();
                _viewModel.poprve = true;
                _viewModel.OnAppearing(null);
            }
            else searchbar.Keyboard = Keyboard.Default;
        }

        private void Filter_Clicked(object sender, EventArgs e)
        {
            _viewModel.OnFilterSelected();
        }
        private void Cart_Clicked(object sender, EventArgs e)
        {
            _viewModel.OnCartClicked();
        }
        private void BSettings_Clicked(object sender, EventArgs e)
        {
            popup.IsOpen = true;
        }
        private void databaseBarcodeButtonClicked(object sender, EventArgs e)
        {
            popup.IsOpen = false;
            // The scanned text arrives as x; pouzit is awaited before the address is stored and
            // the list reloaded, all on the main thread.
            Navigation.PushModalAsync(new ScanPage(x =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _viewModel.DataStore.pouzit(x);
                    _viewModel.UriAddress = x;
                    Preferences.Set("url", _viewModel.UriAddress);
                    _viewModel.poprve = true;
                    _viewModel.OnAppearing(null);

                });
            }));
        }

        private async void PouzitPopup_Clicked(object sender, EventArgs e)
        {
            popup.IsOpen = false;
            // Uses whatever UriAddress currently holds, then saves both settings.
            await _viewModel.DataStore.pouzit(_viewModel.UriAddress);
            Preferences.Set("url", _viewModel.UriAddress);
            Preferences.Set("pictures", _viewModel.ViewPictures);
            _viewModel.poprve = true;
            _viewModel.OnAppearing(null);
        }
        private void KonecPopup_Clicked(object sender, EventArgs e)
        {
            popup.IsOpen = false;
            // Closing without using keeps the old address and saves only the pictures flag.
            Preferences.Set("pictures", _viewModel.ViewPictures);
        }
        private void BRefresh_Clicked(object sender, EventArgs e)
        {
            _viewModel.poprve = true;
            _viewModel.OnAppearing(null);
        }
    }
}
