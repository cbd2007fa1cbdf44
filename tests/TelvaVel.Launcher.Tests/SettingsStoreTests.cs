using TelvaVel.Launcher.Models;
using TelvaVel.Launcher.Services;

namespace TelvaVel.Launcher.Tests;

public sealed class SettingsStoreTests
{
    public SettingsStoreTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.SettingsPath)!);
        File.Delete(SettingsStore.SettingsPath);
    }

    [Fact]
    public void SaveThenLoad_GivesTheValuesBack()
    {
        SettingsStore.Save(new LauncherSettings
        {
            ApiBase = "https://realm.test",
            PatchBase = "https://realm.test/patch",
            InstallDir = "/games/telvavel",
            ClientExeRelative = "bin/client.exe",
        });

        var s = SettingsStore.Load();

        Assert.Equal(("https://realm.test", "https://realm.test/patch", "/games/telvavel", "bin/client.exe"),
            (s.ApiBase, s.PatchBase, s.InstallDir, s.ClientExeRelative));
    }

    [Fact]
    public void Load_ResetsASavedLocalAddressToTheDefault()
    {
        SettingsStore.Save(new LauncherSettings { ApiBase = "http://localhost:5080", PatchBase = "http://127.0.0.1:5080/patch" });

        var s = SettingsStore.Load();

        // InstallDir was left unset when saving and comes back as DefaultInstallDir().
        Assert.Equal(("https://game-portal.example", "https://game-portal.example/patch", SettingsStore.DefaultInstallDir()),
            (s.ApiBase, s.PatchBase, s.InstallDir));
    }

    [Fact]
    public void Load_UnreadableFileGivesDefaultsWithInstallDir()
    {
        File.WriteAllText(SettingsStore.SettingsPath, "{ not json");

        var s = SettingsStore.Load();

        Assert.Equal(("https://game-portal.example", SettingsStore.DefaultInstallDir()), (s.ApiBase, s.InstallDir));
    }
}
