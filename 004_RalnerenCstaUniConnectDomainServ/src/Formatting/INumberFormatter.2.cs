namespace Ralneren.Csta.UniConnect.DomainServices.Formatting
{
    /// <summary>
    /// Turns free-form input into a dialable string.
    /// </summary>
    public interface INumberFormatter
    {
        string FormatNumber(string number);
    }
}
