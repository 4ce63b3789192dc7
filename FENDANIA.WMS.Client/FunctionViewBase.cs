/*
 * Provides the common page for each function screen: it binds the page to the function view model
 * and stacks an info panel, a content area for subclasses and a barcode entry. It also adds next
 * and reload toolbar items, plus an optional user-functions item, whose texts come from the core's
 * UITexts table. Subclasses fill ContentLayout after this constructor has created it. On
 * appearing, the page marks its view model as current and focuses the barcode entry only when the
 * core has no BarCodeReader. The back button is routed to BackCommand, and AddProgressDisplay
 * overlays a busy indicator on a page's existing content.
 */
using Xamarin.Forms;

using FENDANIA.Client.Core;
using FENDANIA.Client.XamarinForms.Controls;
using FENDANIA.WMS.ViewModels;

namespace FENDANIA.WMS.Client
{
  public class FunctionViewBase : ContentPage, IFunctionView
  {
    public FunctionBase ViewModel { get; }

    protected LabeledEntry BarCode { get; }
    protected StackLayout ContentLayout { get; }

    public FunctionViewBase(FunctionViewModelBase functionViewModel)
    {
      ViewModel = functionViewModel;
      // With the view model as BindingContext, every string-path binding in this class and its
      // subclasses resolves against it.
      BindingContext = ViewModel;

      this.SetBinding(TitleProperty, nameof(FunctionViewModelBase.Caption));
      this.SetBinding(IsEnabledProperty, "GUIEnabled");

      ContentLayout = new StackLayout
      {
        IsTabStop = false
      };

      // BarCodeEntry reads ViewModel, so it must run after ViewModel is assigned.
      BarCode = BarCodeEntry();

      var basicContentLayout = new StackLayout
      {
        IsTabStop = false,
        Spacing = 0
      };
      // The order of the children sets the vertical order: the info panel at the top, the subclass
      // content in the middle and the barcode entry at the bottom.
      basicContentLayout.Children.Add(InfoPanel());
      basicContentLayout.Children.Add(ContentLayout);
      basicContentLayout.Children.Add(BarCode);
      Content = basicContentLayout;

      //add ToolBar items
      var tbiNext = new ToolbarItem
      {
        Text = $"{ViewModel.Core.UITexts["NextButton"]}",
        Priority = 20,
        Order = ToolbarItemOrder.Primary,
        Command = functionViewModel.NextStepCommand
      };
      ToolbarItems.Add(tbiNext);
      var tbiRefresh = new ToolbarItem
      {
        Text = $"{ViewModel.Core.UITexts["ReloadButton"]}",
        Priority = 20,
        Order = ToolbarItemOrder.Secondary,
        Command = functionViewModel.RefreshCommand
      };
      ToolbarItems.Add(tbiRefresh);
      // Next and reload are always added; the user-functions item is added only when the view
      // model asks for it.
      if (ViewModel.UserFunctionsVisible)
      {
        var tbiUserFunctions = new ToolbarItem
        {
          Text = $"{ViewModel.Core.UITexts["UserFunctionsCaption"]}",
          Priority = 30,
          Order = ToolbarItemOrder.Secondary,
          Command = functionViewModel.UserFunctionsCommand
        };
        ToolbarItems.Add(tbiUserFunctions);
      }
    }

    private StackLayout InfoPanel()
    {
      StackLayout iPanel = new StackLayout
      {
        Padding = 5,
        BackgroundColor = Color.CornflowerBlue,
        IsTabStop = false
      };
      iPanel.SetBinding(IsVisibleProperty, "InfoPanelVisible");

      Label lbl = new Label
      {
        IsTabStop = false
      };
      lbl.SetBinding(Label.TextProperty, "InfoTextLine1");
      iPanel.Children.Add(lbl);

      lbl = new Label
      {
        IsTabStop = false
      };
      lbl.SetBinding(Label.TextProperty, "InfoTextLine2");
      iPanel.Children.Add(lbl);

      return iPanel;
    }

    private LabeledEntry BarCodeEntry()
    {
      // FocusOnEnable is set only when the core has no BarCodeReader, the same condition under
      // which OnAppearing focuses this entry.
      LabeledEntry barCodeEntry = new LabeledEntry()
      {
        Padding = 5,
        LabelText = $"{ViewModel.Core.UITexts["BarCodeLabel"]}",
        ReturnCommand = ViewModel.BarCodeDisplayChangeCommand,
        IsTextPredictionEnabled = false,
        SelectAllOnFocus = true,
        FocusOnEnable = ViewModel.Core.BarCodeReader == null,
        TabIndex = 0
      };
      barCodeEntry.SetBinding(IsVisibleProperty, nameof(FunctionViewModelBase.BarCodePanelVisible));
      // The source is the page itself, so the entry follows the page's IsEnabled, which is bound
      // to GUIEnabled.
      barCodeEntry.SetBinding(IsEnabledProperty, new Binding(nameof(IsEnabled), BindingMode.OneWay, source: this));
      barCodeEntry.SetBinding(LabeledEntry.TextProperty, nameof(FunctionViewModelBase.BarCodeDisplay));

      return barCodeEntry;
    }

    /// <summary>
    /// Wraps the page's current content in a Grid and puts an overlay grid in the same cell on top
    /// of it, visible while IsWorking is true. It must run after page.Content is set, and calling
    /// it again nests another wrapper.
    /// </summary>
    public void AddProgressDisplay(ContentPage page)
    {
      View pageContent = page.Content;
      Grid grid = new Grid();
      grid.Children.Add(pageContent);

      var progressDisplayGrid = new Grid
      {
        BackgroundColor = Color.FromHex("#64FFE0B2"),
        Padding = new Thickness(50)
      };
      // The Star, Auto, Star rows center the indicator vertically, since it sits in row 1 between
      // two equal flexible rows.
      progressDisplayGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      progressDisplayGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
      progressDisplayGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      progressDisplayGrid.SetBinding(IsVisibleProperty, "IsWorking");

      var progressIndicator = new ActivityIndicator
      {
        IsEnabled = true,
        IsVisible = true,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        IsRunning = true,
      };
      progressDisplayGrid.Children.Add(progressIndicator, 0, 1);

      grid.Children.Add(progressDisplayGrid);

      page.Content = grid;
    }

    protected override void OnAppearing()
    {
      // The view model is marked as the current function before the base handling and the focus
      // step.
      ViewModel.SetCurrentFunction();
      base.OnAppearing();

      if (ViewModel.BarCodePanelVisible)
        if (ViewModel.Core.BarCodeReader == null)
          BarCode.Focus();
    }

    protected override bool OnBackButtonPressed()
    {
      if (ViewModel.BackCommand.CanExecute(null))
        ViewModel.BackCommand.Execute(null);

      //Accommodate Android back button
      return true;
    }
  }
}
