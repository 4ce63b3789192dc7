/*
 * Handler delegate for server connection events with plain EventArgs.
 */
namespace FENDANIA.Client.Core
{
    using System;

    public delegate void ServerConnectionEventHandler(object sender, EventArgs e);
}
