/*
 * Shape of the contact lookup response, where JSON "link" binds to the required Link.
 */
using System.Text.Json.Serialization;

namespace Ralneren.Csta.UniConnect.Integration.ThirdParty;

public sealed class ContactDetails
{
    [JsonPropertyName("link")]
    public required string Link { get; set; } 
}
