/*
 * Backs the product list page. LoadItems fetches the whole feed using Filter plus a search text,
 * optionally keeps only items in stock, clamps negative stock to zero and refills the bound Items
 * collection. A change to PouzeSkladem, a cleared Filter, the refresh command and Search all
 * reload with refresh set, which shows a "nothing found" alert on an empty result. Search arrives
 * from the Shell search handler through ISupportSearch. Selecting an item builds and loads an
 * ItemDetailViewModel before pushing the detail page, with isTapped guarding against a second
 * selection meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Torravio.Mobile.Demo.Models;
using Torravio.Mobile.Demo.Views;
using Xamarin.Essentials;
using Torravio.Mobile.Demo.Services;

namespace Torravio.Mobile.Demo.ViewModels
{
    public class ItemsViewModel : BaseViewModel, ISupportSearch
    {
        private Item _selectedItem;

        public ObservableCollection<Item> Items { get; }

        public ObservableCollection<Item> rawItems { get; }

        /// <summary>
        /// Distinct third words collected by SplitText.
        /// </summary>
        public List<string> znacka = new List<string>();
        public List<string> kategorie = new List<string>();
        public List<string> velikost = new List<string>();
        public List<string> sirka = new List<string>();
        public bool poprve = true;
        /// <summary>
        /// Static, so it is shared by every instance and kept for the life of the process.
        /// </summary>
        public static ObservableCollection<Item> Cart = new ObservableCollection<Item>();
        public Command LoadItemsCommand { get; }
        public Command AddItemCommand { get; }
        public Command<Item> ItemTapped { get; }
        public Command<string> SearchCommand { get; }
        public Command FilterCommand { get; }
        public Command CartCommand { get; }

        /// <summary>
        /// True while a selection is being loaded and pushed. OnAppearing also resets it.
        /// </summary>
        public bool isTapped;
        private bool pouzeSkladem;
        private bool viewpictures;
        private string filter;

        string uriaddress = string.Empty;
        public bool PouzeSkladem
        {
            get => pouzeSkladem;
            set
            {
                if (pouzeSkladem == value)
                    return;
                pouzeSkladem = value;
                OnPropertyChanged(nameof(PouzeSkladem));
                // The reload is fire-and-forget. The stock filter is applied in LoadItems after
                // the whole feed is fetched.
                _ = LoadItems(null, true);
            }
        }

        public bool ViewPictures
        {
            get => viewpictures;
            set
            {
                if (viewpictures == value)
                    return;
                viewpictures = value;
                // Only forwarded to the store. Pictures are requested on the next load, since no
                // reload starts here.
                if (DataStore is ProductDataStore productDataStore)
                    productDataStore.ShowPictures = value;
                OnPropertyChanged(nameof(ViewPictures));
            }
        }
        public string currentVersion { get; set; }

        public ItemsViewModel()
        {
            Title = "Torravio Feed";
            Items = new ObservableCollection<Item>();
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            ItemTapped = new Command<Item>(OnItemSelected);

            AddItemCommand = new Command(OnAddItem);
            SearchCommand = new Command<string>(Search);
            FilterCommand = new Command(OnFilterSelected);
            CartCommand = new Command(OnCartClicked);
            // Null if no "url" preference was ever saved, which differs from the initial empty
            // string, so the setter still raises a change.
            UriAddress = Preferences.Get("url", null);
        }

        Task ExecuteLoadItemsCommand() => LoadItems(null, true);

        public void SplitText(string text)
        {
            // Needs at least three space-separated words, otherwise words[2] throws. For example,
            // "a b c d" adds "c", and only once.
            string[] words = text.Split(' ');
            bool nalezeno = false;
            foreach (var item in znacka)
            {
                if (words[2] == item)
                {
                    nalezeno = true;
                    break;
                }
            }
            if (!nalezeno)
                znacka.Add(words[2]);
        }

        async Task LoadItems(string filter = null, bool refresh = false)
        {
            IsBusy = true;

            try
            {
                // With Filter "x" and no search text, the store gets "x ". With both null it gets
                // " ", which it sends as filter=%20.
                var items = await DataStore.GetItemsAsync(true, Filter + " " + filter);
                // Uses the raw stock before clamping, so both negative and zero amounts are
                // dropped.
                if (PouzeSkladem)
                    items = items.Where(x => x.AmountInStock > 0);
                Items.Clear();
                foreach (var item in items)
                {
                    // These are the store's own Item objects, so the clamp also changes what
                    // ItemDetailViewModel later reads through GetItemAsync.
                    if (item.AmountInStock < 0)
                        item.AmountInStock = 0;
                    Items.Add(item);
                }
                // On a request error the store shows its own alert and returns an empty list, so a
                // refresh load then shows this alert too.
                if (Items.Count == 0 && refresh)
                {
                    await Application.Current.MainPage.DisplayAlert("Oznámení:", "Nic nenalezeno!", "OK");
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Loads without refresh, so an empty list on appearing shows no alert. Clearing
        /// SelectedItem afterwards reaches OnItemSelected with null, which returns at once.
        /// </summary>
        public async void OnAppearing(string filter = null)
        {
            VersionTracking.Track();
            currentVersion = VersionTracking.CurrentVersion;
            isTapped = false;
            await LoadItems(filter);
            SelectedItem = null;
        }

        public string Filter
        {
            get => filter;
            set
            {
                // Blank input counts as no filter. Only clearing the filter reloads, and a
                // non-null value is used by the next load.
                if (string.IsNullOrWhiteSpace(value))
                    value = null;
                if (filter == value)
                    return;
                filter = value;
                OnPropertyChanged(nameof(Filter));
                if (value == null)
                    _ = LoadItems(null, true);
            }
        }

        public string UriAddress
        {
            get => uriaddress;
            set
            {
                if (uriaddress == value)
                    return;
                uriaddress = value;
                OnPropertyChanged(nameof(UriAddress));
            }
        }

        public Item SelectedItem
        {
            get => _selectedItem;
            set
            {
                // OnItemSelected runs on every set, including re-selecting the same item and
                // setting null.
                SetProperty(ref _selectedItem, value);
                OnItemSelected(value);
            }
        }

        async void OnAddItem(object obj)
        {
            await Shell.Current.GoToAsync(nameof(NewItemPage));
        }

        // When selectedItem changes in CollectionView, this event raising and navigate to ItemDetailPage with selectedItem
        async void OnItemSelected(Item item)
        {
            if (item == null) return;
            if (!isTapped)
            {
                // The detail data is loaded before the push. A selection that arrives meanwhile
                // takes the else branch, which only resets the flag.
                isTapped = true;
                ItemDetailViewModel itemDetailView = new ItemDetailViewModel();
                itemDetailView.ViewPictures = ViewPictures;
                await itemDetailView.LoadItemId(item.Oid);
                await Shell.Current.Navigation.PushAsync(new ItemDetailPage(itemDetailView, this));
                isTapped = false;
                poprve = false;
            }
            else
            {
                isTapped = false;
                poprve = false;
            }
        }

        public async void Search(string text)
        {
            await LoadItems(text, true);
        }

        public async void OnFilterSelected()
        {
            await Shell.Current.Navigation.PushAsync(new FilterView(this));
        }

        public async void OnCartClicked()
        {
            await Shell.Current.GoToAsync(nameof(CartView));
        }

    }
}
