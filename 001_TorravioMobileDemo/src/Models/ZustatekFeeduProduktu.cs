/*
 * Stock of one product in one warehouse. ProductDataStore lowers a negative KDispoziciMnozstvi to
 * zero when it copies rows.
 */
namespace Torravio.Mobile.Demo.Models
{
    public class ZustatekFeeduProduktu
    {
        public int ProduktOid { get; set; }
        public int SkladOid { get; set; }
        public string SkladNazev { get; set; }
        public double ZustatekMnozstvi { get; set; }
        public double KDispoziciMnozstvi { get; set; }
    }
}
