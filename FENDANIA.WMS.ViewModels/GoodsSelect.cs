/*
 * Sets up a function view model with the barcode panel shown and relies on FunctionViewModelBase
 * for all other behaviour.
 */
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
  public class GoodsSelect : FunctionViewModelBase
  {
    #region Constructor
    public GoodsSelect(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null) : base(core, initFunction, initFunctionData, initTask)
    {
      this.BarCodePanelVisible = true;
    }
    #endregion Constructor
  }
}
