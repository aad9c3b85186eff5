/*
 * Keeps one running instance per Windows session. A named mutex detects a running copy, and a
 * later launch asks that copy to show its window through a named auto-reset event, unless it was
 * launched with --background. The first instance loads settings, resolves the startup scan
 * settings and collects warnings for the form. It sends unhandled exceptions from the UI thread,
 * the AppDomain and unobserved tasks to Report. It then runs a message loop that ends when the
 * main form closes or is disposed.
 */
using System.Threading;
using ValvoVia.Services;

namespace ValvoVia;

internal static class Program
{
    private const string InstanceMutexName = @"Local\ValvoVia.Instance";
    private const string ShowEventName = @"Local\ValvoVia.Show";

    private static MainForm? _mainForm;

    [STAThread]
    private static void Main(string[] args)
    {
        var backgroundStart = args.Contains("--background", StringComparer.OrdinalIgnoreCase);
        // The mutex is requested as initially owned, and first reports whether this process
        // created it. The using keeps it held until Main returns.
        using var instance = new Mutex(true, InstanceMutexName, out var first);
        if (!first)
        {
            // A second background launch exits silently instead of bringing the window forward.
            if (!backgroundStart)
            {
                SignalRunningInstance();
            }

            return;
        }

        using var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        ApplicationConfiguration.Initialize();
        // CatchException routes UI-thread exceptions to ThreadException instead of ending the
        // process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, eventArgs) => Report(eventArgs.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            if (eventArgs.ExceptionObject is Exception exception)
            {
                Report(exception);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            Report(eventArgs.Exception);
            // Marking the exception observed stops the runtime from escalating it after it has
            // been reported.
            eventArgs.SetObserved();
        };

        var initialWarnings = new List<string>();
        var settings = AppSettingsStore.Load(out var loadWarning);
        if (loadWarning != null)
        {
            initialWarnings.Add(loadWarning);
        }

        var startup = ScanSettingsStartup.Resolve(args, settings, initialWarnings);
        var startupSettings = startup.Settings;
        // A generated password is remembered only when the settings loaded without a warning.
        if (startup.PasswordGenerated && loadWarning == null)
        {
            ScanSettingsStartup.RememberGeneratedPassword(settings, startupSettings.Password, initialWarnings);
        }

        var mainForm = new MainForm(startupSettings, settings, backgroundStart, initialWarnings);
        _mainForm = mainForm;
        // Reading Handle forces the window handle to be created, so BeginInvoke from the show
        // signal works even when a background start never shows the form.
        _ = mainForm.Handle;

        using var showSignalRegistration = new ShowSignalRegistration(showSignal, mainForm);
        // The context has no main form, so hiding the form leaves the loop running; only the
        // FormClosed and Disposed handlers end it.
        var applicationContext = new ApplicationContext();
        mainForm.FormClosed += (_, _) => applicationContext.ExitThread();
        mainForm.Disposed += (_, _) => applicationContext.ExitThread();

        if (backgroundStart)
        {
            mainForm.StartInBackground();
        }
        else
        {
            mainForm.Show();
        }

        Application.Run(applicationContext);
    }

    private static void SignalRunningInstance()
    {
        try
        {
            // If the first instance has not yet created the event, OpenExisting throws, and the
            // show request is dropped.
            using var show = EventWaitHandle.OpenExisting(ShowEventName);
            show.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
        }
    }

    private static void Report(Exception exception)
    {
        try
        {
            // The form reports the error when it exists and is not disposed. Otherwise, or if
            // reporting throws, a message box is shown, and every failure is swallowed so the
            // handler itself never throws.
            if (_mainForm is { IsDisposed: false } form)
            {
                form.ReportError(exception);
                return;
            }
        }
        catch
        {
        }

        try
        {
            MessageBox.Show(exception.Message, "ValvoVia", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        {
        }
    }

    /// <summary>
    /// 이미 실행 중인 인스턴스가 보낸 창 표시 요청을 UI 스레드에서 받아 처리한다.
    /// 폼이 살아 있을 때만 호출을 넣어 폼 소멸 후 실행을 막는다.
    /// </summary>
    private sealed class ShowSignalRegistration : IDisposable
    {
        private readonly RegisteredWaitHandle _handle;

        public ShowSignalRegistration(WaitHandle signal, MainForm form)
        {
            // With an infinite timeout and executeOnlyOnce false, the callback runs on the thread
            // pool for every signal and moves the show call onto the UI thread. An
            // InvalidOperationException, thrown when the handle is already gone, is ignored.
            _handle = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) =>
            {
                try
                {
                    if (!form.IsDisposed)
                    {
                        form.BeginInvoke(new Action(form.ShowMainWindow));
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }, null, Timeout.Infinite, false);
        }

        public void Dispose()
        {
            // Declared after showSignal, the registration is disposed first, so callbacks stop
            // before the event handle is closed.
            _handle.Unregister(null);
        }
    }
}
