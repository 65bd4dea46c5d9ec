/*
 * Holds named string constants, each one private-use Unicode character, for showing glyphs from an
 * icon font.
 */
namespace Torravio.Mobile.Demo.Helpers
{
    public class IconFont
    {
        public const string Cog = "\uF013";
        public const string Barcode = "\uF02A";
        public const string Qrcode = "\uF029";
        public const string Wrench = "\uF0AD";
        public const string Filter = "\uF0B0";
        public const string Search = "\uF002";
        public const string SyncAlt = "\uF2F1";
    }
}
