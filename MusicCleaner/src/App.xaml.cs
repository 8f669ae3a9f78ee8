/*
 * Registers logging handlers for unhandled exceptions on the UI dispatcher, the app domain and
 * unobserved tasks. It then loads localization and typography before WPF's own startup runs.
 */
using System.Windows;
using System.Windows.Threading;

namespace MusicCleaner;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Handlers are attached first, so failures during localization setup are also logged.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnTaskSchedulerUnobservedTaskException;
        Localization.LanguageCatalog.Initialize();
        // Typography depends on the culture that Initialize selects, so it must run after it.
        UiTypographyCatalog.Apply(Resources, Localization.LanguageCatalog.CurrentCulture);
        base.OnStartup(e);
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        DiagnosticsLog.Error("app.dispatcher_unhandled_exception", e.Exception);
        // Marking the exception handled keeps the app running after a UI-thread failure.
        e.Handled = true;
    }

    private static void OnCurrentDomainUnhandledException(object? sender, System.UnhandledExceptionEventArgs e)
    {
        // Exception objects that are not Exception instances are not logged.
        if (e.ExceptionObject is Exception exception)
        {
            DiagnosticsLog.Error(
                "app.domain_unhandled_exception",
                exception,
                new
                {
                    is_terminating = e.IsTerminating
                });
        }
    }

    private static void OnTaskSchedulerUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        DiagnosticsLog.Error("app.unobserved_task_exception", e.Exception);
        // Marking the exception observed stops it from being escalated further.
        e.SetObserved();
    }
}
