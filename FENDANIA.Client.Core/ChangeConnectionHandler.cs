namespace FENDANIA.Client.Core
{
    /// <summary>
    /// Parameterless: handlers get no details of the new connection state.
    /// </summary>
    public delegate void ChangeConnectionHandler();
}
