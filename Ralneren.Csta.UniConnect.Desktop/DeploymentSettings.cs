namespace Ralneren.Csta.UniConnect.Desktop;

/// <summary>
/// The "Deployment" section of appsettings.json: the environment this package was built for. A
/// blank environment marks a local build.
/// </summary>
public sealed class DeploymentSettings
{
    public string Environment { get; set; } = string.Empty;

    public bool IsProduction => string.Equals(Environment, "Production", StringComparison.OrdinalIgnoreCase);
}
