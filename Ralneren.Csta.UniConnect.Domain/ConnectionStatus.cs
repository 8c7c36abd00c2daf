/*
 * Lists the link states; Disconnected is zero, so it is the default value.
 */
namespace Ralneren.Csta.UniConnect.Domain;

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Monitoring,
    ConnectionClosed
}
