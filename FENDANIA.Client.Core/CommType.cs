/*
 * Send, receive and error kinds, plus the communication-change handler delegate.
 */
namespace FENDANIA.Client.Core
{
    public enum CommType
    {
        ctSend,
        ctReceive,
        ctError
    }

    public delegate void ChangeCommunicationHandler(object sender, CommEventArgs e);
}
