/*
 * A view model that adds nothing of its own and passes every constructor argument unchanged to
 * FunctionViewModelBase.
 */
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
    public class BatchNew : FunctionViewModelBase
    {
        public BatchNew(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null)
            : base(core, initFunction, initFunctionData, initTask)
        {
        }
    }
}
