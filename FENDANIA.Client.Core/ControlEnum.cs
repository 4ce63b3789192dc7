/*
 * Control kinds, from navigation (Back, Next, Finish) to command kinds.
 */
namespace FENDANIA.Client.Core
{
    public enum ControlEnum
    {
        Back,
        Next,
        Finish,
        Other,
        BarCode,
        UserFunctions,
        RemoveCommand,
        BehindCommand
    }
}
