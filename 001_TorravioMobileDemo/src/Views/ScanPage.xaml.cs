/*
 * Modal barcode-scanning page that stops scanning on a read, closes itself on the main thread and
 * passes the decoded text to the constructor's callback; the button closes it without a result.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;

namespace Torravio.Mobile.Demo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanPage : ContentPage
    {
        Action<string> scanned;
       public ScanPage(Action<string> scanned)
        {
            InitializeComponent();
            this.scanned = scanned;
        }

        public bool noRefreshView;

        async void Button_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        void scanView_OnScanResult(ZXing.Result result)
        {
            // Turning scanning off first stops further reads from reaching this handler while the
            // page closes.
            scanView.IsScanning = false;
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PopModalAsync();
                // The callback runs only after the page has been popped.
                scanned?.Invoke(result.Text);
            });
        }
    }
}
