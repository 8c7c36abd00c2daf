namespace Ralneren.Csta.UniConnect.DomainServices.Configuration
{
    /// <summary>
    /// Fallback server addresses, used while the settings file holds no override.
    /// </summary>
    public sealed class ConfigurationDefaults
    {
        public string ApiServer { get; set; } = "https://api.telephony.example";

        public string AuthenticationServer { get; set; } = "https://login.telephony.example";
    }
}
