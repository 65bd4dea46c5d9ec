/*
 * Plays an Android tone through the IBeeping dependency, picking a warning or normal tone and
 * stretching its length by the requested count.
 */
using Android.Media;

[assembly: Xamarin.Forms.Dependency(typeof(Torravio.Mobile.Inventura.Droid.BeepingService))]

namespace Torravio.Mobile.Inventura.Droid
{
    public class BeepingService : IBeeping
    {
        static ToneGenerator toneGenerator = new ToneGenerator(Android.Media.Stream.Notification, 100);
        public void Beep(int number, bool warning)
        {
            try
            {
                var sound = warning ? Android.Media.Tone.CdmaReorder : Android.Media.Tone.CdmaAlertCallGuard;
                var time = warning ? 500 : 250;

                // The length scales with the count: three warning beeps give 3 × 500 = 1500 ms of
                // one continuous tone. Any exception is swallowed, so Beep never throws to the
                // caller.
                toneGenerator.StartTone(sound, number * time);
            }
            catch { }
        }
    }
}
