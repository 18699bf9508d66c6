/*
 * Stores the prevent-sleep preference as JSON in the user's local application data folder and
 * reads the file afresh on every access. A missing or unreadable file gives the default false, and
 * write failures are ignored.
 */
using System;
using System.IO;
using System.Text.Json;

namespace NormeTec.Desktop.UI;

/// <summary>
/// Preference: keep the machine awake while this host app is running.
/// Persisted per user so the toggle sticks across restarts.
/// </summary>
public static class UiSettingsStore
{
    public static bool PreventSleep
    {
        get => Read().PreventSleep;
        // Each set rewrites the whole file from a fresh read; if the write fails, a later get
        // returns the old value rather than the one set.
        set
        {
            var settings = Read();
            settings.PreventSleep = value;
            Write(settings);
        }
    }

    private static Settings Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings()
                : new Settings();
        }
        catch
        {
            return new Settings();
        }
    }

    private static void Write(Settings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
        }
        catch
        {
        }
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NormeTec",
        "ui-settings.json");

    private sealed class Settings
    {
        public bool PreventSleep { get; set; }
    }
}
