namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    /// <summary>
    /// Registers the <c>tel:</c> URI scheme.
    /// </summary>
    public interface ITelProtocolRegistrar
    {
        void Apply();
    }
}
