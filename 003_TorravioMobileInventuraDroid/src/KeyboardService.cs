/*
 * Hides the Android soft keyboard through the IKeyboard dependency, using the context stored by
 * Init. Show does nothing.
 */
using Android.Content;
using Android.Views;
using Android.Views.InputMethods;

[assembly: Xamarin.Forms.Dependency(typeof(Torravio.Mobile.Inventura.Droid.KeyboardService))]

namespace Torravio.Mobile.Inventura.Droid
{
    public class KeyboardService : IKeyboard
    {
        private static Context _context;

        public static void Init(Context context)
        {
            _context = context;
        }

        public void Hide()
        {
            // Init must run before Hide, because _context is null until then. Hiding only proceeds
            // when the stored context is an Activity.
            if (_context.GetSystemService(Context.InputMethodService) is InputMethodManager inputMethodManager && _context is Android.App.Activity activity)
            {
                var token = activity.CurrentFocus?.WindowToken;
                inputMethodManager.HideSoftInputFromWindow(token, HideSoftInputFlags.None);

                // Clearing focus from the decor view means no view stays focused once the keyboard
                // is hidden.
                activity.Window.DecorView.ClearFocus();
            }
        }

        public void Show()
        {

        }
    }
}
