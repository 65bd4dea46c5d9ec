using DevExpress.XamarinForms.CollectionView;
using DevExpress.XamarinForms.Editors;
using DevExpress.XamarinForms.Popup;
using Torravio.Mobile.Inventura;
using Torravio.Stubs.Forms;
using Torravio.Stubs.InventuraHost;
using Torravio.Stubs.Servers;
using Xamarin.Forms;
using Xunit;
using static Torravio.Tests.Ui;

namespace Torravio.Tests.Inventura;

/// <summary>The stock-taking app as its host starts it, with the device's saved settings pointing at the stand-in API.</summary>
[Collection("Forms")]
public class InventuraAppTests
{
    private readonly InventuraDevice _device;
    private readonly MainPage _page;

    /// <summary>
    /// xUnit uses this constructor for each test; the private one lets a test start the app with
    /// another stock-taking.
    /// </summary>
    public InventuraAppTests() : this("inventuraOid=149240")
    {
    }

    private InventuraAppTests(string stockTaking)
    {
        FormsPlatform.Alerts.Clear();
        // The app starts with these saved settings. Its MainPage is a NavigationPage whose root is
        // the page under test.
        _device = InventuraDevice.Start(["server=" + StubServer.Url, "uzivatelOid=8", stockTaking], TextWriter.Null);
        _page = (MainPage)((NavigationPage)_device.App.MainPage).RootPage;
    }

    private DXCollectionView Rows => _page.FindByName<DXCollectionView>("radky");
    private DXPopup Popup => _page.FindByName<DXPopup>("popup");

    /// <summary>
    /// The count list holds RadekInventury and the catalogue holds produktInventury, so one helper
    /// serves both views by mapping each item to its product oid.
    /// </summary>
    private int[] VisibleProducts(DXCollectionView view) =>
        view.VisibleItems.Select(item => item is RadekInventury row ? row.ProduktOid : ((Torravio.Models.produktInventury)item).Oid).ToArray();

    /// <summary>
    /// The count is loaded once Inventura is set, the page is not busy and the list shows exactly
    /// the rows flagged Ukazovat.
    /// </summary>
    private void WaitLoaded() =>
        WaitUntil(() => _page.Inventura != null && !_page.IsBusy && VisibleProducts(Rows).SequenceEqual(RowsToShow), "the count");

    /// <summary>Does what saves a count and waits for its beep, which sounds once the app may save again.</summary>
    private void Saving(Action action)
    {
        // The count is taken before the action, so a beep from an earlier save does not end the
        // wait.
        var beeps = _device.Beeper.Beeps.Count;
        action();
        WaitUntil(() => _device.Beeper.Beeps.Count > beeps, "the save's beep");
    }

    /// <summary>
    /// Each + or − is saved as its own line, so the saved count is the sum of the lines for this
    /// stock-taking, user, product and box. Box 0 is what the catalogue test checks for a product
    /// counted without a box.
    /// </summary>
    private static double Saved(int produktOid, int krabiceOid) =>
        InventoryService.Data.UserLines.Where(l => l.InventuraOid == 149240 && l.UzivatelOid == 8 && l.ProduktOid == produktOid && l.KrabiceOid == krabiceOid)
            .Sum(l => l.Mnozstvi);

    private RadekInventury Row(int produktOid) => _page.Inventura.Radky.Single(r => r.ProduktOid == produktOid);

    /// <summary>The + or − button of a box line in the open popup.</summary>
    private SimpleButton BoxButton(int krabiceOid, string text)
    {
        // Single throws unless exactly one line of the popup belongs to that box.
        var box = _page.FindByName<DXCollectionView>("krabice").Children
            .Single(view => ((RadekInventuryUzivatele)view.BindingContext).KrabiceOid == krabiceOid);
        return Descendants(box).OfType<SimpleButton>().Single(b => b.Text == text);
    }

    /// <summary>The rows to show: the stock-taking's own and those counted by this or an earlier test.</summary>
    private int[] RowsToShow => _page.Inventura.Radky.Where(r => r.Ukazovat).Select(r => r.ProduktOid).ToArray();

