namespace Ralneren.Csta.UniConnect.DomainServices.Configuration
{
    /// <summary>
    /// Abstraction over the user settings store. The concrete implementation
    /// persists into %APPDATA%\Uni-Connect\settings.json and migrates any
    /// pre-existing settings once.
    /// </summary>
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

        /// <summary>
        /// When false, the formatter puts "0" in front of numbers longer than 7 characters.
        /// </summary>
        bool RemoveLeadingZero { get; set; }

        bool Convert002Plus { get; set; }

        /// <summary>
        /// Prefix that the number formatter strips from dialed numbers.
        /// </summary>
        string CountryCode { get; set; }

        string Integration { get; set; }

        string Theme { get; set; }

        string Language { get; set; }
    }
}
