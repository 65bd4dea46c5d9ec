/*
 * Result of a barcode lookup; Vyhledej matches a positive baleniOid first, then produktOid.
 */
namespace Torravio.Models
{
    public class vyhledanyProdukt
    {
        public string kod { get; set; }
        public int produktOid { get; set; }
        public int serieOid { get; set; }
        public int baleniOid { get; set; }
        public bool jeViceKodu { get; set; }
    }

}
