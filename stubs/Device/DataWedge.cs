// Stand-in for DataWedge, the scanner service of the device: keeps the profile that the app
// configures (CREATE_PROFILE, SET_CONFIG with its plugins) and sends each scan to the intent
// action of the profile's INTENT plugin, as hex when its BDF plugin says bdf_send_hex.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using Android.OS;

namespace FENDANIA.Stubs.Device
{
    public class DataWedge : BroadcastReceiver
    {
        public const string PackageName = "com.symbol.datawedge";
        private const string Api = "com.symbol.datawedge.api.";

        public string ProfileName { get; private set; }
        public Dictionary<string, Bundle> Plugins { get; } = new Dictionary<string, Bundle>();

        public void Install()
        {
            AndroidStandIn.Host.InstalledPackages[PackageName] = 65;
            Android.App.Application.Context.RegisterReceiver(this, new IntentFilter(Api + "ACTION"));
        }

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.HasExtra(Api + "CREATE_PROFILE"))
            {
                ProfileName = intent.GetStringExtra(Api + "CREATE_PROFILE");
                if (intent.GetStringExtra("SEND_RESULT") == "true")
                {
                    var result = new Intent().SetAction(Api + "RESULT_ACTION").PutExtra("RESULT", "SUCCESS")
                        .PutExtra("COMMAND_IDENTIFIER", intent.GetStringExtra("COMMAND_IDENTIFIER")).PutExtra("RESULT_INFO", new Bundle());
                    context.SendBroadcast(result);
                }
            }
            var config = intent.GetBundleExtra(Api + "SET_CONFIG");
            var plugin = config?.GetBundle("PLUGIN_CONFIG");
            if (plugin != null && config.GetString("PROFILE_NAME") == ProfileName)
                Plugins[plugin.GetString("PLUGIN_NAME")] = plugin.GetBundle("PARAM_LIST");
        }

        /// <summary>
        /// A scan: nothing is sent until the profile has its INTENT plugin.
        /// </summary>
        public void Scan(string data, string symbology = "EAN13")
        {
            if (!Plugins.TryGetValue("INTENT", out var intentPlugin) || intentPlugin.GetString("intent_output_enabled") != "true")
                return;
            var hex = Plugins.TryGetValue("BDF", out var bdf) && bdf.GetString("bdf_send_hex") == "true";
            var scan = new Intent().SetAction(intentPlugin.GetString("intent_action"))
                .PutExtra("com.motorolasolutions.emdk.datawedge.source", "scanner")
                .PutExtra("com.motorolasolutions.emdk.datawedge.label_type", "LABEL-TYPE-" + symbology)
                .PutExtra("com.motorolasolutions.emdk.datawedge.data_string",
                    hex ? string.Concat(Encoding.UTF8.GetBytes(data).Select(b => b.ToString("X2"))) : data);
            Android.App.Application.Context.SendBroadcast(scan);
        }
    }
}
