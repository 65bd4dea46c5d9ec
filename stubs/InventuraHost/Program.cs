// Stand-in for the Android head of the stock-taking app, doing what its MainActivity does: starts the
// Xamarin.Forms platform stand-in, registers the device stand-ins, stores the key=value arguments in
// Preferences as the device's saved settings (server, uzivatelOid, inventuraOid), creates the app's App
// and shows it. Each line on standard input is one scan; the shown page's text is printed after each change.
using Torravio.Mobile.Inventura;
using Torravio.Stubs.Forms;
using Torravio.Stubs.InventuraHost;
using Xamarin.Forms;

var devices = InventuraDevice.Start(args, Console.Out);
using var printer = FormsPlatform.PrintShownPage(devices.App);

while (Console.ReadLine() is { } line)
    if (!string.IsNullOrWhiteSpace(line))
        devices.Scanner.Scan(line.Trim());
Thread.Sleep(1000);

namespace Torravio.Stubs.InventuraHost
{
    public sealed record InventuraDevice(App App, StandInScanner Scanner, PrintedBeeper Beeper)
    {
        public static InventuraDevice Start(string[] args, TextWriter output)
        {
            FormsPlatform.Output = output;
            FormsPlatform.Init();
            FormsPlatform.SaveSettings(args);

            var scanner = new StandInScanner();
            var beeper = new PrintedBeeper(output);
            DependencyService.RegisterSingleton<IBarcodeReaderService>(scanner);
            DependencyService.RegisterSingleton<IBeeping>(beeper);
            DependencyService.RegisterSingleton<IKeyboard>(new PrintedKeyboard(output));

            var app = new App();
            FormsPlatform.Show(app);
            return new InventuraDevice(app, scanner, beeper);
        }
    }
}
