/*
 * Starts the desktop window and writes unhandled UI exceptions to a crash log, marking them
 * handled so the app keeps running. Outside smoke mode, a per-user named instance admits one
 * running copy. Later launches signal that copy to restore from the tray and then exit, without
 * signalling when they were started by logon. A logon start hides to the tray, awaits the window's
 * Ready task, then calls StartOnLogin. Smoke mode runs UiSmoke off-screen and exits with code 1 on
 * failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
namespace SuperMiner.Desktop;

public partial class App : Application
{
    DesktopInstance instance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            // Failures while writing the log are swallowed so the handler itself cannot throw.
            // Setting Handled keeps the dispatcher from ending the process.
            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SuperMiner");
                Directory.CreateDirectory(directory);
                File.AppendAllText(
                    Path.Combine(directory, "crash.log"),
                    $"[{DateTime.Now:O}] {args.Exception}{Environment.NewLine}");
            }
            catch { }
            args.Handled = true;
        };
        var smoke = e.Args.Contains("--ui-smoke");
        var startedByLogon = e.Args.Contains("--startup");
        if (!smoke)
        {
            // The current user's SID goes into the mutex and event names, so different accounts
            // never share one instance.
            var suffix = WindowsIdentity.GetCurrent().User!.Value;
            // The restore callback runs on a thread-pool thread, so it is marshalled to the UI
            // dispatcher before it touches the window.
            instance = new DesktopInstance(suffix, () => Dispatcher.BeginInvoke(() =>
                ((MainWindow)MainWindow!)?.RestoreFromTray()));
            if (!instance.IsOwner)
            {
                if (!startedByLogon) instance.Activate();
                Shutdown();
                return;
            }
        }

        var window = new MainWindow(smoke);
        MainWindow = window;
        SessionEnding += (_, _) => window.PrepareForShutdown();
        if (smoke)
        {
            window.Left = -10000;
            window.Top = -10000;
            window.ShowInTaskbar = false;
        }
        window.Show();
        if (startedByLogon && !smoke)
        {
            window.HideToTray();
            await window.Ready;
            window.StartOnLogin();
        }
        if (smoke)
        {
            try
            {
                // The second argument, when present, is passed through; otherwise "ui-smoke" is
                // used.
                await UiSmoke.Run(window, e.Args.Length > 1 ? e.Args[1] : "ui-smoke");
                window.PrepareForShutdown();
                Shutdown();
            }
            catch (Exception ex)
            {
                // The path is relative, so the file lands in the current working directory.
                File.WriteAllText("ui-smoke-error.txt", ex.ToString());
                window.PrepareForShutdown();
                Shutdown(1);
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        instance?.Dispose();
        base.OnExit(e);
    }
}
