/*
 * Starts the shared Forms app: initializes the chart, collection, editor, navigation and popup
 * control libraries, registers the product store with DependencyService, loads the XAML resources
 * and shows the shell.
 */
using Xamarin.Forms;
using Torravio.Mobile.Demo.Models;
using Torravio.Mobile.Demo.Services;

namespace Torravio.Mobile.Demo
{
    public partial class App : Application
    {
        public App()
        {
            // These initializers run before InitializeComponent so that XAML using these controls
            // can load.
            DevExpress.XamarinForms.Charts.Initializer.Init();
            DevExpress.XamarinForms.CollectionView.Initializer.Init();
            DevExpress.XamarinForms.Editors.Initializer.Init();
            DevExpress.XamarinForms.Navigation.Initializer.Init();
            DevExpress.XamarinForms.Popup.Initializer.Init();

            // Registered before MainPage is built, so view models can resolve the store.
            DependencyService.Register<IDataStore<Item>, ProductDataStore>();

            InitializeComponent();

            MainPage = new AppShell();
        }
    }
}
