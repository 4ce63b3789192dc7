namespace FENDANIA.WMS.Client
{
    using Microsoft.AppCenter;
    using Microsoft.AppCenter.Crashes;
    using Xamarin.Forms;
    using Microsoft.AppCenter.Analytics;

    public partial class App : Application
    {

        /// <summary>
        /// Static so any page can reach the one core instance.
        /// </summary>
        public static ClientCore Core { get; private set; }

        public App()
        {
            InitializeComponent();

            Core = new ClientCore(this, "FENDANIA.Client.Stock", "2.0.5");

            // On Android the page resizes when the soft keyboard opens, rather than panning.
            Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.SetWindowSoftInputModeAdjust(this, Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Resize);

            MainPage = new NavigationPage(new MainPage());
        }

        protected override void OnStart()
        {
            // Started before LoadAppState so crashes during restore are reported.
            AppCenter.Start("android=<android-app-secret>;" + "uwp=<uwp-app-secret>", typeof(Analytics), typeof(Crashes));
            // Handle when your app starts
            Core.LoadAppState();

            // reader init if need
            Core?.BarCodeReader?.Init();
        }

        protected override void OnSleep()
        {
            // Settings and state are saved before the reader closes.
            Core.SaveConfiguration();

            // Handle when your app sleeps
            Core.SaveState();

            // reader close if need
            Core?.BarCodeReader?.Close();
        }

        /// <summary>
        /// State is not reloaded here; LoadAppState runs only in OnStart.
        /// </summary>
        protected override void OnResume()
        {
            // Handle when your app resumes

            // reader init if need
            Core?.BarCodeReader?.Init();
        }

    }
}
