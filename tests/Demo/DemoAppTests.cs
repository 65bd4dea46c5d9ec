using DevExpress.XamarinForms.CollectionView;
using DevExpress.XamarinForms.Popup;
using Torravio.Mobile.Demo.Models;
using Torravio.Mobile.Demo.Services;
using Torravio.Mobile.Demo.ViewModels;
using Torravio.Mobile.Demo.Views;
using Torravio.Stubs.DemoHost;
using Torravio.Stubs.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static Torravio.Tests.Ui;

namespace Torravio.Tests.Demo;

/// <summary>The product feed app as its host starts it, with the device's saved settings.</summary>
[Collection("Forms")]
public class DemoAppTests
{
    /// <summary>
    /// StartWithFeed expects this address to list items 201, 202 and 203. It uses https because a
    /// plain http address leaves the store without a client.
    /// </summary>
    private static string FeedUrl => StubServer.HttpsUrl + "api/productfeed.json?name=pneu";

    private Torravio.Mobile.Demo.App _app = null!;

    /// <summary>
    /// Everything is cleared before DemoDevice.Start because the app reads the saved settings while
    /// it starts. Without clearing the cart, items from an earlier test would still be in it.
    /// </summary>
    private void Start(params string[] settings)
    {
        Preferences.Clear();
        FormsPlatform.Alerts.Clear();
        ItemsViewModel.Cart.Clear();
        _app = DemoDevice.Start(settings, TextWriter.Null);
    }

    private Page Shown => FormsPlatform.ShownPage(_app);
    /// <summary>
    /// Goes through Shell item, section and content, then uses IShellContentController to get the
    /// page the content created. The cast throws if that page is not ItemsPage.
    /// </summary>
    private ItemsPage Items => (ItemsPage)((IShellContentController)((Shell)_app.MainPage).CurrentItem.CurrentItem.CurrentItem).Page;
    private ItemsViewModel Model => (ItemsViewModel)Items.BindingContext;
    private DXPopup Settings => Items.FindByName<DXPopup>("popup");
    private ProductDataStore Store => (ProductDataStore)DependencyService.Get<IDataStore<Item>>();
    /// <summary>
    /// The oids are returned in display order, so SequenceEqual checks both the filtering and the
    /// order.
    /// </summary>
    private int[] Listed => Items.FindByName<DXCollectionView>("ItemsListView").VisibleItems.Cast<Item>().Select(i => i.Oid).ToArray();

    private void StartWithFeed()
    {
        Start("url=" + FeedUrl);
        WaitUntil(() => Listed.SequenceEqual([201, 202, 203]), "the feed");
    }

    private Button PopupButton(string text) => Descendants(Settings).OfType<Button>().Single(b => b.Text == text);

    /// <summary>
    /// Activate runs the toolbar item as a tap would. Single throws if the text matches no item or
    /// more than one.
    /// </summary>
    private static void Toolbar(Page page, string text) =>
        ((IMenuItemController)page.ToolbarItems.Single(t => t.Text == text)).Activate();

    [Fact]
    public void FirstStartWithoutAnAddressOpensTheSettings()
    {
        Start();

        // With no saved address, the settings popup opens at once and nothing is loaded.
        Assert.True(Settings.IsOpen);
        Assert.Empty(Listed);
    }

    [Fact]
    public void TypedHttpsAddressIsAppliedAndSavedAndKonecKeepsOnlyPictures()
    {
        Start();
        Items.FindByName<Entry>("entryUrl").Text = FeedUrl;
        Click(PopupButton("Použít"));

        WaitUntil(() => Listed.Length == 3, "the feed");
        Assert.False(Settings.IsOpen);
        Assert.Equal(FeedUrl, Preferences.Get("url", null));

        Toolbar(Items, "Nastavení");
        Model.ViewPictures = false;
        // "Konec" closes the popup without saving this other address, but it does save the
        // pictures switch, as the assertion below checks.
        Items.FindByName<Entry>("entryUrl").Text = "https://jinde.example/api/productfeed.json?name=x";
        Click(PopupButton("Konec"));
        Assert.Equal((FeedUrl, false), (Preferences.Get("url", null), Preferences.Get("pictures", true)));
    }

    [Fact]
    public void NonHttpsAddressLeavesNoClient()
    {
        Start();
        // A plain http address is still saved and a reload still runs, so the wait is on IsBusy
        // and the saved URL; no client is created, so nothing is listed.
        Items.FindByName<Entry>("entryUrl").Text = StubServer.Url + "api/productfeed.json?name=pneu";
        Click(PopupButton("Použít"));

        WaitUntil(() => !Model.IsBusy && Preferences.Get("url", null) != null, "the reload");
        Assert.Null(Store.Client);
        Assert.Empty(Listed);
    }

