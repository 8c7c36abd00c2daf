using System.Text.Json.Serialization;

namespace Ralneren.Csta.UniConnect.Integration.ThirdParty;

/// <summary>
/// Body returned by the third-party contact lookup.
/// </summary>
public sealed class ContactDetails
{
    /// <summary>
    /// Gets or sets the URI associated with the third party contact
    /// </summary>
    [JsonPropertyName("link")]
    public required string Link { get; set; }
}
