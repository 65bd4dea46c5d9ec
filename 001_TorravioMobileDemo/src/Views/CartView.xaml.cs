using Xamarin.Forms;
using Torravio.Mobile.Demo.ViewModels;

namespace Torravio.Mobile.Demo.Views
{
    public partial class CartView : ContentPage
    {
        public CartView()
        {
            InitializeComponent();
            // The cart is static on ItemsViewModel and shared by every page.
            CartListView.ItemsSource = ItemsViewModel.Cart;
        }
    }
}
