/*
 * Sets up a function view model that shows the filter and hides the next-step control, leaving all
 * other behaviour to FunctionViewModelBase.
 */
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
  public class BatchInfo : FunctionViewModelBase
  {
    #region Constructor
    public BatchInfo(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null) : base(core, initFunction, initFunctionData, initTask)
    {
      this.FilterVisible = true;
      this.NextStepVisible = false;
    }
    #endregion Constructor
  }
}
