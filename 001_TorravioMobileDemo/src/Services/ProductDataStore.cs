/*
 * Keeps an in-memory list of Items and a list of per-warehouse stock rows, both filled from an
 * HTTP JSON API. pouzit must succeed first: it parses an https URL into the client's base address
 * and the name and subjekt query values. GetItemsAsync and ZustatekProduktu then send relative
 * requests against that base. The add, update, delete and get methods only touch the cached list,
 * which each GetItemsAsync call clears and refills. Feed and URL errors appear as an alert on the
 * current main page, and stock errors go to the console.
 */
using Torravio.Mobile.Demo.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Torravio.Mobile.Demo.Services
{
    public class ProductDataStore : IDataStore<Item>
    {
        /// <summary>
        /// GetItemsAsync returns this same instance, so callers hold the store's own Item objects,
        /// and a change to one is seen by GetItemAsync.
        /// </summary>
        readonly List<Item> items;
        readonly List<ZustatekFeeduProduktu> zustatky;

        /// <summary>
        /// Null until pouzit builds it, and reset to null when pouzit gets an unusable URL. A
        /// request made while it is null throws inside the request method's try and lands in its
        /// catch.
        /// </summary>
        public HttpClient Client;
        public ProductDataStore()
        {
            items = new List<Item>();
            zustatky = new List<ZustatekFeeduProduktu>();
        }

        public async Task<bool> AddItemAsync(Item item)
        {
            items.Add(item);
            return await Task.FromResult(true);
        }

        public async Task<bool> UpdateItemAsync(Item item)
        {
            // With no match, oldItem is null and Remove(null) changes nothing, so the item is
            // simply appended. In both cases it ends up last in the list.
            var oldItem = items.Where((Item arg) => arg.Oid == item.Oid).FirstOrDefault();
            items.Remove(oldItem);
            items.Add(item);

            return await Task.FromResult(true);
        }

        public async Task<bool> DeleteItemAsync(int id)
        {
            // An unknown id removes nothing, yet the result is still true.
            var oldItem = items.Where((Item arg) => arg.Oid == id).FirstOrDefault();
            items.Remove(oldItem);
            return await Task.FromResult(true);
        }

        public async Task<Item> GetItemAsync(int id)
        {
            // Returns null when the oid is not in the list last loaded by GetItemsAsync.
            return await Task.FromResult(items.FirstOrDefault(s => s.Oid == id));
        }
        /// <summary>
        /// Put into the query as bool.ToString() gives it, so the server receives True or False.
        /// </summary>
        public bool ShowPictures { get; set; }
        public string Subjekt { get; set; }
        public string EshopName { get; set; }
        public async Task<IEnumerable<Item>> GetItemsAsync(bool forceRefresh = false, string filter = null)
        {
            try
            {
                // Cleared before the request so a failed request returns an empty list rather than
                // the old one.
                items.Clear();

                // Only the filter is escaped. ItemsViewModel always passes Filter + " " + its
                // search text, so with both null the query still gets filter=%20.
                string url_dotazu = $"api/productfeed.json?name={EshopName}&pictures={ShowPictures}";
                if (Subjekt != null)
                    url_dotazu += $"&subjekt={Subjekt}";
                if (filter != null)
                    url_dotazu += $"&filter={Uri.EscapeDataString(filter)}";


                var json = await Client.GetStringAsync(url_dotazu);
                FeedProduktu feedProduktu = JsonConvert.DeserializeObject<FeedProduktu>(json);

                if (feedProduktu.items != null)
                {
                    foreach (var p in feedProduktu.items)
                    {
                        items.Add(
                            new Item
                            {
                                Oid = p.oid,
                                Text = p.name,
                                Description = p.name2,
                                Price = p.priceExclVAT,
                                AmountInStock = p.amount_in_stock,
                                ImageUrl = p.pictures.FirstOrDefault()?.url ?? "",
                                Dostupnost = p.availability_name,
                                Feed = p,
                                NewProduct = p.new_product,
                            });
                    }
                }
                return items;
            }
            catch (Exception e)
            {
                // The alert has only a Cancel button. After it, the cleared list is returned.
                await DisplayAlert("Upozornění", e.Message, "Cancel");
            }

            return items;
        }


        public async Task<List<ZustatekFeeduProduktu>> ZustatekProduktu(int oid)
        {
            try
            {
                // Same list instance on every call, cleared before the request so a failure
                // leaves it empty.
                zustatky.Clear();
                // The oid and EshopName are inserted unescaped. EshopName comes from the last
                // pouzit call.
                string url_dotazu = $"api/productFeed/zustatky?oid={oid}&eshop={EshopName}";

                var json = await Client.GetStringAsync(url_dotazu);

                ZustatekFeeduProduktu[] zustatekFeeduProdukts = JsonConvert.DeserializeObject<ZustatekFeeduProduktu[]>(json);
                // Json.NET returns null for a JSON null, and in that case the list stays empty.
                if (zustatekFeeduProdukts != null)
                {
                    foreach (var p in zustatekFeeduProdukts)
                    {
                        double kDispozici = p.KDispoziciMnozstvi;
                        // Warehouses with a negative available quantity are listed with 0.
                        if(kDispozici < 0)
                            kDispozici = 0;
                        // Copies each row into a new object so the clamped quantity is stored, not
                        // the deserialized value.
                        zustatky.Add(
                            new ZustatekFeeduProduktu
                            {
                                ProduktOid = p.ProduktOid,
                                SkladOid = p.SkladOid,
                                SkladNazev = p.SkladNazev,
                                ZustatekMnozstvi = p.ZustatekMnozstvi,
                                KDispoziciMnozstvi = kDispozici
                            });
                    }
                }
                return zustatky;
            }
            catch (Exception e)
            {
                // Errors are only logged, and the list is returned as it stands, which is empty if
                // the request itself failed.
                Console.WriteLine(e);
            }

            return zustatky;
        }

        /// <summary>
        /// The disposal at the end runs only for a null or non-https URL, or after an exception. A
        /// valid https URL returns early with a new client.
        /// </summary>
        public async Task pouzit(string url)
        {
            try
            {
                // A client without a base address is kept and may be overwritten below without
                // being disposed.
                if (Client?.BaseAddress != null)
                {
                    Client.Dispose();
                    Client = null;
                }
                if (url?.ToLower().StartsWith("https://")??false)
                {
                    url = url.Substring("https://".Length);
                    // After the scheme is removed, "host/x?name=a&subjekt=7" splits into "host"
                    // and "x?name=a&subjekt=7". The base address then becomes the host, and the
                    // pairs come from the part after the last "?".
                    var parts = url.Split('/');
                    // A host of zero or one character skips setup. The method still returns, with
                    // Client null if it had a base address before.
                    if ((parts?.FirstOrDefault()?.Length ?? 0) > 1)
                    {
                        // With no "?", the whole last path segment is parsed as parameters. For a
                        // bare host, that segment is the host itself.
                        var paramsString = parts?.LastOrDefault()?.Split('?')?.LastOrDefault();
                        var paramsParts = paramsString?.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                        // Both values are reset so that a key missing from the new URL does not
                        // keep the value from the previous URL.
                        EshopName = null;
                        Subjekt = null;
                        foreach (var p in paramsParts ?? new string[0])
                        {
                            // Values are kept as they appear in the URL, without URL-decoding, and
                            // are later inserted unescaped into request queries.
                            if (p.StartsWith("name="))
                                EshopName = p.Replace("name=", "");
                            if (p.StartsWith("subjekt="))
                                Subjekt = p.Replace("subjekt=", "");
                        }
                        Client = new HttpClient();
                        Client.BaseAddress = new Uri("https://" + (parts?.FirstOrDefault()));
                        // Sent with every request made by this client.
                        Client.DefaultRequestHeaders.Add("signal", "torravio");
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                await DisplayAlert("Upozornění", e.Message, "Cancel");
            }
            if (Client != null)
            {
                Client.Dispose();
                Client = null;
            }
        }

        /// <summary>
        /// Returns a completed task when there is no application or main page, so callers can
        /// always await it.
        /// </summary>
        private Task DisplayAlert(string title, string message, string cancel)
        {
            return Application.Current?.MainPage?.DisplayAlert(title, message, cancel) ?? Task.CompletedTask;
        }
    }
}
