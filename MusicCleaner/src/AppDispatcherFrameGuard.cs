using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace MusicCleaner;

/// <summary>
/// WPF refuses to open a nested dispatcher frame (a modal dialog, a message box) while dispatcher
/// processing is suspended, for example from inside a layout pass, and throws
/// InvalidOperationException from Dispatcher.PushFrame. The guard logs that case and marks it
/// handled, so a dialog opened at the wrong moment is skipped instead of ending the run.
/// </summary>
internal static class AppDispatcherFrameGuard
{
    private static readonly ConditionalWeakTable<Dispatcher, object> InstalledDispatchers = new();

    /// <summary>
    /// Safe to call more than once for the same dispatcher; the handler is added only once.
    /// </summary>
    public static void Install(Dispatcher dispatcher)
    {
        if (!InstalledDispatchers.TryAdd(dispatcher, new object()))
        {
            return;
        }

        dispatcher.UnhandledException += OnDispatcherUnhandledException;
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (e.Exception is not InvalidOperationException
            || e.Exception.StackTrace?.Contains("System.Windows.Threading.Dispatcher.PushFrame", StringComparison.Ordinal) != true)
        {
            return;
        }

        DiagnosticsLog.Warning("app.dispatcher_frame_blocked", new { message = e.Exception.Message });
        e.Handled = true;
    }
}
