/*
 * Controls the DataWedge scanning service through broadcast intents and turns the scans it sends
 * back into the OnReadBarCode event. Init enables the service and registers a ScanReceiver for
 * scan, notification and result broadcasts. It then creates a named profile, configures it and
 * switches to it. The profile is bound to this app's package and sends each scan as an intent with
 * ScanReceiver.IntentAction. ScanReceiver calls BarCodeRead for each such intent, which raises the
 * event. Close undoes the receiver registration that Init makes on the same context.
 */
using Android.Content;
using Android.OS;
using FENDANIA.Client.Core.BarCode;

namespace FENDANIA.WMS.Client.Droid.BarCode
{
    public class BarCodeReader : IBarCodeReader
    {
        /// <summary>
        /// One profile name is used for creation, for every SET_CONFIG bundle and for the switch
        /// command, so all of these steps act on the same profile.
        /// </summary>
        private static readonly string PROFILE_NAME = "FENDANIA WMS";
        private static readonly string ACTION_DATAWEDGE_FROM_6_2 = "com.symbol.datawedge.api.ACTION";
        private static readonly string EXTRA_CREATE_PROFILE = "com.symbol.datawedge.api.CREATE_PROFILE";
        private static readonly string EXTRA_ENABLE_DATAWEDGE = "com.symbol.datawedge.api.ENABLE_DATAWEDGE";
        private static readonly string EXTRA_SWITCH_TO_PROFILE = "com.symbol.datawedge.api.SWITCH_TO_PROFILE";
        private static readonly string EXTRA_SET_CONFIG = "com.symbol.datawedge.api.SET_CONFIG";
        private readonly ScanReceiver scanReceiver;
        private readonly Context appContext;

        /// <summary>
        /// This is static so callers can check for the DataWedge package before they build a
        /// reader.
        /// </summary>
        public static bool Available => IsAppInstalled("com.symbol.datawedge");

        public BarCodeReader(Context context)
        {
            // The receiver keeps a reference back to this reader so that it can call BarCodeRead
            // when a scan arrives.
            this.scanReceiver = new ScanReceiver(this);
            this.appContext = context;
        }
        public void Close()
        {
            appContext.UnregisterReceiver(scanReceiver);
        }

        public event BarCodeReadHandler OnReadBarCode;

        public void Init()
        {
            EnableDataWedge();
            // The filter's main action must be the same one that updateProfile sets as
            // intent_action, or scan broadcasts will not reach the receiver.
            var intentFilter = new IntentFilter(ScanReceiver.IntentAction);
            intentFilter.AddCategory(ScanReceiver.IntentCategory);
            intentFilter.AddAction(ScanReceiver.NOTIFICATION_ACTION);
            intentFilter.AddAction(ScanReceiver.RESULT_ACTION);
            appContext.RegisterReceiver(scanReceiver, intentFilter);
            // The receiver is registered before the profile commands are sent, so the result
            // broadcast that createProfile asks for can be received. The profile must exist and be
            // configured before switchToProfile makes it the active profile.
            createProfile();
            updateProfile();
            switchToProfile();
        }

        public void BarCodeRead(string codeType, string hexString)
        {
            // If there are no subscribers, the scan is dropped without notice. The reader itself
            // is passed as the sender.
            if (OnReadBarCode != null)
                OnReadBarCode(this, new ReadBarCodeArgs(codeType, hexString));
        }

        /// <summary>
        /// Wraps one bundle under a single extra key and broadcasts it with the given action.
        /// </summary>
        private void SendDataWedgeIntentWithExtra(string action, string extraKey, Bundle extras)
        {
            Intent dwIntent = new Intent();
            dwIntent.SetAction(action);
            dwIntent.PutExtra(extraKey, extras);
            appContext.SendBroadcast(dwIntent);
        }

        private void EnableDataWedge()
        {
            Intent dwIntent = new Intent();
            dwIntent.SetAction(ACTION_DATAWEDGE_FROM_6_2);
            dwIntent.PutExtra(EXTRA_ENABLE_DATAWEDGE, true);
            appContext.SendBroadcast(dwIntent);
        }

        private void createProfile()
        {
            Intent dwIntent = new Intent();
            dwIntent.SetAction(ACTION_DATAWEDGE_FROM_6_2);
            dwIntent.PutExtra(EXTRA_CREATE_PROFILE, PROFILE_NAME);
            // Asks DataWedge to send back a result broadcast tagged with this identifier.
            // ScanReceiver handles that broadcast under RESULT_ACTION.
            dwIntent.PutExtra("SEND_RESULT", "true");
            dwIntent.PutExtra("COMMAND_IDENTIFIER", "create profile");
            appContext.SendBroadcast(dwIntent);
        }

        private void switchToProfile()
        {
            Intent dwIntent = new Intent();
            dwIntent.SetAction(ACTION_DATAWEDGE_FROM_6_2);
            dwIntent.PutExtra(EXTRA_SWITCH_TO_PROFILE, PROFILE_NAME);
            appContext.SendBroadcast(dwIntent);
        }

