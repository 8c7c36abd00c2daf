namespace Ralneren.Csta.UniConnect.Domain;

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    ConnectionClosed
}
