/*
 * Turns launch at Windows sign-in on or off by writing or removing a value under the current
 * user's Run key, and reports whether that value is present.
 */
using System;
using Microsoft.Win32;

namespace NormeTec.Desktop.UI;

/// <summary>
/// Launch the desktop app automatically when the user signs in to Windows, using the standard
/// HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run key (per-user, no elevation).
/// </summary>
public static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "NormeTec";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var value = key?.GetValue(ValueName) as string;
            // Checks only that a non-blank value exists, not that it points at the current
            // executable.
            return !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
            return false;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
        {
            var exePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Cannot determine the NormeTec executable path.");
            // Quoted so that a path containing spaces is read as one command.
            key.SetValue(ValueName, "\"" + exePath + "\"");
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
