/*
 * Step and function outcomes; TaskProcessing.Invoke keeps looping only on Next.
 */
namespace FENDANIA.Client.Core
{
    public enum FunctionResult
    {
        None,
        Next,
        Back,
        Abort,
        NoChange
    }
}
