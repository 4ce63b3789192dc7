/*
 * Sets up a function view model that shows the barcode panel and hides the next-step control,
 * relying on FunctionViewModelBase for the rest.
 */
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
  public class LocationHandlingUnit : FunctionViewModelBase
  {
    #region Constructor
    public LocationHandlingUnit(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null) : base(core, initFunction, initFunctionData, initTask)
    {
      this.BarCodePanelVisible = true;
      this.NextStepVisible = false;
    }
    #endregion Constructor
  }
}
