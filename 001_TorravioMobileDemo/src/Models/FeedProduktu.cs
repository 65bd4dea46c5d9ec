/*
 * Describes the product feed JSON that ProductDataStore reads with Json.NET. A FeedProduktu header
 * carries the feed's metadata and a list of ProductFeedItem records. Each record carries
 * parameters, pictures and category names. Property names match the JSON keys as written, so
 * renaming a property changes which key it binds to.
 */
using System;
using System.Collections.Generic;

namespace Torravio.Mobile.Demo.Models
{
    public class FeedProduktu
    {
        public string subjekt { get; set; }
        public DateTime created { get; set; }
        public DateTime updated { get; set; }
        public DateTime? onlyItemsChangedAfter { get; set; }
        public string filter { get; set; }
        public string feedName { get; set; }
        public int itemsCount { get; set; }

        /// <summary>
        /// Null when the JSON has no items key or sets it to null, which is why GetItemsAsync
        /// checks it before looping.
        /// </summary>
        public IList<ProductFeedItem> items { get; set; }
    }

    public class ProductFeedItem
    {
        public int oid { get; set; }
        public int? parentOid { get; set; }
        public Guid oguid { get; set; }
        public string external_id { get; set; }
        public string name { get; set; }
        public string name2 { get; set; }
        public string code { get; set; }
        public string supplier_code { get; set; }
        public string ean { get; set; }
        public string description { get; set; }
        public string annotation { get; set; }
        public double amount_in_stock { get; set; }
        public double? availability_in_days { get; set; }
        public double? availability_in_days_min { get; set; }
        public double? availability_in_days_max { get; set; }
        public string availability_name { get; set; }
        public string unit { get; set; }
        public decimal? recommendedRetailPriceInclVAT { get; set; }
        public decimal? recommendedRetailPriceExclVAT { get; set; }
        /// <summary>
        /// GetItemsAsync copies priceExclVAT, not this VAT-inclusive price, into Item.Price.
        /// </summary>
        public decimal priceInclVAT { get; set; }
        public decimal priceExclVAT { get; set; }
        public string currency { get; set; }
        public double vatRate { get; set; }
        public bool in_action { get; set; }
        public bool on_sale { get; set; }
        public bool recommended { get; set; }
        public bool new_product { get; set; }
        public DateTime last_update { get; set; }
        public bool inactive { get; set; }
        public string type { get; set; }
        
        /// <summary>
        /// These get-only lists are created here and filled in place by Json.NET. They are
        /// therefore never null, even when the JSON omits the key, and GetItemsAsync can call
        /// pictures.FirstOrDefault() without a check.
        /// </summary>
        public List<parameterFeedItem> parameters { get; } = new List<parameterFeedItem>();
        public List<pictureFeedItem> pictures { get; } = new List<pictureFeedItem>();
        public List<string> categories { get; } = new List<string>();
    }

    public class parameterFeedItem
    {
        public int par_oid { get; set; }
        public string par_name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// GetItemsAsync takes the first picture in list order and does not sort by order.
    /// </summary>
    public class pictureFeedItem
    {
       public string url { get; set; }
       public int order { get; set; }
    }
}