    [Fact]
    public void SavedAddressWithAnUpperCaseSchemeLoadsTheFeed()
    {
        // The scheme check must ignore case, or this saved address would leave the list empty.
        Start("url=" + FeedUrl.Replace("https://", "HTTPS://"));

        WaitUntil(() => Listed.Length == 3, "the feed");
    }

    [Fact]
    public void QrScanSetsTheAddress()
    {
        Start();
        ((IButtonController)Items.FindByName<ImageButton>("databaseBarcodeButton")).SendClicked();
        WaitUntil(() => Shown is ScanPage, "the scan page");

        DemoDevice.Camera(_app, FeedUrl);

        WaitUntil(() => Listed.Length == 3, "the feed");
        Assert.IsType<ItemsPage>(Shown);
        Assert.Equal(FeedUrl, Preferences.Get("url", null));
    }

    [Fact]
    public void ListRefreshesAndFiltersByStockAndText()
    {
        StartWithFeed();
        Toolbar(Items, "Refresh");
        WaitUntil(() => !Model.IsBusy && Listed.Length == 3, "the refresh");
        // Item 202 has no stock, which is why PouzeSkladem leaves only 201. The search "Nokian"
        // matches only 202.
        Assert.Equal(0, Items.FindByName<DXCollectionView>("ItemsListView").VisibleItems.Cast<Item>().Single(i => i.Oid == 202).AmountInStock);

        Model.PouzeSkladem = true;
        WaitUntil(() => Listed.SequenceEqual([201]), "the items in stock");
        Model.PouzeSkladem = false;
        WaitUntil(() => Listed.Length == 3, "all items");

        Model.SearchCommand.Execute("Nokian");
        WaitUntil(() => Listed.SequenceEqual([202]), "the search");
    }

    [Fact]
    public void FilterPageChoicesComeBackAsFilter1EvenAfterADetail()
    {
        StartWithFeed();
        // Opening and leaving a detail first checks that filter choices still come back after
        // another navigation. PopAsync is not awaited; WaitUntil polls for the list instead.
        Tap(Items.FindByName<DXCollectionView>("ItemsListView").Children[0]);
        WaitUntil(() => Shown is ItemDetailPage, "the detail");
        _ = Shell.Current.Navigation.PopAsync();
        WaitUntil(() => Shown is ItemsPage, "the list");

        Toolbar(Items, "Filter");
        var filter = Assert.IsType<FilterView>(Shown);
        filter.FindByName<Picker>("PickerZnacka").SelectedIndex = 1;
        filter.FindByName<Picker>("PickerSir").SelectedIndex = 5;

        Click(filter.FindByName<Button>("hledat"));

        // The picked brand and width come back joined as "Pirelli&205", and the reload with that
        // filter lists only item 201.
        WaitUntil(() => Shown is ItemsPage && Items.Filter1 == "Pirelli&205", "filter1");
        WaitUntil(() => Listed.SequenceEqual([201]), "the filtered feed");
    }

    [Fact]
    public void EmptyResultShowsNicNenalezeno()
    {
        StartWithFeed();

        // No item of the feed matches "Michelin", so the app shows an alert instead of an empty
        // list.
        Model.SearchCommand.Execute("Michelin");

        WaitUntil(() => FormsPlatform.Alerts.Contains("Oznámení:: Nic nenalezeno!"), "the alert");
    }

    [Fact]
    public void TappedItemShowsItsWarehousesAndAddsToTheCart()
    {
        StartWithFeed();
        Tap(Items.FindByName<DXCollectionView>("ItemsListView").Children[0]);

        WaitUntil(() => Shown is ItemDetailPage, "the detail");
        var detail = (ItemDetailPage)Shown;
        // The warehouses are read again on each call because switching JenSkladem rebuilds the
        // views. Ostrava drops out because it has no stock.
        string[] Warehouses() => Descendants(detail).OfType<SkladovyZustatekView>()
            .Select(v => ((ZustatekFeeduProduktu)v.BindingContext).SkladNazev).ToArray();
        Assert.Equal(["Praha", "Brno", "Ostrava"], Warehouses());
        ((ItemDetailViewModel)detail.BindingContext).JenSkladem = true;
        Assert.Equal(["Praha", "Brno"], Warehouses());

        // The cart is static and Start empties it, so after one addition it holds only item 201.
        Toolbar(detail, "Do košíku");
        WaitUntil(() => FormsPlatform.Alerts.Contains("Oznámení:: Přidáno do košíku."), "the cart alert");
        Toolbar(detail, "Košík");
        WaitUntil(() => Shown is CartView, "the cart");
        Assert.Equal(201, Assert.Single(((CartView)Shown).FindByName<DXCollectionView>("CartListView").VisibleItems.Cast<Item>()).Oid);
    }
}
