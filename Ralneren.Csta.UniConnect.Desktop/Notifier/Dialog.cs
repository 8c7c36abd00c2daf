/*
 * Builds OK and yes/no windows in code and exposes each as a task that completes when its window
 * closes. ShowBlocking lets synchronous callers use them: on the UI thread it only starts
 * ShowAsync, and from any other thread it runs ShowAsync on the dispatcher and waits for it. Both
 * dialog methods take the first visible desktop window as owner, show modally when one exists and
 * otherwise non-modally, and finish a TaskCompletionSource from the Closed event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Ralneren.Csta.UniConnect.Desktop.Notifier;

/// <summary>
/// Small modal-dialog helper for the Avalonia desktop host. The domain-layer
/// notifier contract is synchronous, so the blocking wrapper marshals to the
/// UI thread and waits for the async task to complete.
/// </summary>
internal static class Dialog
{
    public static void ShowBlocking(string title, string message)
    {
        // CheckAccess is true on the UI thread, where blocking on a task that itself needs the UI
        // thread could never finish.
        if (Dispatcher.UIThread.CheckAccess())
        {
            // The task is discarded, so a caller on the UI thread returns while the dialog is
            // still open.
            _ = ShowAsync(title, message);
            return;
        }

        // GetResult holds the calling thread until the dispatched task, and with it the dialog,
        // has completed.
        Dispatcher.UIThread.InvokeAsync(() => ShowAsync(title, message)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Shows a warning dialog owned by the first visible window. When
    /// <paramref name="ownedByMainWindow"/> is false, opens non-modal without an owner.
    /// </summary>
    public static async Task ShowAsync(string title, string message, bool ownedByMainWindow = true)
    {
        // Owner stays null when none is requested or when no window is visible; either way the
        // dialog then opens non-modal and centered on screen.
        var owner = ownedByMainWindow ? GetOwnerWindow() : null;
        var completion = new TaskCompletionSource();

        var ok = new Button
        {
            Content = "OK",
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 88,
        };

        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = true,
            Topmost = true,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 18,
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    ok,
                },
            },
        };

        ok.Click += (_, _) => dialog.Close();
        // Closed is the one place that finishes the task, whether the button, the window frame or
        // code closed the window.
        dialog.Closed += (_, _) => completion.TrySetResult();
        // Activating on open, together with Topmost, brings the dialog to the front and gives it
        // focus.
        dialog.Opened += (_, _) => dialog.Activate();

        if (owner is not null)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            // Show returns at once, so the await below is what keeps ShowAsync pending until the
            // window closes; after ShowDialog that task is already done.
            dialog.Show();
        }

        await completion.Task;
    }

    /// <summary>
    /// Shows a yes/no confirmation dialog and returns whether the user chose yes.
    /// When <paramref name="ownedByMainWindow"/> is false, opens non-modal without an owner.
    /// </summary>
    public static async Task<bool> ConfirmAsync(string title, string message, bool ownedByMainWindow = true)
    {
        var owner = ownedByMainWindow ? GetOwnerWindow() : null;
        var completion = new TaskCompletionSource<bool>();

        var yes = new Button
        {
            Content = "Ja",
            MinWidth = 88,
            IsDefault = true,
        };

        // IsCancel makes Escape act as Nej, and IsDefault on the other button makes Enter act as
        // Ja.
        var no = new Button
        {
            Content = "Nej",
            MinWidth = 88,
            IsCancel = true,
        };

        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = true,
            Topmost = true,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 18,
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { no, yes },
                    },
                },
            },
        };

        // Closing the window without a button, for example from its title bar, leaves this false,
        // so it counts as no.
        var result = false;
        yes.Click += (_, _) => { result = true; dialog.Close(); };
        no.Click += (_, _) => { result = false; dialog.Close(); };
        dialog.Closed += (_, _) => completion.TrySetResult(result);
        dialog.Opened += (_, _) => dialog.Activate();

        if (owner is not null)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            dialog.Show();
        }

        return await completion.Task;
    }

    /// <summary>
    /// Returns null when there is no application, its lifetime is not a classic desktop one, or no
    /// window is visible; otherwise it returns the first visible window in the lifetime's Windows
    /// order.
    /// </summary>
    private static Window? GetOwnerWindow()
    {
        return (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.Windows.FirstOrDefault(w => w.IsVisible);
    }
}
