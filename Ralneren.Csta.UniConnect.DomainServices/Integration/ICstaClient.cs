/*
 * CSTA hub client: the relogin handler calls MonitorDevice only after ConnectWithRetry returns
 * true.
 */
using System.Threading.Tasks;

namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    public interface ICstaClient
    {
        Task<bool> ConnectWithRetry();
        
        Task MonitorDevice();
        
        Task MakeCall(string calledDeviceId);

        Task CloseConnection();
    }
}
