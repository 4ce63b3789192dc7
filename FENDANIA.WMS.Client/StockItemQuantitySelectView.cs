/*
 * Shows one stock item for choosing a quantity: read-only fields for goods name, unit, expiry
 * date, barcode, charge and serial number, plus a numeric entry whose value is two-way bound to
 * Quantity. The limits flow one way from the view model (MaximumQuantity, AllowedBiggerQuantity,
 * InputQuantity), and the entry is enabled only while CanQuantityChange holds. Each field is added
 * to the base ContentLayout in the order shown, and each time the page appears, focus moves to the
 * quantity entry.
 */
using System;

using Xamarin.Forms;

using FENDANIA.Client.Core;
using FENDANIA.Client.XamarinForms.Controls;
using FENDANIA.WMS.ViewModels;

namespace FENDANIA.WMS.Client
{
  public class StockItemQuantitySelectView : FunctionViewBase
  {
    private readonly StockItemQuantitySelect viewModel;
    private readonly LabeledNumberEntry quantityEntry;

    public StockItemQuantitySelectView(StockItemQuantitySelect functionViewModel) : base(functionViewModel)
    {
      viewModel = functionViewModel;

      ContentLayout.Padding = 5;

      // Display-only fields are disabled LabeledEntry controls with IsTabStop off, so they show
      // bound text but take neither input nor tab focus.
      LabeledEntry le = new LabeledEntry
      {
        IsEnabled = false,
        IsTabStop = false,
        LabelText = $"{ViewModel.Core.UITexts["GoodsNameLabel"]}"
      };
      le.SetBinding(LabeledEntry.TextProperty, "GoodsName", BindingMode.OneWay);
      ContentLayout.Children.Add(le);

      var quantityLayout = new StackLayout
      {
        HorizontalOptions = LayoutOptions.FillAndExpand,
        Orientation = StackOrientation.Horizontal
      };
      ContentLayout.Children.Add(quantityLayout);

      quantityEntry = new LabeledNumberEntry
      {
        LabelText = $"{ViewModel.Core.UITexts["QuantityLabel"]}",
        SelectAllOnFocus = true,
        WidthRequest = 100,
        TabIndex = 0
      };
      quantityLayout.Children.Add(quantityEntry);
      // IsEnabled goes on the labeled wrapper, while the quantity bindings go on its inner Entry,
      // where the NumberEntry properties are defined.
      quantityEntry.SetBinding(IsEnabledProperty, nameof(StockItemQuantitySelect.CanQuantityChange));
      quantityEntry.Entry.SetBinding(NumberEntry.AllowedBiggerQuantityProperty, nameof(StockItemQuantitySelect.AllowedBiggerQuantity), BindingMode.OneWay);
      quantityEntry.Entry.SetBinding(NumberEntry.MaximumQuantityProperty, nameof(StockItemQuantitySelect.MaximumQuantity), BindingMode.OneWay);
      quantityEntry.Entry.SetBinding(NumberEntry.InputQuantityProperty, nameof(StockItemQuantitySelect.InputQuantity), BindingMode.OneWay);
      // Only Quantity is two way; the limits are one way, so the entry cannot write them back to
      // the view model.
      quantityEntry.Entry.SetBinding(NumberEntry.QuantityProperty, nameof(StockItemQuantitySelect.Quantity), BindingMode.TwoWay);

      // The unit field shares the row with the 100-wide quantity entry and expands to fill the
      // remaining width.
      le = new LabeledEntry
      {
        IsEnabled = false,
        IsTabStop = false,
        LabelText = $"{ViewModel.Core.UITexts["GoodsMULabel"]}",
        WidthRequest = 60,
        HorizontalOptions = LayoutOptions.FillAndExpand
      };
      le.SetBinding(LabeledEntry.TextProperty, "GoodsMU", BindingMode.OneWay);
      quantityLayout.Children.Add(le);

      le = new LabeledEntry
      {
        IsEnabled = false,
        IsTabStop = false,
        LabelText = $"{ViewModel.Core.UITexts["ExpireDateLabel"]}"
      };
      // The caption color follows SeriesExpireState through StateToColorConverter, while the text
      // shows the date itself.
      le.SetBinding(LabeledView.LabelColorProperty, "SeriesExpireState", BindingMode.OneWay, new StateToColorConverter());
      le.SetBinding(LabeledEntry.TextProperty, "SeriesExpireDate", BindingMode.OneWay);
      ContentLayout.Children.Add(le);

      le = new LabeledEntry
      {
        IsEnabled = false,
        IsTabStop = false,
        LabelText = $"{ViewModel.Core.UITexts["BarCodeLabel"]}"
      };
      le.SetBinding(LabeledEntry.TextProperty, "SeriesBarCode", BindingMode.OneWay);
      ContentLayout.Children.Add(le);

      le = new LabeledEntry
      {
        IsEnabled = false,
        IsTabStop = false,
        LabelText = $"{ViewModel.Core.UITexts["ChargeLabel"]}"
      };
      le.SetBinding(LabeledEntry.TextProperty, "SeriesCharge", BindingMode.OneWay);
      ContentLayout.Children.Add(le);

      le = new LabeledEntry
      {
        IsEnabled = false,
        IsTabStop = false,
        LabelText = $"{ViewModel.Core.UITexts["SerialNumberLabel"]}"
      };
      le.SetBinding(LabeledEntry.TextProperty, "SeriesSerialNumber", BindingMode.OneWay);
      ContentLayout.Children.Add(le);

      // Focus goes to the quantity entry each time the page appears, so a value can be typed at
      // once.
      Appearing += (object sender, EventArgs e) =>
      {
        quantityEntry.Focus();
      };
    }
  }
}
