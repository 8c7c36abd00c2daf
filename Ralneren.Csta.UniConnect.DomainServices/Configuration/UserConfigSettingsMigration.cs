/*
 * Imports the settings of the earlier Windows release, which kept them as .NET application
 * settings in a user.config file under %LOCALAPPDATA%\<company>\Uni-Connect*\<version>\. The
 * newest such file wins; each <setting name="..."><value>...</value></setting> becomes one pair,
 * so names such as Extension or AutoMonitor carry over under the keys ConfigurationManager reads.
 */
using System.Xml.Linq;

namespace Ralneren.Csta.UniConnect.DomainServices.Configuration;

public sealed class UserConfigSettingsMigration : ILegacySettingsMigration
{
    private readonly string _root;

    public UserConfigSettingsMigration()
        : this(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) { }

    internal UserConfigSettingsMigration(string root)
    {
        _root = root;
    }

    public IReadOnlyDictionary<string, string> Load()
    {
        var values = new Dictionary<string, string>();
        try
        {
            var file = Directory.EnumerateDirectories(_root)
                .SelectMany(company => Directory.EnumerateDirectories(company, "Uni-Connect*"))
                .SelectMany(app => Directory.EnumerateFiles(app, "user.config", SearchOption.AllDirectories))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (file is null)
                return values;

            foreach (var setting in XDocument.Load(file).Descendants("setting"))
            {
                if (setting.Attribute("name")?.Value is { } name)
                    values[name] = setting.Element("value")?.Value ?? string.Empty;
            }
        }
        catch (Exception)
        {
            // A missing folder or an unreadable file means there is nothing to migrate.
        }

        return values;
    }
}
