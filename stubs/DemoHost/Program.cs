// Stand-in for the Android head of the product feed app, doing what its MainActivity does: starts the
// Xamarin.Forms platform stand-in, stores the key=value arguments in Preferences as the device's saved
// settings (url, pictures), creates the app's App and shows it. Each line on standard input is what the
// camera sees while the QR scan page is open; the shown page's text is printed after each change.
using Torravio.Mobile.Demo;
using Torravio.Stubs.DemoHost;
using Torravio.Stubs.Forms;

var app = DemoDevice.Start(args, Console.Out);
using var printer = FormsPlatform.PrintShownPage(app);

while (Console.ReadLine() is { } line)
    if (!string.IsNullOrWhiteSpace(line))
        DemoDevice.Camera(app, line.Trim());
Thread.Sleep(1000);

namespace Torravio.Stubs.DemoHost
{
    public static class DemoDevice
    {
        public static App Start(string[] args, TextWriter output)
        {
            FormsPlatform.Output = output;
            FormsPlatform.Init();
            FormsPlatform.SaveSettings(args);

            var app = new App();
            FormsPlatform.Show(app);
            return app;
        }

        /// <summary>The camera sees this text, on the scanner view of the shown page if there is one.</summary>
        public static void Camera(Xamarin.Forms.Application app, string text)
        {
            var page = FormsPlatform.ShownPage(app);
            foreach (var view in FormsPlatform.Descendants(page).OfType<ZXing.Net.Mobile.Forms.ZXingScannerView>())
                view.See(text);
        }
    }
}
