namespace Ralneren.Csta.UniConnect.DomainServices.Configuration
{
    /// <summary>
    /// Reads any pre-existing settings and returns them so they can be
    /// migrated once into the new store.
    /// </summary>
    public interface ILegacySettingsMigration
    {
        IReadOnlyDictionary<string, string> Load();
    }
}