        private void updateProfile()
        {
            //  Configure the created profile (associated app, keyboard plugin)
            Bundle profileConfig = new Bundle();
            // The same profileConfig bundle is sent three times as SET_CONFIG, with only
            // PLUGIN_CONFIG swapped each time. The first send configures barcode input, the second
            // intent output and the third BDF formatting. Each plugin is sent with RESET_CONFIG
            // set to true.
            profileConfig.PutString("PROFILE_NAME", PROFILE_NAME);
            profileConfig.PutString("PROFILE_ENABLED", "true"); //  Seems these are all strings
            profileConfig.PutString("CONFIG_MODE", "CREATE_IF_NOT_EXIST");  //  Create profile if it does not exist

            //  Configure barcode input plugin
            Bundle barcodeConfig = new Bundle();
            barcodeConfig.PutString("PLUGIN_NAME", "BARCODE");
            barcodeConfig.PutString("RESET_CONFIG", "true");    //  This is the default but never hurts to be explicit
            Bundle barcodeProps = new Bundle();
            barcodeProps.PutString("scanner_input_enabled", "true");
            barcodeProps.PutString("scanner_selection", "auto");
            barcodeProps.PutString("decoder_ean8", "true");
            barcodeProps.PutString("decoder_ean13", "true");
            barcodeProps.PutString("decoder_code39", "true");
            barcodeProps.PutString("decoder_code128", "true");
            barcodeProps.PutString("decoder_upca", "true");
            barcodeProps.PutString("decoder_upce0", "true");
            barcodeProps.PutString("decoder_upce1", "true");
            barcodeProps.PutString("decoder_d2of5", "true");
            barcodeProps.PutString("decoder_i2of5", "true");
            barcodeProps.PutString("decoder_aztec", "true");
            barcodeProps.PutString("decoder_pdf417", "true");
            barcodeProps.PutString("decoder_qrcode", "true");
            barcodeProps.PutString("decoder_dotcode", "true");
            barcodeConfig.PutBundle("PARAM_LIST", barcodeProps);
            profileConfig.PutBundle("PLUGIN_CONFIG", barcodeConfig);

            Bundle appConfig = new Bundle();
            appConfig.PutString("PACKAGE_NAME", appContext.PackageName);    //  Associate the profile with this app
            // The wildcard binds the profile to every activity of this app's package, not just one
            // screen.
            appConfig.PutStringArray("ACTIVITY_LIST", new string[] { "*" });
            profileConfig.PutParcelableArray("APP_LIST", new Bundle[] { appConfig });
            SendDataWedgeIntentWithExtra(ACTION_DATAWEDGE_FROM_6_2, EXTRA_SET_CONFIG, profileConfig);


            //  Configure the created profile to send intents

            profileConfig.Remove("PLUGIN_CONFIG");    //  Reset plugin config so we can reuse the same bundle
            Bundle intentConfig = new Bundle();
            intentConfig.PutString("PLUGIN_NAME", "INTENT");
            intentConfig.PutString("RESET_CONFIG", "true");
            Bundle intentProps = new Bundle();
            intentProps.PutString("intent_output_enabled", "true");
            // This must equal the action that Init registers ScanReceiver for, since it is the
            // action of the intents that carry scan data.
            intentProps.PutString("intent_action", ScanReceiver.IntentAction);
            intentProps.PutString("intent_delivery", "2");
            intentConfig.PutBundle("PARAM_LIST", intentProps);
            profileConfig.PutBundle("PLUGIN_CONFIG", intentConfig);
            SendDataWedgeIntentWithExtra(ACTION_DATAWEDGE_FROM_6_2, EXTRA_SET_CONFIG, profileConfig);

            profileConfig.Remove("PLUGIN_CONFIG");
            Bundle bdfConfig = new Bundle();
            bdfConfig.PutString("PLUGIN_NAME", "BDF");
            bdfConfig.PutString("RESET_CONFIG", "true");
            // The BDF plugin targets the INTENT output configured above, with hex sending turned
            // on for the data it passes on.
            bdfConfig.PutString("OUTPUT_PLUGIN_NAME", "INTENT");
            Bundle bdfProps = new Bundle();
            bdfProps.PutString("bdf_send_hex", "true");
            bdfConfig.PutBundle("PARAM_LIST", bdfProps);
            profileConfig.PutBundle("PLUGIN_CONFIG", bdfConfig);
            SendDataWedgeIntentWithExtra(ACTION_DATAWEDGE_FROM_6_2, EXTRA_SET_CONFIG, profileConfig);
        }

        private static bool IsAppInstalled(string packageName)
        {
            try
            {

                // Uses the application-wide context rather than appContext, because this method is
                // static and runs before any reader exists.
                var info = Android.App.Application.Context.PackageManager.GetPackageInfo(packageName,
                    Android.Content.PM.PackageInfoFlags.Activities);

                return info.VersionCode > 5;
            }
            catch
            {
                // Any failure during the lookup, such as the package not being installed, counts
                // as the scanner not being available.
                return false;
            }
        }
    }
}
