namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    /// <summary>
    /// Raises events when the machine goes to sleep and wakes up.
    /// </summary>
    public interface IPowerEvents
    {
        /// <summary>
        /// Raised once Start has been called.
        /// </summary>
        event EventHandler? Suspending;

        event EventHandler? Resumed;

        void Start();
    }
}
