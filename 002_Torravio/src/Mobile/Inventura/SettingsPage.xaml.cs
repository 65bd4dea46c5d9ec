/*
 * Settings page whose two combo boxes, cbUzivatel and cbInventura, pick a user and an
 * InventuraUzivateleHlavicka record and store their Oid in the InventuraApiStore from
 * DependencyService. The constructor starts LoadAsync without awaiting it. LoadAsync replaces the
 * built-in user list and the empty Inventury list with the store's results, binds and preselects
 * both boxes, and writes a changed selection back to the store. The two SelectionChanged handlers
 * then copy each later non-null pick into the store's uzivatelOid and inventuraOid.
 */
using DevExpress.XamarinForms.Editors;
using DevExpress.XamarinForms.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torravio.Mobile.Inventura
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage

    {
        /// <summary>
        /// Id and name pair; the Name property is what cbUzivatel shows, through DisplayMember.
        /// </summary>
        public class Uzivatel
        {
            public int Oid { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Initial list that LoadAsync overwrites with the GetUsersAsync result before it is bound
        /// to cbUzivatel.
        /// </summary>
        private List<Uzivatel> Uzivatele { get; set; } =
            new List<Uzivatel>() {
            new Uzivatel() { Oid = 5, Name = "Alfova"},
            new Uzivatel() { Oid = 7, Name = "Betova"},
            new Uzivatel() { Oid = 8, Name = "Gamova"},
            new Uzivatel() { Oid = 9, Name = "Deltova"},
            new Uzivatel() { Oid = 12, Name = "Epsilova"},
            new Uzivatel() { Oid = 14, Name = "Zetova"},
            new Uzivatel() { Oid = 15, Name =  "Etova"},
            new Uzivatel() { Oid =  26, Name = "Thetova"},
            new Uzivatel() { Oid = 28, Name = "Iotova" }
            
            
        };

        /// <summary>
        /// Starts empty and is filled by LoadAsync from GetStockTakingsAsync.
        /// </summary>
        private List<InventuraUzivateleHlavicka> Inventury { get; set; } = new List<InventuraUzivateleHlavicka>();

        public SettingsPage()
        {
            InitializeComponent();
            // Not awaited: the page appears at once, and a failure in loading is shown as an alert.
            LoadAsync().ContinueWith(t => Device.BeginInvokeOnMainThread(() => DisplayAlert("Chyba", t.Exception.InnerException.Message, "OK")), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Preselects the item whose Oid matches the store's saved id, falls back to the first
        /// item, and selects null if the list is empty.
        /// </summary>
        public async Task LoadAsync()
        {
            InventuraApiStore api = DependencyService.Get<InventuraApiStore>();

            // Users are fetched before stock-takings; if either call throws, nothing is bound and
            // the constructor's continuation shows the exception message.
            Uzivatele = await api.GetUsersAsync();
            Inventury = await api.GetStockTakingsAsync();

            // The display is sorted by Name, but the fallback below searches the unsorted list, so
            // it picks the first fetched user, not the first one alphabetically.
            cbUzivatel.ItemsSource = Uzivatele.OrderBy(u => u.Name);
            cbUzivatel.SelectedItem = Uzivatele.FirstOrDefault(u => u.Oid == api.uzivatelOid) ?? Uzivatele.FirstOrDefault();
            cbUzivatel.DisplayMember = "Name";

            // Sorted by ThisString but displayed by Caption.
            cbInventura.ItemsSource = Inventury.OrderBy(u => u.ThisString);
            cbInventura.SelectedItem = Inventury.FirstOrDefault(u => u.Oid == api.inventuraOid) ?? Inventury.FirstOrDefault();
            cbInventura.DisplayMember = "Caption";

            // Writes back only when the preselection differs. For example, if saved id 99 is not
            // in the list, the first item is selected and its Oid replaces 99.
            Uzivatel z = cbUzivatel.SelectedItem as Uzivatel;
            if (z != null && z.Oid != api.uzivatelOid)
            {
                api.uzivatelOid = z.Oid;
            }

            InventuraUzivateleHlavicka i = cbInventura.SelectedItem as InventuraUzivateleHlavicka;
            if (i != null && i.Oid != api.inventuraOid)
            {
                api.inventuraOid = i.Oid;
            }

        }

        /// <summary>
        /// Stores the newly picked Oid; a null selection leaves the stored id unchanged.
        /// </summary>
        private void cbInventura_SelectionChanged(object sender, EventArgs e)
        {
            InventuraUzivateleHlavicka i = cbInventura.SelectedItem as InventuraUzivateleHlavicka;
            if (i != null)
            {
                InventuraApiStore api = DependencyService.Get<InventuraApiStore>();
                api.inventuraOid = i.Oid;
            }
        }

        /// <summary>
        /// Same as the cbInventura handler, but for uzivatelOid.
        /// </summary>
        private void cbUzivatel_SelectionChanged(object sender, EventArgs e)
        {
            Uzivatel i = cbUzivatel.SelectedItem as Uzivatel;
            if (i != null)
            {
                InventuraApiStore api = DependencyService.Get<InventuraApiStore>();
                api.uzivatelOid = i.Oid;
            }
        }
    }
}
