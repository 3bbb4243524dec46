/*
 * Persists desktop preferences as JSON and mirrors AutoStart into a per-user Run value holding the
 * quoted executable plus --startup. Save validates the startup command before writing anything.
 * Load returns null when no file exists yet.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace SuperMiner.Desktop;

sealed record DesktopPreferences(string Pool, string Wallet, string Worker, string Pin,
    string Duty, bool Remember, bool AutoStart, bool Testnet);

sealed class PreferencesStore
{
    readonly string path;
    readonly string directory;
    readonly string runKey;
    readonly string valueName;
    public PreferencesStore(string directory,
        string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run",
        string valueName = "SuperMiner")
    {
        this.directory = directory;
        this.runKey = runKey;
        this.valueName = valueName;
        path = Path.Combine(directory, "desktop.json");
    }

    internal DesktopPreferences Load()
        => File.Exists(path)
            ? JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllText(path))
            : null;

    internal static string StartupCommand(string executable)
    {
        // Relative paths, paths containing quotes and missing files are all rejected, because the
        // Run value has to name a fixed executable that can be quoted.
        if (!Path.IsPathFullyQualified(executable) || executable.Contains('"') || !File.Exists(executable))
            throw new IOException("请先解压到固定目录，再开启自启。");
        var command = $"\"{executable}\" --startup";
        // For example, a 250-character path plus 2 quotes plus the 10 characters of " --startup"
        // makes 262, which is rejected.
        if (command.Length > 260)
            throw new IOException("程序路径过长，请解压到更短的目录后开启自启。");
        return command;
    }
    internal void Save(DesktopPreferences preferences, string executable)
    {
        var command = preferences.AutoStart ? StartupCommand(executable) : null;
        // Both validation failures throw before the file or the registry is touched.
        if (preferences.AutoStart && !preferences.Remember)
            throw new InvalidDataException("开机挖矿需要记住地址。");

        Directory.CreateDirectory(directory);
        var temporary = path + ".tmp";
        // The file is written to a temporary path and then moved over the target with overwrite,
        // so a failed write leaves the previous desktop.json intact.
        File.WriteAllText(temporary, JsonSerializer.Serialize(preferences));
        File.Move(temporary, path, true);
        using var startupKey = Registry.CurrentUser.CreateSubKey(runKey, true);
        // Passing false makes DeleteValue tolerate an absent value, so disabling twice is
        // harmless.
        if (command is null) startupKey.DeleteValue(valueName, false);
        else startupKey.SetValue(valueName, command, RegistryValueKind.String);
    }
    internal bool StartupRegistered
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(runKey);
            // A missing key and a non-string value both count as unregistered.
            return key?.GetValue(valueName) is string;
        }
    }
}
