// Stand-ins for the devices of the Zebra scanner that runs the stock-taking app: the scanner (a scan is
// handed in as text), the beeper and the on-screen keyboard (both print what they do).
using Torravio.Mobile.Inventura;

namespace Torravio.Stubs.InventuraHost;

public sealed class StandInScanner : IBarcodeReaderService
{
    private bool _paused;

    public event BarcodeReadDelegate? BarcodeRead;

    public void Pause() => _paused = true;
    public void Resume() => _paused = false;

    /// <summary>One scan of the code; EAN-8 and EAN-13 read as EAN, other codes as another type.</summary>
    public void Scan(string code)
    {
        if (_paused) return;
        var ean = code.Length is 8 or 13 && code.All(char.IsDigit);
        BarcodeRead?.Invoke(new Barcode
        {
            Code = code,
            CodeRaw = code,
            BarcodeType = ean ? Barcode.BarcodeEnum.EAN : Barcode.BarcodeEnum.Another,
            BarCodeTypeName = ean ? "EAN" : "Another",
        });
    }
}

public sealed class PrintedBeeper(TextWriter output) : IBeeping
{
    public List<(int Number, bool Warning)> Beeps { get; } = new();

    public void Beep(int number, bool warning)
    {
        lock (Beeps) Beeps.Add((number, warning));
        output.WriteLine($"[beep] {number}x {(warning ? "warning" : "ok")}");
    }
}

public sealed class PrintedKeyboard(TextWriter output) : IKeyboard
{
    public void Hide() => output.WriteLine("[keyboard] hidden");
    public void Show() => output.WriteLine("[keyboard] shown");
}
