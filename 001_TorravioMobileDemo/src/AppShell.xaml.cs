/*
 * Builds the shell from XAML and registers the new-item and cart pages as routes, so they can be
 * pushed by name.
 */
using Xamarin.Forms;
using Torravio.Mobile.Demo.Views;

namespace Torravio.Mobile.Demo
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
            // Pages reached by GoToAsync(nameof(...)).
            Routing.RegisterRoute(nameof(NewItemPage), typeof(NewItemPage));
            Routing.RegisterRoute(nameof(CartView), typeof(CartView));
        }
    }
}
