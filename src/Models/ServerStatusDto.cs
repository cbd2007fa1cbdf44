/*
 * Carries one snapshot of a realm's online state, player and queue counts, optional message and
 * capture time.
 */
namespace TelvaVel.Launcher.Models;

public sealed class ServerStatusDto
{
    public bool IsOnline { get; set; }

    public string RealmName { get; set; } = "";

    public int PlayerCount { get; set; }

    public int QueueCount { get; set; }

    public string? Message { get; set; }

    public DateTime CapturedAtUtc { get; set; }
}
