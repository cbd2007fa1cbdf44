/*
 * Holds the launcher's endpoints, install folder, client path and environment with defaults;
 * InstallDir stays empty until SettingsStore.Load fills it.
 */
namespace TelvaVel.Launcher.Models;

public sealed class LauncherSettings
{
    public string ApiBase { get; set; } = "https://game-portal.example";

    public string PatchBase { get; set; } = "https://game-portal.example/patch";

    public string InstallDir { get; set; } = "";

    public string ClientExeRelative { get; set; } = @"Client\TelvaVelClient.exe";

    public string EnvironmentName { get; set; } = "Production";
}
