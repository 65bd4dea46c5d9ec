/*
 * Sets up the application. It initializes the DevExpress chart, collection view, editor,
 * navigation and popup components, registers InventuraApiStore with the dependency service, loads
 * the XAML, and then shows MainPage inside a navigation stack.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torravio.Mobile.Inventura
{
    public partial class App : Application

    {
        public App()
        {
            DevExpress.XamarinForms.Charts.Initializer.Init();
            DevExpress.XamarinForms.CollectionView.Initializer.Init();
            DevExpress.XamarinForms.Editors.Initializer.Init();
            DevExpress.XamarinForms.Navigation.Initializer.Init();
            DevExpress.XamarinForms.Popup.Initializer.Init();

            // This runs before MainPage is constructed, so a lookup of InventuraApiStore from that
            // page's constructor finds the registration.
            DependencyService.Register<InventuraApiStore>();

            InitializeComponent();

            MainPage = new NavigationPage(new MainPage());
        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
