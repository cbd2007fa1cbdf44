/*
 * Edits a copy of the launcher settings in a modal dialog and exposes the edited copy as Result
 * once the user saves.
 */
using System.Windows;
using TelvaVel.Launcher.Models;
using TelvaVel.Launcher.Services;

namespace TelvaVel.Launcher;

public partial class SettingsWindow : Window
{
    public LauncherSettings Result { get; private set; }

    public SettingsWindow(LauncherSettings current)
    {
        InitializeComponent();
        // The fields are copied, so cancelling leaves the caller's settings object unchanged.
        Result = new LauncherSettings
        {
            ApiBase = current.ApiBase,
            PatchBase = current.PatchBase,
            InstallDir = current.InstallDir,
            ClientExeRelative = current.ClientExeRelative,
        };
        TxtApiBase.Text = Result.ApiBase;
        TxtPatchBase.Text = Result.PatchBase;
        TxtInstallDir.Text = Result.InstallDir;
        TxtClientExe.Text = Result.ClientExeRelative;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Both base URLs are trimmed and lose any trailing slash; blank values get the defaults
        // below, except the client path, which may stay empty.
        Result.ApiBase = TxtApiBase.Text.Trim().TrimEnd('/');
        Result.PatchBase = TxtPatchBase.Text.Trim().TrimEnd('/');
        Result.InstallDir = TxtInstallDir.Text.Trim();
        Result.ClientExeRelative = TxtClientExe.Text.Trim();
        if (string.IsNullOrWhiteSpace(Result.ApiBase))
            Result.ApiBase = "https://game-portal.example";
        if (string.IsNullOrWhiteSpace(Result.PatchBase))
            Result.PatchBase = "https://game-portal.example/patch";
        if (string.IsNullOrWhiteSpace(Result.InstallDir))
            Result.InstallDir = SettingsStore.DefaultInstallDir();
        // Setting DialogResult to true makes ShowDialog return true, which the caller checks
        // before applying Result.
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
