/*
 * Adds a secondary toolbar button, labelled from the core UI texts, that runs the batch view
 * model's finish-batch command.
 */
using FENDANIA.WMS.ViewModels;
using Xamarin.Forms;

namespace FENDANIA.WMS.Client
{
  public class BatchProcessingView : FunctionListViewBase
  {
    public BatchProcessingView(BatchProcessing functionViewModel) : base(functionViewModel)
    {
      ToolbarItem button = new ToolbarItem {
        Text = $"{ViewModel.Core.UITexts["FinishButton"]}",
        Priority = 50,
        Order = ToolbarItemOrder.Secondary
      };
      // The command is taken from the typed constructor argument.
      button.Command = functionViewModel.FinishBatchCommand;
      ToolbarItems.Add(button);
    }
  }
}
