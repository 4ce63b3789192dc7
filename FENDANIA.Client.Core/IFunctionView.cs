/*
 * Lets a view expose the FunctionBase that serves as its view model.
 */
namespace FENDANIA.Client.Core
{
    public interface IFunctionView
    {
        FunctionBase ViewModel { get; }
    }
}
