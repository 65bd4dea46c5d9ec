/*
 * Value type holding a barcode's raw text, its Code, and its type both as a BarcodeEnum value and
 * as a name.
 */
namespace Torravio.Mobile.Inventura
{
    public struct Barcode
    {
        public string CodeRaw { get; set; }
        public string Code { get; set; }
        public BarcodeEnum BarcodeType { get; set; }
        public string BarCodeTypeName { get; set; }
        public enum BarcodeEnum
        {
            EAN,
            QRCode,
            Another
        }
    }
}
