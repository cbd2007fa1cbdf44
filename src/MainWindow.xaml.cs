/*
 * Drives the launcher's main window. On load it fetches realm status and news through ApiClient,
 * then syncs the launcher and client channels through PatchService. Signing in stores an
 * AuthResponse, and its token and username are passed to the started client through environment
 * variables. One _busy flag, set only by SetBusy, disables the action buttons while an operation
 * runs, and login, repair and patch runs return early while it is set. Saved settings replace
 * _settings, reconfigure the API base and start a new status, news and patch pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TelvaVel.Launcher.Models;
using TelvaVel.Launcher.Services;

namespace TelvaVel.Launcher;

public partial class MainWindow : Window
{
    private readonly ApiClient _api = new();
    private readonly PatchService _patch = new();
    /// <summary>
    /// Null until a login succeeds; Play only hands credentials to the client when this is set.
    /// </summary>
    private AuthResponse? _auth;
    private LauncherSettings _settings = SettingsStore.Load();
    /// <summary>
    /// Replaced on each patch run and cancelled by OnClosed, so a sync still in progress is told to
    /// stop.
    /// </summary>
    private CancellationTokenSource? _patchCts;
    /// <summary>
    /// Guards against overlapping operations; it is written only through SetBusy so the button
    /// states always match it.
    /// </summary>
    private bool _busy;

    public MainWindow()
    {
        InitializeComponent();
        // Makes sure the install directory exists before the first patch pass works in it.
        Directory.CreateDirectory(_settings.InstallDir);
        ApplyApi();
        // The refresh starts once the window is shown, so status, news and patching begin without
        // any user action.
        Loaded += async (_, _) => await RefreshPublicAsync();
    }

    private void ApplyApi() => _api.Configure(_settings.ApiBase);

    private async Task RefreshPublicAsync()
    {
        // The API base is re-applied on every refresh, so a changed setting takes effect on the
        // next pass.
        ApplyApi();
        var (status, statusErr) = await _api.GetStatusAsync();
        if (status is not null)
        {
            // Produces text such as "Realm — ONLINE — 12 players", and " — message" is appended
            // only when the server message is not blank.
            TxtStatusLine.Text = $"{status.RealmName} — {(status.IsOnline ? "ONLINE" : "OFFLINE")} — {status.PlayerCount} players" +
                (string.IsNullOrWhiteSpace(status.Message) ? "" : " — " + status.Message);
            TxtStatusLine.Foreground = status.IsOnline
                ? (SolidColorBrush)FindResource("OkBrush")
                : (SolidColorBrush)FindResource("DangerBrush");
        }
        else
        {
            TxtStatusLine.Text = "Status unavailable: " + statusErr;
            TxtStatusLine.Foreground = (SolidColorBrush)FindResource("MutedBrush");
        }

        // A news failure only clears the list and is logged; it does not affect the status line or
        // the patch run.
        var (news, newsErr) = await _api.GetNewsAsync();
        if (news is not null)
            LstNews.ItemsSource = news;
        else
        {
            LstNews.ItemsSource = null;
            LauncherLog.Write("News error: " + newsErr);
        }

        // Every refresh ends in a normal sync, which is skipped without notice if another
        // operation holds _busy.
        await RunPatchAsync(forceRecheck: false);
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var username = TxtUsername.Text.Trim();
        // The username is trimmed but the password is taken exactly as typed; if either is empty,
        // no request is sent.
        var password = TxtPassword.Password;
        if (username.Length == 0 || password.Length == 0)
        {
            TxtLoginResult.Text = "Enter username and password.";
            return;
        }

        SetBusy(true);
        try
        {
            ApplyApi();
            LauncherLog.Write("Login attempt for " + username);
            // LoginAsync reports failures through err instead of throwing; a missing auth with a
            // null err shows "Login failed.".
            var (auth, err) = await _api.LoginAsync(username, password);
            if (auth is null)
            {
                TxtLoginResult.Text = err ?? "Login failed.";
                TxtLoginResult.Foreground = (SolidColorBrush)FindResource("DangerBrush");
                LauncherLog.Write("Login failed: " + err);
                return;
            }

            _auth = auth;
            TxtLoginResult.Text = "Signed in as " + auth.Username;
            TxtLoginResult.Foreground = (SolidColorBrush)FindResource("OkBrush");
            LauncherLog.Write($"Login OK account={auth.AccountId}");
        }
        finally { SetBusy(false); }
    }

    private async void BtnRepair_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await RunPatchAsync(forceRecheck: true);
    }

    private void BtnPlay_Click(object sender, RoutedEventArgs e)
    {
        // Tries the configured relative path first, then a fixed client\TelvaVelClient.exe
        // fallback; the warning still shows the configured path.
        var exe = Path.Combine(_settings.InstallDir, _settings.ClientExeRelative);
        if (!File.Exists(exe))
        {
            var alt = Path.Combine(_settings.InstallDir, "client", "TelvaVelClient.exe");
            if (File.Exists(alt)) exe = alt;
        }

        if (!File.Exists(exe))
        {
            MessageBox.Show(
                "Client not found at:\n" + Path.Combine(_settings.InstallDir, _settings.ClientExeRelative) +
                "\n\nPatch client channel or set path in Settings.",
                "Play", MessageBoxButton.OK, MessageBoxImage.Warning);
            LauncherLog.Write("Play: missing client exe");
            return;
        }

        try
        {
            // UseShellExecute must be false for the Environment entries below to reach the child
            // process, and the client runs from its own folder.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                UseShellExecute = false,
            };
            // Without a login, the client starts with no credentials in its environment.
            if (_auth is not null)
            {
                psi.Environment["TELVAVEL_ACCESS_TOKEN"] = _auth.AccessToken;
                psi.Environment["TELVAVEL_USERNAME"] = _auth.Username;
            }

            Process.Start(psi);
            LauncherLog.Write("Started client: " + exe);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Play failed", MessageBoxButton.OK, MessageBoxImage.Error);
            LauncherLog.Write("Play error: " + ex.Message);
        }
    }

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog edits a copy, and _settings changes only when the user saves.
        var win = new SettingsWindow(_settings) { Owner = this };
        if (win.ShowDialog() == true)
        {
            _settings = win.Result;
            SettingsStore.Save(_settings);
            Directory.CreateDirectory(_settings.InstallDir);
            ApplyApi();
            LauncherLog.Write("Settings saved ApiBase=" + _settings.ApiBase + " PatchBase=" + _settings.PatchBase);
            // Not awaited, so the handler returns at once; if a patch is running, the refresh's
            // own patch step is skipped.
            _ = RefreshPublicAsync();
        }
    }

    private void BtnViewLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LauncherLog.LogPath)!);
            // An empty file is created so the shell has something to open before anything has been
            // logged.
            if (!File.Exists(LauncherLog.LogPath))
                File.WriteAllText(LauncherLog.LogPath, "");
            // Shell execution opens the log in the application the system associates with it.
            Process.Start(new ProcessStartInfo
            {
                FileName = LauncherLog.LogPath,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Log", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task RunPatchAsync(bool forceRecheck)
    {
        if (_busy) return;
        SetBusy(true);
        // The earlier token is cancelled before it is replaced with a new one.
        _patchCts?.Cancel();
        _patchCts = new CancellationTokenSource();
        var ct = _patchCts.Token;

        // Progress created here captures the UI context, so these callbacks update controls on the
        // UI thread; a fraction of 0.42 shows as 42.
        var progress = new Progress<(double fraction, string speed, string status)>(p =>
        {
            ProgressBar.Value = p.fraction * 100;
            TxtSpeed.Text = p.speed;
            TxtProgress.Text = p.status;
        });

        try
        {
            LauncherLog.Write(forceRecheck ? "Repair/recheck start" : "Patch sync start");
            // The launcher channel is synced before the client; an exception in the launcher
            // channel skips the client channel for this run.
            foreach (var channel in new[] { "launcher", "client" })
            {
                // Cancellation is checked between channels and also passed into each download and
                // sync call.
                ct.ThrowIfCancellationRequested();
                var manifest = await _patch.DownloadManifestAsync(_settings.PatchBase, channel, ct);
                await _patch.SyncChannelAsync(manifest, _settings.InstallDir, channel, forceRecheck, progress, ct);
            }

            TxtProgress.Text = forceRecheck ? "Repair complete." : "Patch complete.";
            LauncherLog.Write(TxtProgress.Text);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in the UI only and is not written to the log.
            TxtProgress.Text = "Patch cancelled.";
        }
        catch (Exception ex)
        {
            TxtProgress.Text = "Patch error: " + ex.Message;
            LauncherLog.Write($"Patch error: {ex}");
        }
        finally
        {
            // The buttons are always re-enabled, even after an error or a cancellation.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Login, Repair, Play and Settings are disabled together, while View log stays usable.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        BtnLogin.IsEnabled = !busy;
        BtnRepair.IsEnabled = !busy;
        BtnPlay.IsEnabled = !busy;
        BtnSettings.IsEnabled = !busy;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops any running patch and releases the HttpClient that ApiClient holds.
        _patchCts?.Cancel();
        _api.Dispose();
        base.OnClosed(e);
    }
}
