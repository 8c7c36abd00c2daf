/*
 * Contract for turning raw captured text into the number that is passed to MakeCall.
 */
namespace Ralneren.Csta.UniConnect.DomainServices.Formatting;

public interface INumberFormatter
{
    string FormatNumber(string number);
}
