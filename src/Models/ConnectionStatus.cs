/*
 * Names the states reported through the server's ConnectionStatusChanged event.
 */
namespace MFS_Companion.Models
{
    enum ConnectionStatus
    {
        waitingForConnections,
        connected,
        disconnected
    }
}
