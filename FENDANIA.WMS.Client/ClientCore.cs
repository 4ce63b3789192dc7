/*
 * Picks the Xamarin.Forms page that shows a given function, building on the forms-based core.
 * Batch list, batch processing and stock quantity selection get their own views. Other
 * FunctionViewModelBase instances get a generic list view, and anything else falls back to the
 * base choice.
 */
namespace FENDANIA.WMS.Client
{
    using FENDANIA.Client.Core;
    using FENDANIA.Client.Core.Xamarin;
    using FENDANIA.WMS.ViewModels;
    using global::Xamarin.Forms;

    public class ClientCore : ClientCoreXamarinForms
    {
        public ClientCore(Application application, string applicationName, string clientRelease) : base(application, applicationName, clientRelease)
        {
        }

        public override IFunctionView GetFunctionView(FunctionBase function)
        {
            // The first matching case wins, so a type deriving from FunctionViewModelBase must sit
            // above that case to get its own view.
            switch (function)
            {
                case BatchesList batchesListVM:
                    return new BatchesListView(batchesListVM);
                case BatchProcessing batchProcessingVM:
                    return new BatchProcessingView(batchProcessingVM);
                case StockItemQuantitySelect sqsVM:
                        return new StockItemQuantitySelectView(sqsVM);
                case FunctionViewModelBase functionViewModelBaseVM:
                    return new FunctionListViewBase(functionViewModelBaseVM);
                default:
                    return base.GetFunctionView(function);
            }
        }
    }
}
