/*
 * Sets up a function view model with the barcode panel shown and takes all other behaviour from
 * FunctionViewModelBase.
 */
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
  public class SourcePlaceSelect : FunctionViewModelBase
  {
    #region Constructor
    public SourcePlaceSelect(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null) : base(core, initFunction, initFunctionData, initTask)
    {
      this.BarCodePanelVisible = true;
    }
    #endregion Constructor
  }
}