    [Fact]
    public void LoadsTheCatalogueAndTheCountShowingTheRowsToShow()
    {
        WaitLoaded();

        // Product 104 belongs to the other stock-taking, 149300, so it is not among this count's
        // rows. The catalogue holds four products, and product 102 has one line with a quantity of
        // 4.
        Assert.Contains(101, RowsToShow);
        Assert.DoesNotContain(104, RowsToShow);
        Assert.Equal(4, _page.Katalog.Count());
        Assert.Equal(4, Row(102).Radky.Single().Mnozstvi);
    }

    [Fact]
    public void ScanningABoxOpensItsRowAndPopupAndSavesOne()
    {
        WaitLoaded();
        var before = Saved(101, 9012);

        // This code belongs to box 9012 of product 101. One scan saves 1 to that box, opens the
        // popup with that row and box selected, and gives the normal beep.
        Saving(() => _device.Scanner.Scan("8590000090122"));

        Assert.Equal(before + 1, Saved(101, 9012));
        Assert.True(Popup.IsOpen);
        Assert.Same(Row(101), Rows.SelectedItem);
        Assert.Equal(9012, ((RadekInventuryUzivatele)_page.FindByName<DXCollectionView>("krabice").SelectedItem).KrabiceOid);
        Assert.Equal((1, false), _device.Beeper.Beeps.Last());
    }

    [Fact]
    public void ScannedCodeWithAPlusFindsItsProduct()
    {
        WaitLoaded();

        // A code containing '+' still resolves to product 103.
        Saving(() => _device.Scanner.Scan("POD+6"));

        Assert.Equal(103, _page.Radek?.ProduktOid);
        Assert.Equal((1, false), _device.Beeper.Beeps.Last());
    }

    [Fact]
    public void UnknownCodeGivesTheWarningBeep()
    {
        WaitLoaded();

        // Saving is not used here because an unknown code saves nothing; the only sign of it is
        // the warning beep, and the popup stays closed.
        _device.Scanner.Scan("0000000");

        WaitUntil(() => _device.Beeper.Beeps.Contains((1, true)), "the warning beep");
        Assert.False(Popup.IsOpen);
    }

    [Fact]
    public void TappedRowSavesPlusAndMinusDeltaPerBoxAndOkFoldsTheCounts()
    {
        WaitLoaded();
        var rowView = Rows.Children.Single(view => ((RadekInventury)view.BindingContext).ProduktOid == 101);
        Tap(rowView);
        Assert.True(Popup.IsOpen);
        // The amount 3 is the step: each + saves +3 and each − saves −3, so after +, −, + the
        // saved total is three above where it started.
        Descendants(Popup).OfType<NumericEdit>().Single().Value = 3;
        var before = Saved(101, 9011);

        Saving(() => Click(BoxButton(9011, "+")));
        Assert.Equal(before + 3, Saved(101, 9011));
        Saving(() => Click(BoxButton(9011, "-")));
        Assert.Equal(before, Saved(101, 9011));
        Saving(() => Click(BoxButton(9011, "+")));
        Assert.Equal(before + 3, Saved(101, 9011));

        var box = Row(101).Radky.Single(r => r.KrabiceOid == 9011);
        var counted = box.Mnozstvi;
        // OK adds the popup's net +3 to the box's Mnozstvi and leaves Mnozstvi2 at zero. That is
        // why counted is read before the click.
        Click(_page.FindByName<Button>("ok"));
        Assert.False(Popup.IsOpen);
        Assert.Equal((counted + 3, 0d), (box.Mnozstvi, box.Mnozstvi2));
    }

    [Fact]
    public void RowSearchFiltersByTheServersMatches()
    {
        WaitLoaded();
        var search = _page.FindByName<SearchBar>("searchbar");

        // The matches come from the server. An empty search brings back exactly the rows to show.
        Search(search, "matice");
        WaitUntil(() => VisibleProducts(Rows).SequenceEqual([102]), "one match");
        Search(search, "nic takoveho");
        WaitUntil(() => Rows.VisibleItems.Length == 0, "no match");
        Search(search, "");
        WaitUntil(() => VisibleProducts(Rows).SequenceEqual(RowsToShow), "the rows to show");
    }

