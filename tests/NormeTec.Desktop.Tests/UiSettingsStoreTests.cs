/*
 * Checks that UiSettingsStore.PreventSleep defaults to false, persists true, and reads false again
 * once its JSON file is corrupted.
 */
using NormeTec.Desktop.UI;

namespace NormeTec.Desktop.Tests;

public class UiSettingsStoreTests
{
    [Fact]
    public void PreventSleep_PersistsAndReadsFalseFromACorruptFile()
    {
        // A fresh data folder means the first read finds no settings file; the file is later
        // written under NormeTec/ui-settings.json inside it.
        var folder = TestEnvironment.UseFreshAppDataFolder();
        Assert.False(UiSettingsStore.PreventSleep);

        UiSettingsStore.PreventSleep = true;
        Assert.True(UiSettingsStore.PreventSleep);

        File.WriteAllText(Path.Combine(folder, "NormeTec", "ui-settings.json"), "{ not json");
        Assert.False(UiSettingsStore.PreventSleep);
    }
}
