namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    /// <summary>
    /// Call-control connection; calls are placed through MakeCall.
    /// </summary>
    public interface ICstaClient
    {
        Task<bool> ConnectWithRetry();

        Task MonitorDevice();

        Task MakeCall(string calledDeviceId);

        Task CloseConnection();
    }
}
