/*
 * Holds display state for one product's detail page. LoadItemId looks up the Item already cached
 * in the data store and copies its fields into bindable properties, each of which raises change
 * notification through SetProperty. It then fixes up the image URL and fetches per-warehouse stock
 * into Sklady. ItemsViewModel calls LoadItemId before pushing the page, so the page opens with the
 * values filled in. JenSkladem forwards each change to the page's ClearChildren.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torravio.Mobile.Demo.Models;
using Xamarin.Forms;
using Torravio.Mobile.Demo.Services;
using Newtonsoft.Json;
using Torravio.Mobile.Demo.Views;

namespace Torravio.Mobile.Demo.ViewModels
{
    /// <summary>
    /// Shell can set ItemId from a navigation query parameter of the same name, but the setter only
    /// stores it and loads nothing.
    /// </summary>
    [QueryProperty(nameof(ItemId), nameof(ItemId))]
    public class ItemDetailViewModel : BaseViewModel
    {
        /// <summary>
        /// Null until assigned. Until then, JenSkladem changes are only stored.
        /// </summary>
        public ItemDetailPage itemDetailPage { get; set; }
        /// <summary>
        /// Set from the looked-up item's Oid, whereas ItemId is set to the argument before the
        /// lookup.
        /// </summary>
        public int Id { get; set; }

        private int itemId;
        private string text;
        private string description;
        private string dostupnost;
        private double amountinstock;
        private decimal price;
        private ProductFeedItem feed;
        private bool newproduct;
        private int pocetkusuvkosiku;
        private bool jenskladem;
        /// <summary>
        /// This placeholder literal is also compared in LoadItemId, so both must stay the same.
        /// </summary>
        private string imageurl = "no_image_icon.jpg";
        private bool viewpictures = true;

        /// <summary>
        /// The setter raises no notification, so LoadItemId raises it by hand after replacing the
        /// list.
        /// </summary>
        public List<ZustatekFeeduProduktu> Sklady { get; set; } = new List<ZustatekFeeduProduktu>();

        public List<string> picker = new List<string>();

        public string Text
        {
            get => text;
            set => SetProperty(ref text, value);
        }

        public string Dostupnost
        {
            get => dostupnost;
            set => SetProperty(ref dostupnost, value);
        }

        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }

        public string ImageUrl
        {
            get => imageurl;
            set => SetProperty(ref imageurl, value);
        }

        public double PocetNaSklade
        {
            get => amountinstock;
            set => SetProperty(ref amountinstock, value);
        }

        public bool NewProduct
        {
            get => newproduct;
            set => SetProperty(ref newproduct, value);
        }

        public decimal Price
        {
            get => price;
            set => SetProperty(ref price, value);
        }

        public ProductFeedItem Feed
        {
            get => feed;
            set => SetProperty(ref feed, value);
        }

        public int ItemId
        {
            get
            {
                return itemId;
            }
            set
            {
                itemId = value;
            }
        }
        public int PocetKusuVKosiku
        {
            get => pocetkusuvkosiku;
            set => SetProperty(ref pocetkusuvkosiku, value);
        }
        public bool ViewPictures
        {
            get => viewpictures;
            set => SetProperty(ref viewpictures, value);
        }

        /// <summary>
        /// ClearChildren runs on every set, even when the value is unchanged and SetProperty
        /// returns false.
        /// </summary>
        public bool JenSkladem
        {
            get => jenskladem;
            set
            {
                SetProperty(ref jenskladem, value);
                itemDetailPage?.ClearChildren(jenskladem);
            }
        }

        public async Task LoadItemId(int itemId)
        {
            try
            {
                // This only affects later feed requests, since GetItemAsync reads the cached list.
                if (DataStore is ProductDataStore productDataStore)
                    productDataStore.ShowPictures = ViewPictures;
                ItemId = itemId;
                // A null result makes the next line throw. The empty catch swallows that, and the
                // earlier property values stay in place.
                var item = await DataStore.GetItemAsync(itemId);
                Id = item.Oid;
                Text = item.Text;
                Feed = item.Feed;
                Description = item.Description;
                NewProduct = item.NewProduct;
                Dostupnost = item.Dostupnost;
                if (string.IsNullOrWhiteSpace(item.ImageUrl))
                    ImageUrl = "no_image_icon.jpg";
                else ImageUrl = item.ImageUrl;
                if (ImageUrl != "no_image_icon.jpg" &&
                    ImageUrl.Substring(0, 5) != "https")
                {
                    ImageUrl = "https" + ImageUrl.Substring(4);
                }
                PocetNaSklade = item.AmountInStock;
                Price = item.Price;
                // After the first load, Sklady is the store's own list instance, which the store
                // clears again on its next ZustatekProduktu call.
                Sklady.Clear();
                Sklady = await DataStore.ZustatekProduktu(itemId);
                // The assignment above raises no event, so the notification is queued on the UI
                // thread for the stock list binding.
                Device.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(Sklady));
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
