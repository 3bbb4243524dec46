/*
 * Self-checks for the single-instance handshake and for preferences persistence, each reported to
 * the check callback as a pass flag plus a description. Fresh GUID suffixes and a GUID-named key
 * under HKCU keep each run apart from a real install. The finally block deletes that key even when
 * a check throws.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace SuperMiner.Desktop;

static class DesktopChecks
{
    internal static void Run(string output, Action<bool, string> check)
    {
        using (var activated = new ManualResetEventSlim())
        {
            var suffix = "fixture." + Guid.NewGuid().ToString("N");
            // Both instances share one suffix, so the second finds the mutex already held. The
            // first stays alive throughout, because disposing it would release ownership.
            using var first = new DesktopInstance(suffix, activated.Set);
            using var second = new DesktopInstance(suffix, () => { });
            check(first.IsOwner && !second.IsOwner, "only first desktop instance owns mining session");
            second.Activate();
            // The listener fires on a thread-pool thread, so the test waits up to two seconds on
            // the event rather than reading a flag.
            check(activated.Wait(TimeSpan.FromSeconds(2)), "second launch signals existing window to restore");
        }

        var settingsDirectory = Path.Combine(output, "preferences-fixture");
        var runKey = @"Software\SuperMinerTests\" + Guid.NewGuid().ToString("N");
        var store = new PreferencesStore(settingsDirectory, runKey, "SyntheticStartup");
        try
        {
            var saved = new DesktopPreferences("stratum+ssl://localhost:3333", "synthetic-wallet",
                "synthetic-worker", "", "80", true, true, false);
            store.Save(saved, Environment.ProcessPath);
            var loaded = store.Load();
            check(loaded.Wallet == "synthetic-wallet" && loaded.Worker == "synthetic-worker"
                  && loaded.AutoStart && store.StartupRegistered, "remembered address and startup state restore");
            using (var startupKey = Registry.CurrentUser.OpenSubKey(runKey))
                check((string)startupKey.GetValue("SyntheticStartup") == $"\"{Environment.ProcessPath}\" --startup",
                    "quoted executable and startup flag registered in isolated test key");
            // With AutoStart off, Save builds no command and deletes the Run value.
            // StartupRegistered must then report it absent.
            store.Save(saved with { Remember = false, AutoStart = false }, Environment.ProcessPath);
            check(!store.StartupRegistered, "disabling options removes registration");
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(runKey, false);
        }
    }
}
