/*
 * Code-behind of the new-item page: builds its XAML and binds it to a fresh NewItemViewModel.
 */
using Xamarin.Forms;
using Torravio.Mobile.Demo.ViewModels;

namespace Torravio.Mobile.Demo.Views
{
    public partial class NewItemPage : ContentPage
    {
        public NewItemPage()
        {
            InitializeComponent();
            BindingContext = new NewItemViewModel();
        }
    }
}
