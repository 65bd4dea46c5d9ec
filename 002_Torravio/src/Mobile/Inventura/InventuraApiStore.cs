/*
 * Loads a stock-taking's product catalogue, user lines, users and stock-takings from an HTTP API
 * and posts counted quantities back. The catalogue is fetched once into katalog, and
 * NactiInventuruAsync and dejprodukt read it without a null check, so NactiKatalogAsync must have
 * run first. Inventura joins the server rows with the catalogue into one row per product, each
 * holding one user line per box. Vyhledej then resolves scanner results through indexes built from
 * those rows, falling back to the catalogue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Torravio.Models;
using System.Net;
using Xamarin.Essentials;

namespace Torravio.Mobile.Inventura
{
    public class InventuraApiStore
    {
        /// <summary>
        /// Keyed by product Oid and null until NactiKatalogAsync succeeds; it is never refreshed,
        /// and ToDictionary throws if two products share an Oid.
        /// </summary>
        public Dictionary<int, produktInventury> katalog;
        HttpClient Client = new HttpClient();
        /// <summary>
        /// Used by Filter and SaveAsync, which the constructor limits to two seconds; Client keeps
        /// the library's default timeout for the large loads.
        /// </summary>
        HttpClient FastClient = new HttpClient();

        /// <summary>
        /// Set while a save request is pending; SaveAsync returns false without posting when it
        /// finds it set, and clears it on every exit path.
        /// </summary>
        bool issaving;

        public InventuraApiStore()
        {
            // The server is a device setting, like the user and the stock-taking below.
            var server = Preferences.Get("server", "https://inventory-api.example");
            Client.BaseAddress = new Uri(server);
            FastClient.BaseAddress = new Uri(server);
            FastClient.Timeout = new TimeSpan(0, 0, 2);
        }

        /// <summary>
        /// Fetches only when no catalogue is cached, so a later call with another stock-taking Oid
        /// keeps the first one; a failed request throws and leaves katalog null.
        /// </summary>
        public async Task NactiKatalogAsync(int inventura)
        {
            if (katalog == null)
            {
                var url = $"api/katalog?oid={inventura}";
                var response = await Client.GetStringAsync(url); //long timeout
                var kat = JsonConvert.DeserializeObject<produktInventury[]>(response);
                katalog = kat.ToDictionary(x => x.Oid);
            }            
        }

        /// <summary>
        /// Sends the Oid and escaped message as query parameters with no body, only when a
        /// catalogue is loaded; the response is not checked.
        /// </summary>
        public async Task ZapisKatalogAsync(int oid, string hlaska)
        {
            if (katalog != null)
            {
                var url = $"api/katalog?oid={oid}&hlaska={Uri.EscapeDataString(hlaska)}";
                await Client.PostAsync(url, null);
            }
        }

        public async Task<produktInventury> DejKatalogAsync(int inventura, int oid)
        {
            if (katalog == null)
                await NactiKatalogAsync(inventura);
            produktInventury k;
            if (katalog != null && katalog.TryGetValue(oid, out k))
                return k;

            return null;
        }

        public int uzivatelOid
        {
            get => Preferences.Get(nameof(uzivatelOid), 8);
            set => Preferences.Set(nameof(uzivatelOid), value);
        }

        public int inventuraOid
        {
            get => Preferences.Get(nameof(inventuraOid), 149240);
            set => Preferences.Set(nameof(inventuraOid), value);
        }

        /// <summary>
        /// Returns the product Oids the server matches for the text, or null both for a blank
        /// filter and when the request fails or passes the two-second timeout.
        /// </summary>
        public async Task<int[]> Filter(int inventura, string filter)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filter))
                    return null;
                var url = $"api/katalog?oid={inventura}&filter={Uri.EscapeDataString(filter)}";
                var response = await FastClient.GetStringAsync(url); //2-sekundový timeout
                var oids = JsonConvert.DeserializeObject<int[]>(response);

                return oids;
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// Posts the line's running total, not just the change: with Mnozstvi 5, Mnozstvi2 2 and
        /// delta 3 it sends 10, and on success Mnozstvi2 becomes 5, so a later delta of 1 sends 11.
        /// The Oid in the reply replaces the local one, so a line first posted with Oid 0 gets the
        /// server's Oid.
        /// </summary>
        public async Task<bool> SaveAsync(RadekInventuryUzivatele radek, double delta)
        {
            try
            {
                if (issaving)
                    return false;
                issaving = true;
                var u = new radekInventuryUzivatele
                {
                    Oid = radek.Oid,
                    ProduktOid = radek.ProduktOid,
                    KrabiceOid = radek.KrabiceOid,
                    Mnozstvi = radek.Mnozstvi + radek.Mnozstvi2 + delta,
                    UzivatelOid = uzivatelOid,
                    InventuraOid = radek.InventuraOid
                };
                var s = JsonConvert.SerializeObject(u);
                var content = new StringContent(s, Encoding.UTF8, "application/json");
                var response = await FastClient.PostAsync("api/inventura", content);
                if (response.StatusCode == HttpStatusCode.OK && response.Content != null)
                {
                    var os = await response.Content.ReadAsStringAsync();
                    var oid = JsonConvert.DeserializeObject<int>(os);
                    radek.Oid = oid;
                    radek.Mnozstvi2 += delta;
                    issaving = false;
                    return true;
                }
                issaving = false;
                return false;
            }
            catch (Exception)
            {
                // A request that fails or times out is a failed save. The flag is cleared, or
                // every later save would return false.
                issaving = false;
                return false;
            }
        }

        /// <summary>
        /// An Oid of zero or less returns null without a lookup; katalog must already be loaded.
        /// </summary>
        private produktInventury dejprodukt(int oid)
        {
            produktInventury p;
            if (oid > 0 && katalog.TryGetValue(oid, out p))
                return p;
            return null;
        }

        public async Task<vyhledanyProdukt> ScannerAsync(string barcode)
        {
            var url = $"api/scanner?oid={inventuraOid}&barcode={Uri.EscapeDataString(barcode)}";
            var response = await Client.GetStringAsync(url);
            var pr = JsonConvert.DeserializeObject<vyhledanyProdukt>(response);
            return pr;
        }

        /// <summary>
        /// Builds one row per catalogue product, sorted by product code, with the server's counts
        /// copied in and the user's lines attached; rows come only from katalog.Values.
        /// </summary>
        public async Task<Inventura> NactiInventuruAsync(int oid, bool predpis = true)
        {
            var url = $"api/inventura?oid={oid}&uzivatel={uzivatelOid}";
            var response = await Client.GetStringAsync(url); //long timeout

            var inv = JsonConvert.DeserializeObject<inventuraUzivatele>(response);
            // Every catalogue product starts as an unsaved row with Oid 0; PocetKrabic is 0 when
            // the product has no box list.
            var novyslovnik = katalog.Values.Select(x => new RadekInventury()
            {
                Oid = 0,
                ProduktOid = x.Oid,
                PocetKrabic = x.Krabice?.Count() ?? 0,
                produkt = x
            }).ToDictionary(x => x.ProduktOid);
            // User lines grouped per product; groups for products without a catalogue row are
            // built but never attached below.
            var mobil = inv.mobil.Select(x => new RadekInventuryUzivatele
            {
                Oid = x.Oid,
                InventuraOid = oid,
                ProduktOid = x.ProduktOid,
                Mnozstvi = x.Mnozstvi,
                KrabiceOid = x.KrabiceOid,
                produkt = this.dejprodukt(x.ProduktOid)
            }).GroupBy(x => x.ProduktOid).ToDictionary(x => x.Key, x => x.ToList());
            // Server rows fill in the Oid and both quantities of the matching product's row; a row
            // for a product not in the catalogue is skipped.
            foreach (var radek in inv.radky)
            {
                if (novyslovnik.TryGetValue(radek.ProduktOid, out var r))
                {
                    r.Oid = radek.Oid;
                    r.MnozstviEvidencni = radek.MnozstviEvidencni;
                    r.MnozstviSkutecne = radek.MnozstviSkutecne;
                }
            }
            var novadata = new Inventura()
            {
                Hlavicka = inv.inventura,
                Radky = new System.Collections.ObjectModel.ObservableCollection<RadekInventury>(novyslovnik.Values.OrderBy(x => x.produkt.Kod))
            };

            foreach (var radek in novadata.Radky)
            {
                if (radek.Radky == null)
                    radek.Radky = mobil.TryGetValue(radek.ProduktOid, out var x) ? x : new List<RadekInventuryUzivatele>();
                // Fills the gaps when the user lines don't match the boxes: one line per missing
                // box, or one line without a box when the product has none (null or empty Krabice).
                if (radek.Radky.Count != Math.Max(radek.produkt?.Krabice?.Count() ?? 1, 1))
                    if (radek.produkt?.Krabice?.Any() == true)
                    {
                        // Only boxes without a line get one: boxes A, B and C with a saved line
                        // for B gain lines for A and C.
                        foreach (var k in radek.produkt.Krabice)
                        {
                            if (!radek.Radky.Any(x => x.KrabiceOid == k.Oid))
                                radek.Radky.Add(new RadekInventuryUzivatele { InventuraOid = oid, ProduktOid = radek.ProduktOid, produkt = this.dejprodukt(radek.ProduktOid), KrabiceOid = k.Oid });
                        }
                    }
                    else
                    {
                        radek.Radky.Add(new RadekInventuryUzivatele { InventuraOid = oid, ProduktOid = radek.ProduktOid, produkt = this.dejprodukt(radek.ProduktOid) });
                    }
                // Lines are ordered by Poradi, then each is linked back to its product row, which
                // Vyhledej returns from a box match.
                radek.Radky = radek.Radky.OrderBy(x => x.Poradi).ToList();
                foreach (var r in radek.Radky)
                    r.Radek = radek;
            }
            return novadata;
        }

        public async Task<List<SettingsPage.Uzivatel>> GetUsersAsync()
        {
            var url = "api/inventura/getUsers";
            var response = await Client.GetStringAsync(url); //long timeout
            var users = JsonConvert.DeserializeObject<List<SettingsPage.Uzivatel>>(response);
            return users;
        }

        public async Task<List<InventuraUzivateleHlavicka>> GetStockTakingsAsync()
        {
            var url = "api/inventura/getStockTakings";
            var response = await Client.GetStringAsync(url); //long timeout
            var inventury = JsonConvert.DeserializeObject<List<InventuraUzivateleHlavicka>>(response);
            return inventury;
        }
    }

    /// <summary>
    /// One stock-taking in memory: its header and product rows, plus lookup indexes that Vyhledej
    /// builds on first use.
    /// </summary>
    public class Inventura
    {
        public inventuraUzivateleHlavicka Hlavicka { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<RadekInventury> Radky { get; set; }

        /// <summary>
        /// Vytvoří indexy pro inventuru - Oid produktu + Oid krabice -&gt; RadekInventuryUzivatele
        /// </summary>
        public void VytvorIndexy()
        {
            // Product index maps each product Oid to its first user line; box index covers only
            // lines with a positive KrabiceOid, and ToDictionary throws if a box Oid appears
            // twice.
            indexprodukty = Radky.ToDictionary(x => x.ProduktOid, x => x.Radky.FirstOrDefault());
            indexkrabice = Radky.SelectMany(x => x.Radky).Where(x => x.KrabiceOid > 0).ToDictionary(x => x.KrabiceOid);
        }


        /// <summary>
        /// Získá dané RadekInventury a RadekInventuryUzivatele podle vyhledání - nejdříve v katalogu inventuru, případně načte z API
        /// </summary>
        internal async Task<(RadekInventury radek, RadekInventuryUzivatele radekUzivatele)> Vyhledej(vyhledanyProdukt v, InventuraApiStore api)
        {
            // Indexes are built once; rows that this method appends later are not entered into
            // them.
            if (indexkrabice == null)
                VytvorIndexy();
            // A box match is tried first. On a product match the user line is null when the
            // product has more than one box, as the box is unknown; otherwise the first line is
            // returned.
            if (v.baleniOid > 0 && indexkrabice.TryGetValue(v.baleniOid, out var kr))
                return (kr.Radek, kr);
            else if (v.produktOid > 0 && indexprodukty.TryGetValue(v.produktOid, out var prod))
                return (prod.Radek, prod.produkt.Krabice?.Count() > 1 ? null : prod);
            else if (v.produktOid > 0 && api != null)
            {
                // Products with no row in this stock-taking are looked up in the catalogue and
                // appended as a new row; an unknown product gives (null, null).
                var p = await api.DejKatalogAsync(Hlavicka.Oid, v.produktOid);
                if (p == null)
                    return (null, null);
                var r = new RadekInventury { ProduktOid = v.produktOid, produkt = p };
                if (r.Radky == null)
                    r.Radky = new List<RadekInventuryUzivatele>();
                // With boxes, one line per box is created and the user line is null, even for a
                // single box; without boxes one boxless line is created and returned.
                if (r.produkt?.Krabice?.Any() == true)
                {
                    foreach (var k in r.produkt.Krabice)
                    {
                        if (!r.Radky.Any(x => x.KrabiceOid == k.Oid))
                            r.Radky.Add(new RadekInventuryUzivatele { InventuraOid = Hlavicka.Oid, ProduktOid = r.ProduktOid, produkt = p, KrabiceOid = k.Oid });
                    }
                    Radky.Add(r);
                    return (r, null);
                }
                else
                {
                    var radek = new RadekInventuryUzivatele { InventuraOid = Hlavicka.Oid, ProduktOid = r.ProduktOid, produkt = p };
                    r.Radky.Add(radek);
                    Radky.Add(r);
                    return (r, radek);
                }
            }
            return (null, null);
        }

        private Dictionary<int, RadekInventuryUzivatele> indexprodukty;

        private Dictionary<int, RadekInventuryUzivatele> indexkrabice;
    }

    /// <summary>
    /// Header for selection lists; Caption keeps the first 30 characters of Popis, so a
    /// 45-character Popis is cut to 30, and a null Popis leaves the caption ending in " - ".
    /// </summary>
    public class InventuraUzivateleHlavicka
    {
        public int Oid { get; set; }
        public string ThisString { get; set; }

        public DateTime Datum { get; set; }
        public string Popis { get; set; }

        [JsonIgnore]
        public string Caption => ThisString + " - " + Popis?.Substring(0, Math.Min(30, Popis.Length));
    }
}
