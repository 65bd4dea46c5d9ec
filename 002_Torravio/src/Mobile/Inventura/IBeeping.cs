/*
 * Contract with a single Beep method taking an int number and a warning flag.
 */
namespace Torravio.Mobile.Inventura
{
    public interface IBeeping
    {
        void Beep(int number, bool warning);
    }
}
