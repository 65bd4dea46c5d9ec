/*
 * Shows one product's details and lists its stock rows as SkladovyZustatekView children of stack,
 * one per Sklady entry of the view model. When JenSkladem is set, only entries with
 * ZustatekMnozstvi above zero are listed. The constructor builds the first set of rows, and
 * ClearChildren rebuilds them. AddToCart copies the view model's fields into a new Item in the
 * static ItemsViewModel.Cart, and Cart_Clicked opens CartView through Shell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

using Xamarin.Forms;

using Torravio.Mobile.Demo.ViewModels;
using Torravio.Mobile.Demo.Models;

namespace Torravio.Mobile.Demo.Views
{
    public partial class ItemDetailPage : ContentPage
    {
        ItemDetailViewModel _viewmodel;
        ItemsViewModel _itemsModel;
        /// <summary>
        /// Reads the static cart shared by every page, so it is true once any page has added an
        /// item.
        /// </summary>
        public bool ZboziJeVKosiku => ItemsViewModel.Cart.Count > 0;


        /// <summary>
        /// Replaces only the stock rows; any other children of stack keep their place.
        /// </summary>
        public void ClearChildren(bool JenSkladem)
        {
            List<int> indexes = new List<int>();

            for (int i = 0; i < stack.Children.Count; i++)
            {
                if(stack.Children[i] is SkladovyZustatekView)
                {
                    indexes.Add(i);
                }
            }

            // Indexes were collected in ascending order and are removed from the end, so each
            // removal leaves the indexes still to be removed in place; for rows at 1 and 3,
            // removing 1 first would shift the row at 3 down to 2.
            for (int i = indexes.Count - 1; i >= 0; i--)
            {
                stack.Children.RemoveAt(indexes[i]);
            }

            if (_viewmodel.Sklady.Count > 0)
            {
                foreach (ZustatekFeeduProduktu d in _viewmodel.Sklady)
                {
                    if (!JenSkladem)
                    {
                        stack.Children.Add(new SkladovyZustatekView { BindingContext = d });
                    }
                    else if (d.ZustatekMnozstvi > 0)
                    {
                        stack.Children.Add(new SkladovyZustatekView { BindingContext = d });
                    }
                }
            }

            DetailView.ForceLayout();
        }

        public ItemDetailPage(ItemDetailViewModel model, ItemsViewModel itemsModel)
        {
            InitializeComponent();

            // Assigned before the loop below, which reads _viewmodel.Sklady.
            BindingContext = _viewmodel = model;

            _itemsModel = itemsModel;

            // The filter starts from the list page's PouzeSkladem setting.
            model.JenSkladem = _itemsModel.PouzeSkladem;

            model.itemDetailPage = this;

            foreach (ZustatekFeeduProduktu d in _viewmodel.Sklady)
            {
                if (!model.JenSkladem)
                {
                    stack.Children.Add(new SkladovyZustatekView { BindingContext = d });
                }
                else if (d.ZustatekMnozstvi > 0)
                {
                    stack.Children.Add(new SkladovyZustatekView { BindingContext = d });

                }
            }

        }

        private void _viewmodel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ItemDetailViewModel.Sklady))
            {
                // After a five-second delay on the main thread, appends a row for each entry and
                // leaves existing rows in place.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Task.Delay(5000);

                    if (_viewmodel.Sklady.Count > 0)
                    {

                        foreach (ZustatekFeeduProduktu d in _viewmodel.Sklady)
                        {
                            stack.Children.Add(new SkladovyZustatekView { BindingContext = d });
                        }
                    }

                });
            }
        }

        public async void AddToCart(object sender, EventArgs e)
        {
            Item item = new Item();
            item.Oid = _viewmodel.ItemId;
            item.Text = _viewmodel.Text;
            item.Description = _viewmodel.Description;
            item.AmountInStock = _viewmodel.PocetNaSklade;
            item.Price = _viewmodel.Price;
            item.ImageUrl = _viewmodel.ImageUrl;
            item.Dostupnost = _viewmodel.Dostupnost;
            item.NewProduct = _viewmodel.NewProduct;
            // Each call adds a separate Item with a quantity of 1, so adding the same product
            // twice gives two cart entries.
            item.PocetKusuVKosiku = 1;
            item.Picker = _viewmodel.picker;

            ItemsViewModel.Cart.Add(item);
            await Application.Current.MainPage.DisplayAlert("Oznámení:", "Přidáno do košíku.", "OK");
        }

        async void Cart_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync(nameof(CartView));
        }
    }
}
