namespace Ralneren.Csta.UniConnect.DomainServices
{
    /// <summary>
    /// Callbacks back into the main form so services can react to lifecycle
    /// events without depending on the form directly.
    /// </summary>
    public interface IMainForm
    {
        void NotifyOnConnectionClosed();

        void CloseApplication();

        void Minimize();
    }
}
