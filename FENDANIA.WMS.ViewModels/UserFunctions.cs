/*
 * Sets up a function view model with UserFunctionsVisible turned off and leaves all other
 * behaviour to FunctionViewModelBase.
 */
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
  public class UserFunctions : FunctionViewModelBase
  {
    #region Constructor
    public UserFunctions(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null) : base(core, initFunction, initFunctionData, initTask)
    {
      this.UserFunctionsVisible = false;
    }
    #endregion Constructor
  }
}
