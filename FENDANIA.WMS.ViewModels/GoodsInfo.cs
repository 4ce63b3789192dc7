/*
 * Sets up a function view model that shows the barcode panel and hides the next-step control,
 * leaving everything else to FunctionViewModelBase.
 */
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
  public class GoodsInfo : FunctionViewModelBase
  {
    #region Constructor
    public GoodsInfo(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null) : base(core, initFunction, initFunctionData, initTask)
    {
      this.BarCodePanelVisible = true;
      this.NextStepVisible = false;
    }
    #endregion Constructor
  }
}
