/*
 * Declares the typed settings contract that ConfigurationManager implements, plus the hook for
 * importing older settings on first run. Each migration returns plain key/value strings, and only
 * keys matching the names ConfigurationManager reads, such as CountryCode or RemoveLeadingZero,
 * take effect. Boolean values must parse as True or False.
 */
using System.Collections.Generic;

namespace Ralneren.Csta.UniConnect.DomainServices.Configuration
{
    public interface IConfigurationManager
    {
        string ShortKey { get; set; }
        string ApiServer { get; set; }
        string AuthenticationServer { get; set; }
        string DomainSuffix { get; set; }
        string Extension { get; set; }
        string PopUp { get; set; }
        string PopUpInt { get; set; }
        string PopUpSup { get; set; }
        bool AutoMonitor { get; set; }
        bool PopUpOnAnswer { get; set; }
        bool RemoveLeadingZero { get; set; }
        bool Convert002Plus { get; set; }
        string CountryCode { get; set; }
        string Integration { get; set; }
        string Theme { get; set; }
        string Language { get; set; }
    }

    public interface ILegacySettingsMigration
    {
        IReadOnlyDictionary<string, string> Load();
    }
}
