/*
 * Handles the DataWedge broadcasts that BarCodeReader.Init registers this receiver for, and passes
 * scan data back to that reader. OnReceive branches on the intent action. Notification broadcasts
 * are unpacked by notification type. Result broadcasts have their RESULT_INFO bundle read and then
 * return. Broadcasts with IntentAction carry a scan, whose source, label type and data string are
 * read from the datawedge extras before BarCodeRead is called.
 */
using Android.Content;
using Android.OS;
using FENDANIA.Client.Core.BarCode;
using System;

namespace FENDANIA.WMS.Client.Droid.BarCode
{
    public class ScanReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Must match intent_action in BarCodeReader.updateProfile and the filter built in Init.
        /// </summary>
        public static string IntentAction = "barcodescanner.RECVR";
        public static string IntentCategory = "android.intent.category.DEFAULT";

        private static readonly string SOURCE_TAG = "com.motorolasolutions.emdk.datawedge.source";
        private static readonly string LABEL_TYPE_TAG = "com.motorolasolutions.emdk.datawedge.label_type";
        private static readonly string DATA_STRING_TAG = "com.motorolasolutions.emdk.datawedge.data_string";

        public static string NOTIFICATION_ACTION = "com.symbol.datawedge.api.NOTIFICATION_ACTION";

        public const string NOTIFICATION_TYPE_SCANNER_STATUS = "SCANNER_STATUS";
        public const string NOTIFICATION_TYPE_PROFILE_SWITCH = "PROFILE_SWITCH";
        public const string NOTIFICATION_TYPE_CONFIGURATION_UPDATE = "CONFIGURATION_UPDATE";
        public const string RESULT_ACTION = "com.symbol.datawedge.api.RESULT_ACTION";

        private readonly BarCodeReader reader;
        public ScanReceiver(BarCodeReader barCodeReader)
        {
            reader = barCodeReader;
        }

        public override void OnReceive(Context context, Intent i)
        {
            string action = i.Action;

            // This branch does not return, but the checks below cannot match because they test
            // other action strings.
            if (action.Equals(NOTIFICATION_ACTION))
            {
                if (i.HasExtra("com.symbol.datawedge.api.NOTIFICATION"))
                {
                    Bundle notiBundle = i.GetBundleExtra("com.symbol.datawedge.api.NOTIFICATION");
                    string notiType = notiBundle.GetString("NOTIFICATION_TYPE");
                    // A missing type is turned into an empty string, which matches none of the
                    // cases.
                    switch (notiType ?? "")
                    {
                        case NOTIFICATION_TYPE_SCANNER_STATUS:
                            break;
                        case NOTIFICATION_TYPE_PROFILE_SWITCH:
                            break;
                        case NOTIFICATION_TYPE_CONFIGURATION_UPDATE:
                            break;
                    }
                }
            }

            if (action.Equals(RESULT_ACTION) &&
                i.HasExtra("RESULT_INFO"))
            {
                Bundle resultInfo = i.GetBundleExtra("RESULT_INFO");
                foreach (string key in resultInfo.KeySet())
                {
                }
                // Returns so that a result broadcast is never treated as a scan.
                return;
            }

            if (i.Action.Equals(IntentAction))
            {
                String output = "";
                String sourceStr = i.GetStringExtra(SOURCE_TAG);
                // A broadcast with no source extra is treated as coming from the scanner.
                if (sourceStr == null)
                    sourceStr = "scanner";

                String dataString = i.GetStringExtra(DATA_STRING_TAG);
                // This is the number of characters in the data string, or 0 when the string is
                // missing; for example, "12345" gives 5.
                int byteCount = 0;
                if (dataString != null)
                    byteCount = dataString.Length;
                String type = "";
                if (sourceStr.Equals("scanner") && dataString != null && dataString.Length > 0)
                {
                    // The label type is read only for scanner scans with non-empty data, and the
                    // code drops its first 11 characters. A missing or empty label becomes
                    // "Unknown", and any other source leaves type as "".
                    type = i.GetStringExtra(LABEL_TYPE_TAG);
                    if (type != null && type.Length > 0)
                        type = type.Substring(11);
                    else
                        type = "Unknown";
                    output = "Scanner  Symbology: " + type + ", Length: " + byteCount + ", Data: " + dataString + "\r\n";
                }
                if (sourceStr.Equals("msr"))
                {
                    output = "Source: MSR, Length: " + byteCount + ", Data: " + dataString + "\r\n";
                }
                // Any exception from event handlers is written to the app's log here, so a failing
                // handler does not escape OnReceive.
                try
                {
                    // This is reached for every broadcast with IntentAction, whatever its source,
                    // so dataString may be null and type may be empty.
                    reader?.BarCodeRead(type, dataString);
                }
                catch (Exception x)
                {
                    // If App.Core is null, the exception is caught but not logged.
                    App.Core?.WriteToLog(x.ToString());
                }
            }
        }
    }
}
