/*
 * Persists launcher settings as indented camelCase JSON in a file under the user's local
 * application data folder. Load repairs what it reads: an empty install directory gets the
 * default, and API or patch bases that are blank or point at a loopback host are reset to the
 * built-in addresses. It also forces the environment name back to its fixed value. A missing file,
 * a null result, or any read or parse failure yields fresh defaults instead of an exception, while
 * Save creates the folder first and overwrites the file.
 */
using System.IO;
using System.Text.Json;
using TelvaVel.Launcher.Models;

namespace TelvaVel.Launcher.Services;

public static class SettingsStore
{
    public static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelvaVel",
            "launcher-settings.json");

    /// <summary>
    /// There is no case-insensitive option here, so Load binds only keys in the camelCase form that
    /// Save writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var s = JsonSerializer.Deserialize<LauncherSettings>(json, JsonOpts);
                if (s != null)
                {
                    if (string.IsNullOrWhiteSpace(s.InstallDir))
                    {
                        s.InstallDir = DefaultInstallDir();
                    }

                    var apiWrong = string.IsNullOrWhiteSpace(s.ApiBase)
                                   || s.ApiBase.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                                   || s.ApiBase.Contains("localhost", StringComparison.OrdinalIgnoreCase);
                    if (apiWrong)
                    {
                        s.ApiBase = "https://game-portal.example";
                    }

                    var patchWrong = string.IsNullOrWhiteSpace(s.PatchBase)
                                     || s.PatchBase.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                                     || s.PatchBase.Contains("localhost", StringComparison.OrdinalIgnoreCase);
                    if (patchWrong)
                    {
                        s.PatchBase = "https://game-portal.example/patch";
                    }

                    // The environment name is overwritten on every successful load, whatever the
                    // file held.
                    s.EnvironmentName = "Production";
                    return s;
                }
            }
        }
        catch
        {
            // ignore
        }

        // Reached on a missing file, a null deserialization, or any swallowed exception, so Load
        // never throws.
        return new LauncherSettings { InstallDir = DefaultInstallDir() };
    }

    /// <summary>
    /// Exceptions from creating the folder or writing the file propagate to the caller.
    /// </summary>
    public static void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOpts));
    }

    /// <summary>
    /// The default install directory is the same folder that holds the settings file.
    /// </summary>
    public static string DefaultInstallDir() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelvaVel");
}
