/*
 * Adapts the shared client core to Xamarin.Forms: function views are pushed onto or removed from
 * the main page's navigation stack, dialogs go through DisplayAlert with captions and button texts
 * looked up in UITexts, and commands are built as CommandExt. The constructor also hooks into App
 * Center, logging each connection with server and client IDs and attaching the client ID to crash
 * reports.
 */
namespace FENDANIA.Client.Core.Xamarin
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using global::Xamarin.Forms;
    using Microsoft.AppCenter.Analytics;
    using Microsoft.AppCenter.Crashes;

    public class ClientCoreXamarinForms : ClientCore
    {
        /// <summary>
        /// Every UI call reads MainPage at call time, and App assigns MainPage only after creating
        /// the core, so these methods need it set first.
        /// </summary>
        private readonly Application _app;

        public ClientCoreXamarinForms(Application application, string applicationName, string clientRelease) : base(applicationName, clientRelease)
        {
            this._app = application;

            Connected += (sender, e) =>
                    Analytics.TrackEvent("Connected", new Dictionary<string, string>
                    {
                        { "ServerID", (sender as ClientCore).ServerID },
                        { "ClientID", (sender as ClientCore).ClientID }
                    });

            // ClientID is read when a crash report is built, not at construction, so the
            // attachment carries the current value.
            Crashes.GetErrorAttachments = (report) =>
                new[]
                {
                    ErrorAttachmentLog.AttachmentWithText("ClientID: " + ClientID, "Settings.txt")
                };
        }

        /// <summary>
        /// Because this is async void, callers cannot await or observe the push, and the view must
        /// be a Page or the as cast passes null.
        /// </summary>
        public async override void ShowFunctionView(IFunctionView functionView)
        {
            await this._app.MainPage.Navigation.PushAsync (functionView as Page);
        }

        public override void HideFunctionView(IFunctionView functionView)
        {
            this._app.MainPage.Navigation.RemovePage (functionView as Page);
        }

        public override Task ShowMessage(string message)
        {
            return this._app.MainPage.DisplayAlert(string.Format("{0}",this.UITexts["InformationDialogCaption"]), message, string.Format("{0}", this.UITexts["OK"]));
        }

        public override Task<bool> ShowConfirmation(string message)
        {
            return this._app.MainPage.DisplayAlert(
                    string.Format("{0}",this.UITexts["ConfirmationDialogCaption"]),
                    message,
                    string.Format("{0}", this.UITexts["Yes"]),
                    string.Format("{0}", this.UITexts["No"]));
        }

        public override Task ShowErrorMessage(string message)
        {
            return this._app.MainPage.DisplayAlert(string.Format("{0}",this.UITexts["ErrorDialogCaption"]), message, string.Format("{0}", this.UITexts["OK"]));
        }

        public override ICommandExt CreateICommand(Action execute, Func<bool> canExecute)
        {
            return new CommandExt(execute, canExecute);
        }

        public override ICommandExt CreateICommand(Action<object> execute, Func<object, bool> canExecute)
        {
            return new CommandExt(execute, canExecute);
        }
    }
}
