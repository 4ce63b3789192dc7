/*
 * Login page that binds its settings entries to itself, connects the shared App.Core, runs the
 * batch list function and then disconnects. Server address and remote flag are kept in
 * App.Core.Config, while login name and password stay on the page. The settings can be edited only
 * while the page is enabled and the core is disconnected. A secondary toolbar item shares the
 * application log.
 */
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using FENDANIA.Client.Core;
using FENDANIA.Client.XamarinForms.Controls;
using FENDANIA.WMS.ViewModels;
using System;
using System.ComponentModel;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FENDANIA.WMS.Client
{
  [DesignTimeVisible(false)]
  public partial class MainPage : ContentPage
  {
    /// <summary>
    /// Reads and writes go straight to the configuration, so every edit through the two-way binding
    /// is saved at once.
    /// </summary>
    public string ServerAddress
    {
      get { return App.Core.Config.GetParam("ServerAddress"); }
      set { App.Core.Config.SetParam("ServerAddress", value); }
    }
    public string LoginName { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// Stored as text: the setter writes the bool as a string, and StringToBoolean converts it
    /// back.
    /// </summary>
    public bool RemoteAddress
    {
      get { return App.Core.Config.GetParam("RemoteAddress").StringToBoolean(); }
      set { App.Core.Config.SetParam("RemoteAddress", value.ToString()); }
    }
    /// <summary>
    /// This property has no setter, so its change notification is raised by hand whenever the
    /// page's enabled state or the connection changes.
    /// </summary>
    public bool SettingIsEnabled => IsEnabled && !App.Core.IsConnected;

    /// <summary>
    /// Constructor
    /// </summary>
    public MainPage()
    {
      // This Function Is Generated - Please do Not Remove
      InitializeComponent();
      // Binding On Local Action or Property
      Title = $"{App.Core.UITexts["AppCaption"]}";
      // The page is its own binding source, so the bindings below resolve against these
      // properties.
      BindingContext = this;
      serverAddress.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingIsEnabled), BindingMode.OneWay);
      serverAddress.SetBinding(LabeledEntry.TextProperty, nameof(ServerAddress), BindingMode.TwoWay);
      entryLogin.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingIsEnabled), BindingMode.OneWay);
      entryLogin.SetBinding(LabeledEntry.TextProperty, nameof(LoginName), BindingMode.TwoWay);
      entryPassword.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingIsEnabled), BindingMode.OneWay);
      entryPassword.SetBinding(LabeledEntry.TextProperty, nameof(Password), BindingMode.TwoWay);
      remoteAddress.SetBinding(VisualElement.IsEnabledProperty, nameof(SettingIsEnabled), BindingMode.OneWay);
      remoteAddress.SetBinding(LabeledSwitch.IsToggledProperty, nameof(RemoteAddress), BindingMode.TwoWay);
      // Bind Action Or Property On Core
      App.Core.PropertyChanged += (sender, e) =>
      {
        // The core may raise this event off the UI thread, so the notification is moved to the
        // main thread.
        if (e.PropertyName == "IsConnected") Device.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(SettingIsEnabled)));
      };
      // Add Send Log Button
      ToolbarItem button = new ToolbarItem {
        Text = "Odeslat log",
        Priority = 50,
        Order = ToolbarItemOrder.Secondary
      };
      button.Clicked += async (s, e) => {
        var text = App.Core.GetAppLog();
        // A null or empty log opens no share sheet.
        if (!String.IsNullOrEmpty(text))
        {
          await Share.RequestAsync(new ShareTextRequest
          {
            Text = text,
            Title = "Odeslat log aplikace"
          });
        }
      };
      this.ToolbarItems.Add(button);
    }

    /// <summary>
    /// Login button event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    async void LoginButtonClick(object sender, EventArgs e)
    {
      // Disabling the page first blocks a second login tap and, through SettingIsEnabled, locks
      // the settings.
      IsEnabled = false;
      try
      {
        OnPropertyChanged(nameof(SettingIsEnabled));
        if (!App.Core.IsConnected)
        {
          // An existing connection is reused rather than opened again.
          await App.Core.ConnectAsync(ServerAddress, LoginName, Password);
        }
        try
        {
          using (var function = new BatchesList(App.Core, null, null, null))
          {
            await function.Execute();
          }
        }
        catch (Exception error)
        {
          await App.Core.ShowExceptionMessage(error);
        }
        finally
        {
          // The disconnect runs whether the function succeeded or failed, and its own errors are
          // shown here instead of reaching the outer handler.
          if (App.Core.IsConnected)
          {
            try
            {
              await App.Core.DisconnectAsync();
            }
            catch (Exception error)
            {
              await App.Core.ShowExceptionMessage(error);
            }
          }
        }
      }
      catch (Exception error)
      {
        // This mainly catches connection failures, since the inner block already handles function
        // errors.
        await App.Core.ShowExceptionMessage(error);
      }
      finally
      {
        // Re-enabling the page and raising SettingIsEnabled unlocks the settings now that the core
        // is disconnected.
        IsEnabled = true;
        OnPropertyChanged(nameof(SettingIsEnabled));
      }
    }
  }
}
