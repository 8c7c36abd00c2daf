/*
 * Holds the server addresses that ConfigurationManager falls back to when the settings file has
 * none.
 */
namespace Ralneren.Csta.UniConnect.DomainServices.Configuration;

public sealed class ConfigurationDefaults
{
    public string ApiServer { get; set; } = "https://api.telephony.example";
    public string AuthenticationServer { get; set; } = "https://login.telephony.example";
}
