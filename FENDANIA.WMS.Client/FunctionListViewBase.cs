/*
 * Builds a list page on top of the shared function page: an optional filter toolbar item, a
 * pull-to-refresh wrapper and a single-selection collection whose item template is generated from
 * a header table that describes the columns. The collection's rows, selection and enabled state
 * come from bindings against the page's view model, and whenever the bound source changes the
 * template is rebuilt from that source's Header. Tapping a card selects its row and then runs the
 * view model's next-step command with it, so selecting and advancing share one gesture.
 */
using System;
using System.Data;

using Xamarin.Forms;

using FENDANIA.WMS.ViewModels;

namespace FENDANIA.WMS.Client
{
  public class FunctionListViewBase : FunctionViewBase
  {
    public FunctionListViewBase(FunctionViewModelBase viewModel) : base(viewModel)
    {
      if (viewModel.FilterVisible)
      {
        var tbiFilter = new ToolbarItem
        {
          Text = "Filtr",
          Priority = 10,
          Order = ToolbarItemOrder.Secondary,
          Command = viewModel.ChangeFilterCommand
        };
        // Binding Text to FilterName lets the caption follow the active filter; it resolves
        // against the page's binding context, which the base constructor sets to the view model.
        tbiFilter.SetBinding(MenuItem.TextProperty, "FilterName", BindingMode.OneWay);
        ToolbarItems.Add(tbiFilter);
      }

      var refreshView = new RefreshView();
      // The view model is the explicit source and the binding is one way, so the spinner stops
      // when IsWorking goes false rather than being cleared by the view.
      refreshView.SetBinding(RefreshView.IsRefreshingProperty, new Binding("IsWorking", BindingMode.OneWay, source: viewModel));
      ContentLayout.Children.Add(refreshView);
      refreshView.Refreshing += (object sender, EventArgs e) =>
      {
        // The RefreshView has no Command of its own, so refreshing is driven from this event; if a
        // Command were assigned, the RefreshView would run that instead and this handler steps
        // aside.
        if (refreshView.Command == null && viewModel.RefreshCommand != null && viewModel.RefreshCommand.CanExecute(refreshView.CommandParameter))
          viewModel.RefreshCommand.Execute(refreshView.CommandParameter);
      };

      var listView = new CollectionView
      {
        SelectionMode = SelectionMode.Single,
        VerticalScrollBarVisibility = ScrollBarVisibility.Always
      };
      listView.SetBinding(IsEnabledProperty, "GUIEnabled");
      listView.SetBinding(ItemsView.ItemsSourceProperty, "ListViewData");
      listView.SetBinding(SelectableItemsView.SelectedItemProperty, "ListViewSelectedItem", BindingMode.TwoWay);
      refreshView.Content = listView;

      // The bindings may already have resolved ListViewData here, so the template is built once
      // now, and later source changes are caught by the PropertyChanged handler; a source that is
      // not a WMSCollection makes the cast throw.
      if (listView.ItemsSource != null)
        listView.ItemTemplate = GetItemTemplate(((WMSCollection)listView.ItemsSource).Header, listView);

      listView.PropertyChanged += (object sender, System.ComponentModel.PropertyChangedEventArgs e) =>
      {
        if (e.PropertyName == "ItemsSource" && listView.ItemsSource != null)
          listView.ItemTemplate = GetItemTemplate(((WMSCollection)listView.ItemsSource).Header, listView);

        // When the list becomes enabled again after GUIEnabled was false, the selected row is
        // scrolled into view without animation so the user keeps their place.
        if (e.PropertyName == "IsEnabled" && listView.IsEnabled && listView.SelectedItem != null)
          listView.ScrollTo(listView.SelectedItem, null, ScrollToPosition.MakeVisible, false);
      };
    }

    /// <summary>
    /// Each row of tableColumns describes one field line on the card. For example, a row with Label
    /// "Qty" and FieldName "Amount" gives the caption "Qty: " and a blue value label bound to
    /// "[Amount]" of the item. A null table gives empty cards that can still be tapped.
    /// </summary>
    public static DataTemplate GetItemTemplate(DataTable tableColumns, CollectionView listView)
    {
      return new DataTemplate(() =>
      {
        var itemLayout = new StackLayout();
        if (tableColumns != null)
        {
          foreach (DataRow column in tableColumns.Rows)
          {
            var rowLayout = new StackLayout
            {
              Orientation = StackOrientation.Horizontal
            };
            var captionLabel = new Label
            {
              Text = column["Label"].ToString() + ": "
            };
            var valueLabel = new Label
            {
              HorizontalOptions = LayoutOptions.FillAndExpand,
              TextColor = Color.Blue
            };
            // The bracketed path goes through the item's indexer, so the value is item[FieldName]
            // and not a property.
            valueLabel.SetBinding(Label.TextProperty, string.Format("[{0}]", column["FieldName"]), BindingMode.OneWay);
            rowLayout.Children.Add(captionLabel);
            rowLayout.Children.Add(valueLabel);
            itemLayout.Children.Add(rowLayout);
          }
        }

        var tapRecognizer = new TapGestureRecognizer();
        tapRecognizer.Tapped += (object sender, EventArgs e) =>
        {
          // The cell's BindingContext is its item; when it is not a WMSRow, row is null, the
          // selection is cleared and the check below skips the command.
          var row = (sender as BindableObject).BindingContext as WMSRow;
          if (listView.SelectedItem != row)
            listView.SelectedItem = row;

          if (listView.SelectedItem != null)
          {
            // The command is read from the list's binding context at tap time, and the selected
            // row is passed as its parameter.
            var nextStepCommand = (listView.BindingContext as FunctionViewModelBase).NextStepCommand;
            if (nextStepCommand != null && nextStepCommand.CanExecute(listView.SelectedItem))
              nextStepCommand.Execute(listView.SelectedItem);
          }
        };

        var cellLayout = new StackLayout();
        cellLayout.Children.Add(new Frame
        {
          CornerRadius = 10,
          Margin = new Thickness(5),
          Padding = 10,
          BackgroundColor = Color.WhiteSmoke,
          HasShadow = false,
          Content = itemLayout
        });
        // The recognizer sits on the outer layout around the Frame, so a tap anywhere on the card,
        // including its margin, triggers it.
        cellLayout.GestureRecognizers.Add(tapRecognizer);
        return cellLayout;
      });
    }
  }
}
