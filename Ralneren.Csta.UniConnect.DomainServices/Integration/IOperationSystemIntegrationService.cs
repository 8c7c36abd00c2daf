/*
 * Hands a file path to the shell or a URL to the browser.
 */
namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    public interface IOperationSystemIntegrationService
    {
        void ExecuteInShell(string filePath);

        void ExecuteInBrowser(string url);
    }
}
