namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    /// <summary>
    /// Login session that provides the user, trunk and access tokens.
    /// </summary>
    public interface IAuthenticationService
    {
        Task Login();

        Task Logout();

        string GetUser();

        string GetTrunk();

        Task<string> GetAccessToken();
    }
}
