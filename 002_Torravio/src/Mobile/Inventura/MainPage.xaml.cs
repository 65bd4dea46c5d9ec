/*
 * Runs an inventory-counting page: it loads the catalogue and the inventory, finds products from
 * scanner reads or catalogue taps, and lets the user change counted quantities in a popup. Scans
 * go through ScannerAsync, then PridejProdukt, then Inventura.Vyhledej and ShowPopupAsync, and
 * each quantity change is saved at once through SaveAsync. The page shares the current popup row
 * in Radek, and a cached catalogue array is built from api.katalog. The scanner handler is
 * attached in OnAppearing and detached in OnDisappearing, and Settings_Clicked clears the loaded
 * state so that the next OnAppearing loads everything again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torravio.Models;
using DevExpress.XamarinForms.Core.Filtering;
using DevExpress.XamarinForms.CollectionView;
using DevExpress.XamarinForms.Editors;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Torravio.Mobile.Inventura
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// A null value means nothing is loaded yet. OnAppearing loads the inventory whenever this
        /// is null.
        /// </summary>
        public Inventura Inventura { get; set; }
        InventuraApiStore api;
        IBarcodeReaderService zebra;
        IBeeping beeping;
        IKeyboard keyboard;
        public MainPage()
        {
            InitializeComponent();
            // The XAML binds to this page's own properties, such as Inventura, Katalog and Radek.
            BindingContext = this;
            api = DependencyService.Get<InventuraApiStore>();
            zebra = DependencyService.Get<IBarcodeReaderService>();
            beeping = DependencyService.Get<IBeeping>();
            keyboard = DependencyService.Get<IKeyboard>();
        }

        /// <summary>
        /// Detaching here pairs with the += in OnAppearing. Without it, every return to the page
        /// would attach the handler again, and one scan would be handled several times.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (zebra != null)
            {
                zebra.BarcodeRead -= Zebra_BarcodeRead;
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                // This is the default row filter: only rows whose Ukazovat is true are shown. The
                // search handlers and ClearSearch_Clicked restore the same filter.
                radky.FilterExpression = new BinaryOperator("Ukazovat", true);

                if (zebra != null)
                {
                    zebra.BarcodeRead += Zebra_BarcodeRead;
                }

                // Loads only when there is no Inventura. Settings_Clicked clears it, so
                // returning from settings reloads the data.
                if (Inventura == null)
                {
                    IsBusy = true;
                    // The catalogue is loaded first, and the Katalog change is raised only after
                    // it. Katalog caches nothing while api.katalog is still null, so the bound
                    // list only gets data once loading has finished.
                    await api.NactiKatalogAsync(api.inventuraOid);
                    OnPropertyChanged("Katalog");

                    Inventura = await api.NactiInventuruAsync(api.inventuraOid, true);
                    OnPropertyChanged("Inventura");

                }
            }
            catch (Exception ex)
            {
                // The outer message is shown first, then the inner one if there is one, as two
                // separate alerts.
                await DisplayAlert("Chyba", ex.Message, "OK");
                if (ex.InnerException != null)
                {
                    await DisplayAlert("Chyba", ex.InnerException.Message, "OK");
                }

            }
            finally
            {
                // IsBusy is reset even when loading fails, so the busy indicator does not stay on.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Scans and catalogue taps both end up here. Vyhledej finds the inventory row for the
        /// product and may also find one specific box row. A product with no row gives the error
        /// beep and no popup.
        /// </summary>
        public async Task PridejProdukt(vyhledanyProdukt v)
        {
            try
            {
                if (v!=null)
                {
                    var hledat = await this.Inventura.Vyhledej(v, api);

                    if (hledat.radek != null)
                    {
                        radky.SelectedItem = hledat.radek;
                        var index = radky.FindItemHandle(hledat.radek);
                        radky.ScrollTo(index);

                        // Radek still holds the previously opened row at this point, because
                        // ShowPopupAsync replaces it only afterwards. Switching to another product
                        // closes the old popup first, so its pending Mnozstvi2 amounts are folded
                        // in.
                        if (hledat.radek.ProduktOid != this.Radek?.ProduktOid)
                        {
                            if (this.popup.IsOpen)
                            {
                                ClosePopup();
                            }
                        }
                        // When the lookup matched a specific box (radekUzivatele), opening the popup also
                        // saves +1 for that box.
                        await ShowPopupAsync(hledat.radek, hledat.radekUzivatele);
                    }
                    else
                    {
                        beeping.Beep(1, true);
                    }
                }
            }
            catch (Exception )
            {
                beeping.Beep(1, true);
            }
        }
        /// <summary>
        /// A null result fails the &gt; 0 test as well, so an unknown code and a failed lookup both
        /// end in the same error beep.
        /// </summary>
        private async void Zebra_BarcodeRead(Barcode barcode)
        {
            try
            {
                var s = await api.ScannerAsync(barcode.Code);
                if (s?.produktOid > 0)
                {
                    await PridejProdukt(s);
                }
                else
                {
                    beeping.Beep(1, true);
                }
            }
            catch (Exception )
            {
                beeping.Beep(1, true);
            }
        }

        /// <summary>
        /// Tapping a row opens the popup without choosing a box, so nothing is saved until Plus or
        /// Minus is pressed.
        /// </summary>
        async void Radek_Tapped(System.Object sender, System.EventArgs e)
        {
            try
            {
                var s = (sender as BindableObject);
                if (s != null)
                {
                    var radek = s.BindingContext as RadekInventury;
                    if (radek != null)
                    {
                        await ShowPopupAsync(radek, null);
                    }
                }
            }
            catch (Exception )
            {

            }
        }

        public RadekInventury Radek { get; set; }
        public RadekInventuryUzivatele Krabice { get; set; }
        /// <summary>
        /// Each opening resets the step Delta to 1. The single save for the box happens after the
        /// popup is already open.
        /// </summary>
        async Task ShowPopupAsync(RadekInventury r, RadekInventuryUzivatele ru)
        {

            Radek = r;
            radky.SelectedItem = r;
            this.OnPropertyChanged("Radek");
            popup.IsOpen = true;
            Radek.Delta = 1;
            if (ru != null)
            {
                krabice.SelectedItem = ru;
                var index = krabice.FindItemHandle(ru);
                krabice.ScrollTo(index);
                await SaveAsync(ru, 1);
            }
        }

        /// <summary>
        /// The result stays false when there is no api, and that case is signalled as a failure.
        /// Beep is called with !result, so a failed save gives the same error signal that other
        /// paths send with Beep(1, true).
        /// </summary>
        public async Task<bool> SaveAsync(RadekInventuryUzivatele r, double delta)
        {
            bool result = false;
            if (api != null)
            {
                result = await api.SaveAsync(r, delta);
            }
            beeping?.Beep(1, !result);
            return result;

        }

        /// <summary>
        /// On close, each box's Mnozstvi2 is added into Mnozstvi and then set to zero. For example,
        /// 5 and 3 become 8 and 0. Delta goes back to 1 and Radek is set to null, so the next
        /// comparison in PridejProdukt sees no open product.
        /// </summary>
        void ClosePopup()
        {
            if (popup.IsOpen)
            {
                if (Radek != null)
                {
                    Radek.Delta = 1;
                    foreach (RadekInventuryUzivatele ru in Radek.Radky)
                    {
                        ru.Mnozstvi = ru.Mnozstvi + ru.Mnozstvi2;
                        ru.Mnozstvi2 = 0;
                    }
                }
                popup.IsOpen = false;
                Radek = null;
            }
        }

        void Ok_Clicked(System.Object sender, System.EventArgs e)
        {
            ClosePopup();
        }

        void radky_SelectionChanged(System.Object sender, DevExpress.XamarinForms.CollectionView.CollectionViewSelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// The amount comes from the parent row's Delta, not from the box itself. With Delta 6,
        /// Plus saves +6 and Minus saves −6.
        /// </summary>
        async void Plus_Clicked(System.Object sender, System.EventArgs e)
        {
            var s = (sender as SimpleButton);
            if (s != null)
            {
                RadekInventuryUzivatele ru = s.BindingContext as RadekInventuryUzivatele;
                if (ru != null)
                {
                    await SaveAsync(ru, ru.Radek.Delta);
                }
            }
        }

        async void Minus_Clicked(System.Object sender, System.EventArgs e)
        {
            var s = (sender as SimpleButton);
            if (s != null)
            {
                RadekInventuryUzivatele ru = s.BindingContext as RadekInventuryUzivatele;
                if (ru != null)
                {
                    await SaveAsync(ru, -1 * ru.Radek.Delta);
                }
            }
        }

        async void searchbar_SearchButtonPressed(System.Object sender, System.EventArgs e)
        {
            var s = (sender as SearchBar);
            if (s != null)
            {
                // Blank or whitespace text restores the default Ukazovat filter instead of
                // searching.
                if (string.IsNullOrWhiteSpace(s.Text))
                {
                    radky.FilterExpression = new BinaryOperator("Ukazovat", true);
                }
                else
                {
                    // Filter returns the product oids that match the text within this inventory's
                    // header; with no inventory loaded nothing matches.
                    var oids = this.Inventura == null ? null : await api?.Filter(this.Inventura.Hlavicka.Oid, s.Text);

                    if (oids != null && oids.Any())
                    {
                        // Only rows whose ProduktOid is among the returned oids stay visible.
                        radky.FilterExpression = new InOperator("ProduktOid", oids);
                    }
                    else
                    {
                        // An always-false criterion hides every row when nothing matches.
                        radky.FilterExpression = CriteriaOperator.Parse("false");
                    }
                }
            }
        }

        void searchbar_TextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
        }

        void ClearSearch_Clicked(System.Object sender, System.EventArgs e)
        {
            radky.FilterExpression = new BinaryOperator("Ukazovat", true);
            searchbar.Text = null;
            searchbar.Unfocus();
        }

        /// <summary>
        /// The first read after a load copies api.katalog's values into an array and keeps it.
        /// Later changes to api.katalog are not shown until Settings_Clicked clears _Katalog.
        /// </summary>
        public IEnumerable<produktInventury> Katalog
        {
            get
            {
                if (_Katalog == null)
                {
                    if (api?.katalog != null)
                    {
                        _Katalog = api.katalog.Values.ToArray();
                    }
                }
                return _Katalog;
            }
        }
        produktInventury[] _Katalog;
        /// <summary>
        /// Tapping a catalogue entry closes the search popup and runs the same lookup as a scan,
        /// using only the product's Oid.
        /// </summary>
        async void KatalogProdukt_Tapped(System.Object sender, System.EventArgs e)
        {
            try
            {
                var s = (sender as BindableObject);
                if (s != null)
                {
                    var p = s.BindingContext as produktInventury;
                    if (p != null)
                    {
                        hledani.IsOpen = false;
                        await PridejProdukt(new vyhledanyProdukt { produktOid = p.Oid });
                    }

                }
            }
            catch (Exception )
            {

            }
        }

        /// <summary>
        /// The main search bar loses focus before the catalogue popup opens, so the catalogue
        /// search field gets the keyboard.
        /// </summary>
        void Katalog_Clicked(System.Object sender, System.EventArgs e)
        {
            searchbar.Unfocus();
            hledani.IsOpen = true;
            searchkatalog.Focus();
        }

        async void searchkatalog_SearchButtonPressed(System.Object sender, System.EventArgs e)
        {
            var s = (sender as SearchBar);
            if (s != null)
            {
                if (string.IsNullOrWhiteSpace(s.Text))
                {
                    // Setting FilterString to null removes the catalogue filter, so all entries
                    // show again.
                    katalog.FilterString = null;
                }
                else
                {
                    // Catalogue rows are filtered by Oid; the counted rows are filtered by
                    // ProduktOid. With no inventory loaded nothing matches.
                    var oids = this.Inventura == null ? null : await api?.Filter(this.Inventura.Hlavicka.Oid, s.Text);

                    if (oids != null && oids.Any())
                    {
                        katalog.FilterExpression = new InOperator("Oid", oids);
                    }
                    else
                    {
                        katalog.FilterExpression = CriteriaOperator.Parse("false");
                    }
                }
            }
        }

        /// <summary>
        /// This works only while a product popup is open. Cancel gives null and blank text has zero
        /// trimmed length, so neither is written.
        /// </summary>
        async void ReportError_Clicked(System.Object sender, System.EventArgs e)
        {
            if (Radek!=null)
            {
                var result = await DisplayPromptAsync("Chyba u produktu", "Co je špatně?", "OK", "Cancel", placeholder: "chybný ean");
                if (result?.Trim().Length>0)
                {
                    await api.ZapisKatalogAsync(Radek.ProduktOid, result);
                }
            }
        }

        /// <summary>
        /// The OK button is hidden while the Delta editor has focus and shown again when focus
        /// leaves it.
        /// </summary>
        void delta_Focused(System.Object sender, Xamarin.Forms.FocusEventArgs e)
        {
            ok.IsVisible = false;
        }

        void delta_Unfocused(System.Object sender, Xamarin.Forms.FocusEventArgs e)
        {
            ok.IsVisible = true;
        }

        async void SimpleButton_Clicked_5(System.Object sender, System.EventArgs e)
        {
        }

        void Settings_Clicked(System.Object sender, System.EventArgs e)
        {
            // Clearing these makes the next OnAppearing load the catalogue and inventory again.
            api.katalog = null;
            _Katalog = null;
            this.Inventura = null;
            // Pushing the settings page triggers OnDisappearing, which detaches the scanner
            // handler until this page appears again.
            Navigation.PushAsync(new SettingsPage());

        }
    }
}
