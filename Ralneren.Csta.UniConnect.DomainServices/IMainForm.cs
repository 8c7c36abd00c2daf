/*
 * Lets handlers reach the main window; the relogin handler calls CloseApplication when access is
 * refused.
 */
namespace Ralneren.Csta.UniConnect.DomainServices;

public interface IMainForm
{
    void NotifyOnConnectionClosed();

    void CloseApplication();

    void Minimize();
}
