/*
 * A flattened product used by the list and detail views. GetItemsAsync builds it from a
 * ProductFeedItem and keeps the source record in Feed, but leaves PocetKusuVKosiku and Picker
 * unset.
 */
using System.Collections.Generic;

namespace Torravio.Mobile.Demo.Models
{
    public class Item
    {
        public int Oid { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public double AmountInStock { get; set; }
        public decimal Price { get; set; }
        public string ImageUrl { get; set; }
        public string Dostupnost { get; set; }
        public bool NewProduct { get; set; }
        public int PocetKusuVKosiku {get;set;}
        public ProductFeedItem Feed { get; set; }
        public List<string> Picker;
    }
}
