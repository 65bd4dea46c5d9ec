/*
 * Shapes of the JSON the inventory API returns and accepts, which Newtonsoft maps onto these
 * properties by name.
 */
using System;
using System.Collections.Generic;

namespace Torravio.Models
{
    /// <summary>
    /// Reply to api/inventura: the header, the server's rows and the lines users have entered;
    /// NactiInventuruAsync merges all three with the catalogue.
    /// </summary>
    public class inventuraUzivatele
    {
        public inventuraUzivateleHlavicka inventura { get; set; }
        public IEnumerable<radekInventury> radky { get; set; }
        public IEnumerable<radekInventuryUzivatele> mobil { get; set; }
    }

    public class inventuraUzivateleHlavicka
    {
        public int Oid { get; set; }
        public string ThisString { get; set; }
        public DateTime Datum { get; set; }
        public string Popis { get; set; }
    }

    public class radekInventury
    {
        public int Oid { get; set; }
        public double MnozstviEvidencni { get; set; }
        public double MnozstviSkutecne { get; set; }
        public int ProduktOid { get; set; }
        public int PocetKrabic { get; set; }

        public int LokaceOid { get; set; }

        public int SerieOid { get; set; }
    }

    /// <summary>
    /// One user's count for a product or one of its boxes; SaveAsync posts this shape with Mnozstvi
    /// holding the running total.
    /// </summary>
    public class radekInventuryUzivatele
    {
        public int Oid { get; set; }
        public int InventuraOid { get; set; }

        public int UzivatelOid { get; set; }
        public double MnozstviEvidencni { get; set; }
        public double Mnozstvi { get; set; }
        public int ProduktOid { get; set; }
        public int KrabiceOid { get; set; }

        public int LokaceOid { get; set; }

        public int SerieOid { get; set; }
    }

    /// <summary>
    /// Catalogue entry keyed by Oid; a null or empty Krabice both mean the product is counted
    /// without boxes.
    /// </summary>
    public class produktInventury
    {
        public int Oid { get; set; }
        public string Kod { get; set; }
        public string EAN { get; set; }
        public string Nazev { get; set; }
        public string Nazev2 { get; set; }
        public string KodDodavatele { get; set; }
        public double MnozstviSkladem { get; set; }
        public string Text1 { get; set; }
        public string Text2 { get; set; }
        public string ObrazekUrl { get; set; }

        public IEnumerable<krabiceInventury> Krabice { get; set; }

    }
    /// <summary>
    /// Oid is what user lines store in KrabiceOid and what a scanned baleniOid is matched against.
    /// </summary>
    public class krabiceInventury
    {
        public int Oid { get; set; }
        public int produktOid { get; set; }
        public string Nazev { get; set; }
        public string EAN { get; set; }
        public int Poradi { get; set; }
    }
}
