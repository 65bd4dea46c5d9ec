/*
 * A SearchBar subclass that adds nothing; its constructor only calls the base.
 */
using Xamarin.Forms;

namespace Torravio.Mobile.Inventura
{
    public class CustomSearchBar : SearchBar
    {
        public CustomSearchBar() : base()
        {
        }
    }
}
