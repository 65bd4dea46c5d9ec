using Xamarin.Forms;

namespace Torravio.Mobile.Demo.Views
{
    /// <summary>
    /// One warehouse row of ItemDetailPage; its BindingContext is a ZustatekFeeduProduktu.
    /// </summary>
    public partial class SkladovyZustatekView : ContentView
    {
        public SkladovyZustatekView()
        {
            InitializeComponent();
        }
    }
}