    [Fact]
    public void CatalogueSearchAddsAProductThatTheCountLacksAndItsCountIsReloaded()
    {
        WaitLoaded();
        var catalogue = _page.FindByName<DXCollectionView>("katalog");
        // The "Katalog" button opens the catalogue popup. Tapping the single match saves 1 for
        // product 103 with box 0, closes the popup and makes 103 the open row.
        Click(Descendants(_page).OfType<SimpleButton>().Single(b => b.Text == "Katalog"));
        Assert.True(_page.FindByName<DXPopup>("hledani").IsOpen);
        var before = Saved(103, 0);

        Search(_page.FindByName<SearchBar>("searchkatalog"), "podložka");
        WaitUntil(() => VisibleProducts(catalogue).SequenceEqual([103]), "the catalogue match");
        Saving(() => Tap(catalogue.Children.Single()));

        Assert.Equal(before + 1, Saved(103, 0));
        Assert.False(_page.FindByName<DXPopup>("hledani").IsOpen);
        Assert.Equal(103, _page.Radek.ProduktOid);

        var saved = _page.Radek.Radky.Single();
        // A new app instance reads the count from the server again. It must load the line with the
        // same Oid the first app holds and with the summed saved quantity.
        var reloaded = new InventuraAppTests();
        reloaded.WaitLoaded();
        var line = reloaded.Row(103).Radky.Single();
        Assert.Equal((saved.Oid, Saved(103, 0)), (line.Oid, line.Mnozstvi));
    }

    [Fact]
    public void ErrorReportOfTheOpenProductReachesTheServer()
    {
        WaitLoaded();
        Tap(Rows.Children.First());
        // PromptAnswer supplies the text the user would type. The first row is product 102, so the
        // report is filed for 102.
        FormsPlatform.PromptAnswer = (_, _) => "chybný ean";

        Click(Descendants(Popup).OfType<Button>().Single(b => b.Text == "Up."));

        WaitUntil(() => InventoryService.Reports.Contains((102, "chybný ean")), "the report");
    }

    [Fact]
    public void SettingsListTheServersChoicesAndTheChosenStockTakingIsLoaded()
    {
        WaitLoaded();
        ((IMenuItemController)_page.ToolbarItems.Single()).Activate();
        var navigation = (NavigationPage)_device.App.MainPage;
        var settings = Assert.IsType<SettingsPage>(navigation.CurrentPage);
        var stockTakings = settings.FindByName<ComboBoxEdit>("cbInventura");
        // The choices come from the server: two stock-takings and three users. Choosing 149300
        // saves the preference at once.
        WaitUntil(() => stockTakings.ItemsSource?.Cast<object>().Count() == 2, "the stock-takings");
        Assert.Equal(["Alfova", "Epsilova", "Gamova"], settings.FindByName<ComboBoxEdit>("cbUzivatel").ItemsSource.Cast<SettingsPage.Uzivatel>().Select(u => u.Name));

        stockTakings.SelectedItem = stockTakings.ItemsSource.Cast<InventuraUzivateleHlavicka>().Single(s => s.Oid == 149300);
        Assert.Equal(149300, Xamarin.Essentials.Preferences.Get("inventuraOid", 0));
        navigation.PopAsync().Wait();

        // After going back, the page loads the other count, which shows only product 104. The
        // catalogue still equals the store's cached catalogue.
        WaitUntil(() => _page.Inventura?.Hlavicka.Oid == 149300 && VisibleProducts(Rows).SequenceEqual([104]), "the other count");
        Assert.Equal(DependencyService.Get<InventuraApiStore>().katalog.Values, _page.Katalog);
    }

    [Fact]
    public void LineOfABoxTheProductNoLongerHasStillOpens()
    {
        var other = new InventuraAppTests("inventuraOid=149300");
        other.WaitLoaded();

        Tap(other.Rows.Children.Single());

        Assert.True(other.Popup.IsOpen);
        Assert.Equal("/1", other.Row(104).Radky.Single().Poradi);
    }

    [Fact]
    public void ServerErrorIsShownAsChyba()
    {
        // Loading stock-taking 999 fails on the server, and the error shows as an alert starting
        // with "Chyba: ".
        var failed = new InventuraAppTests("inventuraOid=999");

        WaitUntil(() => FormsPlatform.Alerts.Any(a => a.StartsWith("Chyba: ")), "the error alert");

        // Both searches run after the failed load; neither may throw, and the count list stays
        // empty.
        Search(failed._page.FindByName<SearchBar>("searchbar"), "matice");
        Search(failed._page.FindByName<SearchBar>("searchkatalog"), "matice");
        WaitUntil(() => failed.Rows.VisibleItems.Length == 0, "no rows");
    }
}
