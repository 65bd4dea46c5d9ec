/*
 * Bindable row model that raises PropertyChanged when Delta changes or when one of its user lines
 * in Radky asks it to refresh Color. Ukazovat, KlicovaSlova and Color are computed on every read,
 * so they notify only when something calls OnPropertyChanged for them.
 */
using Torravio.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Torravio.Mobile.Inventura
{
    public class RadekInventury : INotifyPropertyChanged
    {


        public int Oid { get; set; }


        public double MnozstviEvidencni { get; set; }
        public double MnozstviSkutecne { get; set; }

        /// <summary>
        /// Starts at 1. The setter returns early on an equal value, so a repeated assignment raises
        /// no event.
        /// </summary>
        double delta = 1;
        public double Delta
        {
            get => delta;
            set
            {
                if (delta == value) return;
                delta = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True when MnozstviEvidencni is positive or any line has a nonzero Mnozstvi, negative
        /// included. A null Radky gives false.
        /// </summary>
        public bool Ukazovat => MnozstviEvidencni > 0 || (Radky?.Any(x => x.Mnozstvi != 0) ?? false);


        public int ProduktOid { get; set; }
        public int PocetKrabic { get; set; }

        public int LokaceOid { get; set; }
        public int SerieOid { get; set; }

        public produktInventury produkt { get; set; }

        public List<RadekInventuryUzivatele> Radky { get; set; }

        /// <summary>
        /// string.Join turns null text fields into empty strings, but a null produkt throws
        /// NullReferenceException.
        /// </summary>
        public string KlicovaSlova => string.Join(" ", produkt.Nazev, produkt.Text1, produkt.Text2, produkt.KodDodavatele, produkt.Kod);

        /// <summary>
        /// Green once any user line has a positive Mnozstvi or Mnozstvi2. Zero or negative counts,
        /// or a null Radky, leave it red. User lines raise "Color" here when they change.
        /// </summary>
        public Color Color => Radky?.Any(x => x.Mnozstvi > 0 || x.Mnozstvi2 > 0) == true ? Color.Green : Color.Red;


        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
