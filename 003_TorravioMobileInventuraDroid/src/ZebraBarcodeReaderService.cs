/*
 * Connects the Zebra scanner to the app through DataWedge broadcasts. The assembly attribute
 * registers the service with DependencyService. Its constructor sends the profile configuration
 * and registers the service as a receiver for ScanAction. OnReceive turns each scan intent into a
 * Barcode and raises BarcodeRead. Pause and Resume broadcast the scanner plugin commands.
 */
using Android.App;
using Android.Content;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(Torravio.Mobile.Inventura.Droid.ZebraBarcodeReaderService))]

namespace Torravio.Mobile.Inventura.Droid
{
    /// <summary>
    /// Scans of the Zebra scanner through DataWedge: the app's profile sends each scan as a broadcast
    /// with ScanAction, which raises BarcodeRead. Pause and Resume suspend and resume the scanner.
    /// </summary>
    public class ZebraBarcodeReaderService : BroadcastReceiver, IBarcodeReaderService
    {
        public const string ScanAction = "cz.torravio.inventura.SCAN";
        const string DataWedgeAction = "com.symbol.datawedge.api.ACTION";
        const string ProfileName = "TorravioInventura";

        /// <summary>
        /// This event is raised on the receiver's callback, once per scan that carries a data
        /// string.
        /// </summary>
        public event BarcodeReadDelegate BarcodeRead;

        public ZebraBarcodeReaderService()
        {
            var context = Application.Context;
            CreateProfile(context);
            // The filter has to match the intent action and category that DataWedge broadcasts, or
            // OnReceive never fires.
            var filter = new IntentFilter(ScanAction);
            filter.AddCategory(Intent.CategoryDefault);
            // The receiver is registered on the application context, so it keeps receiving scans
            // for as long as the process runs and is not tied to a single activity.
            context.RegisterReceiver(this, filter);
        }

        public override void OnReceive(Context context, Intent intent)
        {
            var raw = intent.GetStringExtra("com.symbol.datawedge.data_string");
            // Intents without scan data are ignored, and no event is raised for them.
            if (raw == null)
                return;
            // DataWedge names the symbology as LABEL-TYPE-EAN13, LABEL-TYPE-QRCODE and the like.
            var typeName = (intent.GetStringExtra("com.symbol.datawedge.label_type") ?? string.Empty).Replace("LABEL-TYPE-", string.Empty);
            // Examples: LABEL-TYPE-EAN13 becomes EAN13, which starts with EAN, so the type is EAN.
            // QRCODE maps to QRCode. Anything else, such as CODE128, maps to Another. Code is the
            // trimmed text, and CodeRaw keeps it unchanged.
            BarcodeRead?.Invoke(new Barcode
            {
                CodeRaw = raw,
                Code = raw.Trim(),
                BarCodeTypeName = typeName,
                BarcodeType = typeName.StartsWith("EAN") ? Barcode.BarcodeEnum.EAN
                    : typeName == "QRCODE" ? Barcode.BarcodeEnum.QRCode
                    : Barcode.BarcodeEnum.Another,
            });
        }

        public void Pause() => SendScannerPlugin("SUSPEND_PLUGIN");

        public void Resume() => SendScannerPlugin("RESUME_PLUGIN");

        /// <summary>
        /// This is a one-way broadcast: nothing is received back, so the code cannot tell whether
        /// the scanner actually paused or resumed.
        /// </summary>
        void SendScannerPlugin(string command)
        {
            var intent = new Intent(DataWedgeAction);
            intent.PutExtra("com.symbol.datawedge.api.SCANNER_INPUT_PLUGIN", command);
            Application.Context.SendBroadcast(intent);
        }

        /// <summary>
        /// Creates (or updates) the DataWedge profile of this app: barcode input on, keystroke output
        /// off, intent output as a broadcast with ScanAction.
        /// </summary>
        static void CreateProfile(Context context)
        {
            var app = new Bundle();
            app.PutString("PACKAGE_NAME", context.PackageName);
            // The wildcard activity list ties the profile to every activity of this package.
            app.PutStringArray("ACTIVITY_LIST", new[] { "*" });

            var barcode = new Bundle();
            barcode.PutString("PLUGIN_NAME", "BARCODE");
            barcode.PutBundle("PARAM_LIST", new Bundle());

            var keystroke = new Bundle();
            keystroke.PutString("PLUGIN_NAME", "KEYSTROKE");
            var keystrokeParams = new Bundle();
            keystrokeParams.PutString("keystroke_output_enabled", "false");
            keystroke.PutBundle("PARAM_LIST", keystrokeParams);

            var output = new Bundle();
            output.PutString("PLUGIN_NAME", "INTENT");
            var outputParams = new Bundle();
            outputParams.PutString("intent_output_enabled", "true");
            outputParams.PutString("intent_action", ScanAction);
            outputParams.PutString("intent_delivery", "2"); // broadcast
            output.PutBundle("PARAM_LIST", outputParams);

            var config = new Bundle();
            config.PutString("PROFILE_NAME", ProfileName);
            config.PutString("PROFILE_ENABLED", "true");
            // CREATE_IF_NOT_EXIST creates the profile when it is missing. The barcode, keystroke
            // and intent plugins are sent together in PLUGIN_CONFIG.
            config.PutString("CONFIG_MODE", "CREATE_IF_NOT_EXIST");
            config.PutParcelableArray("APP_LIST", new IParcelable[] { app });
            config.PutParcelableArrayList("PLUGIN_CONFIG", new System.Collections.Generic.List<IParcelable> { barcode, keystroke, output });

            var intent = new Intent(DataWedgeAction);
            intent.PutExtra("com.symbol.datawedge.api.SET_CONFIG", config);
            context.SendBroadcast(intent);
        }
    }
}
