/*
 * Login session contract: the relogin handler checks IsSessionExpired, renews with Login, and
 * calls Logout when authorization is refused.
 */
using System;
using System.Threading.Tasks;

namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    public interface IAuthenticationService
    {
        bool IsSessionExpired { get; }

        event EventHandler SessionStateChanged;

        Task Login();

        Task Logout();

        string GetUser();

        string GetTrunk();

        Task<string> GetAccessToken();
    }
}
