/*
 * Contract with Hide and Show methods for a keyboard.
 */
namespace Torravio.Mobile.Inventura
{
    public interface IKeyboard
    {
        void Hide();
        void Show();
    }
}
