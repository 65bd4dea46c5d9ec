/*
 * User line that points back to its parent RadekInventury through Radek. Changing Mnozstvi or
 * Mnozstvi2 raises its own event and then has Radek raise Color. Poradi, EAN and krabice are
 * derived from produkt and KrabiceOid on each read, where a KrabiceOid of zero means no box.
 */
using Torravio.Models;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Torravio.Mobile.Inventura
{
    public class RadekInventuryUzivatele : INotifyPropertyChanged
    {
        public RadekInventury Radek { get; set; }
        public int InventuraOid { get; set; }
        
        public int Oid { get; set; }

        public double MnozstviEvidencni { get; set; }


        double mnozstvi = 0;
        public double Mnozstvi
        {
            get => mnozstvi;
            set
            {
                if (mnozstvi == value) return;
                mnozstvi = value;
                OnPropertyChanged();
                // Color on the parent is computed and has no notifying setter, so without this
                // call its binding would keep the old colour. The call is skipped when Radek is
                // null.
                Radek?.OnPropertyChanged("Color");
            }
        }
        

        double mnozstvi2=0;
        public double Mnozstvi2
        {
            get => mnozstvi2;
            set
            {
                if (mnozstvi2 == value) return;
                mnozstvi2 = value;
                OnPropertyChanged();
                Radek?.OnPropertyChanged("Color");
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int ProduktOid { get; set; }
        public int KrabiceOid { get; set; }

        public int LokaceOid { get; set; }
        public int SerieOid { get; set; }

        /// <summary>
        /// "1/1" when there is no box. Otherwise the box order over the product's box count, e.g.
        /// box 2 of 3 gives "2/3". A missing box list counts as 1, and a box that is not found
        /// leaves its order empty.
        /// </summary>
        public string Poradi
        {
            get
            {
                if (KrabiceOid == 0)
                    return "1/1";
                else
                    return $"{krabice?.Poradi}/{produkt?.Krabice?.Count() ?? 1}";
            }
        }

        /// <summary>
        /// With no box, the product's EAN is returned. With a box that is not found, or with a null
        /// produkt, the result is null.
        /// </summary>
        public string EAN
        {
            get
            {
                if (KrabiceOid == 0)
                    return produkt?.EAN;
                else
                    return krabice?.EAN;
            }
        }

        public bool Scanner { get; set; }


        public produktInventury produkt { get; set; }
        /// <summary>
        /// Scans produkt's box list on every read and takes the first box with a matching Oid. It
        /// gives null when produkt, the list or a match is missing.
        /// </summary>
        public krabiceInventury krabice => produkt?.Krabice?.FirstOrDefault(x => x.Oid == KrabiceOid);


    }
}
