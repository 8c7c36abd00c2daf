/*
 * Normalises a phone number using the configured country code and leading-zero setting, in a fixed
 * order: strip separators, drop the own country code, turn a leading + into 00, then optionally
 * prefix 0. Any exception is logged and the number is returned as processed so far.
 */
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;

namespace Ralneren.Csta.UniConnect.DomainServices.Formatting
{
    public sealed class NumberFormatter : INumberFormatter
    {
        private readonly ILogger<NumberFormatter> _logger;
        private readonly IConfigurationManager _configurationManager;

        public NumberFormatter(ILogger<NumberFormatter> logger, IConfigurationManager configurationManager)
        {
            _logger = logger;
            _configurationManager = configurationManager;
        }

        public string FormatNumber(string number)
        {
            try
            {
                var countryCode = _configurationManager.CountryCode;
                // For example, "+45 (12) 34-56/78" becomes "+4512345678".
                number = number.Replace(" ", "").Replace("-", "").Replace(")", "").Replace("(", "").Replace("/", "").ToString();
                number = number.Trim();

                // Remove leading country code, if present.
                if (number.StartsWith(countryCode))
                {
                    // With CountryCode "+45", "+4512345678" becomes "12345678"; a number like
                    // "+4670123" does not match and becomes "004670123" in the next step.
                    number = number.Substring(countryCode.Length);
                }

                // Change leading + to 00
                if (number.StartsWith("+"))
                {
                    number = "00" + number.Substring(1);
                }

                // Add leading zero if applicable
                if (!_configurationManager.RemoveLeadingZero)
                {
                    // Make sure not to add leading zero to valid emerency numbers
                    if (number.Length > 7)
                    {                    
                        // With RemoveLeadingZero false, "12345678" (8 characters) becomes
                        // "012345678", while "112" stays unchanged.
                        number = "0" + number;
                    }
                }
                
                return number;
            }
            catch (Exception)
            {
                // number holds the value as far as it got, so a failure midway returns a partly
                // cleaned number; a null input throws on the first Replace and null is returned.
                _logger.LogError("Failed to format number '{number}'", number);
                return number;
            }
        }    
    }
}
