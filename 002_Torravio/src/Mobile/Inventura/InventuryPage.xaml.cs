/*
 * Code-behind for a XAML page compiled at build time; its constructor only loads the markup
 * through InitializeComponent.
 */
using Torravio.Models;
using DevExpress.XamarinForms.CollectionView;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torravio.Mobile.Inventura
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InventuryPage : ContentPage
    {
        public InventuryPage()
        {
            InitializeComponent();
        }
    }
}
