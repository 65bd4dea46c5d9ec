/*
 * Contract for a barcode reader service: a BarcodeRead event plus Pause and Resume.
 */
namespace Torravio.Mobile.Inventura
{
    public delegate void BarcodeReadDelegate(Barcode barcode);
    public interface IBarcodeReaderService
    {
        event BarcodeReadDelegate BarcodeRead;
        void Pause();
        void Resume();
    }
}
