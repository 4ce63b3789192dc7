using Android.App;
using Android.OS;
using FENDANIA.WMS.Client.Droid.BarCode;
using Xamarin.Forms.Platform.Android;

namespace FENDANIA.WMS.Client.Droid
{
    /// <summary>
    /// The app's launcher activity: starts Xamarin.Forms, gives the core the DataWedge reader when
    /// DataWedge is installed, and loads the App.
    /// </summary>
    [Activity(Label = "FENDANIA WMS", MainLauncher = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            var app = new App();
            if (BarCodeReader.Available)
                App.Core.BarCodeReader = new BarCodeReader(this);
            LoadApplication(app);
        }
    }
}
