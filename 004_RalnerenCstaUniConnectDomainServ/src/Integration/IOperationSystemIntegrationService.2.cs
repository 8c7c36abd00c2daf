namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    /// <summary>
    /// Opens files or URLs with the operating system's handlers.
    /// </summary>
    public interface IOperationSystemIntegrationService
    {
        void ExecuteInShell(string filePath);

        void ExecuteInBrowser(string url);
    }
}
