/*
 * Turns a phone number taken from user text into a dialable form, using the configured country
 * code and leading-zero setting. Separators are stripped, a leading own country code is removed, a
 * remaining '+' becomes the 00 prefix, and numbers longer than seven characters get a leading 0
 * when RemoveLeadingZero is false.
 */
using System;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;

namespace Ralneren.Csta.UniConnect.DomainServices.Formatting;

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
            number = number.Replace(" ", "").Replace("-", "")
                .Replace(")", "").Replace("(", "")
                .Replace("/", "");

            number = number.Trim();

            // With the default '+45', the input '+45 12-34 56 78' is '+4512345678' after stripping
            // and becomes '12345678' here. The input '+4912345678' keeps its code and becomes
            // '004912345678' below.
            if (number.StartsWith(countryCode))
            {
                number = number.Substring(countryCode.Length);
            }

            if (number.StartsWith("+"))
            {
                number = "00" + number.Substring(1);
            }

            // Numbers of seven characters or fewer are left alone. With the setting false,
            // '12345678' (eight digits) becomes '012345678'.
            if (!_configurationManager.RemoveLeadingZero && number.Length > 7)
            {
                number = "0" + number;
            }

            return number;
        }
        catch (Exception)
        {
            _logger.LogError("Failed to format number '" + number + "'");
            return number;
        }
    }
}
