/*
 * Its only member is a parameterless Apply that returns nothing.
 */
namespace Ralneren.Csta.UniConnect.DomainServices.Integration;

public interface ITelProtocolRegistrar
{
    void Apply();
}
