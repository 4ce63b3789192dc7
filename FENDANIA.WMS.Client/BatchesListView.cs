/*
 * Adds a secondary toolbar button, labelled from the core UI texts, that runs the list view
 * model's new-batch command.
 */
using FENDANIA.WMS.ViewModels;
using Xamarin.Forms;

namespace FENDANIA.WMS.Client
{
  public class BatchesListView : FunctionListViewBase
  {
    public BatchesListView(BatchesList functionViewModel) : base(functionViewModel)
    {
      ToolbarItem button = new ToolbarItem {
        Text = $"{ViewModel.Core.UITexts["BatchNew"]}",
        Priority = 50,
        Order = ToolbarItemOrder.Secondary
      };
      // The command is taken from the typed constructor argument.
      button.Command = functionViewModel.BatchNewCommand;
      ToolbarItems.Add(button);
    }
  }
}
