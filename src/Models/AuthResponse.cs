namespace TelvaVel.Launcher.Models;

public sealed class AuthResponse
{
    /// <summary>
    /// Passed to the client as TELVAVEL_ACCESS_TOKEN.
    /// </summary>
    public string AccessToken { get; set; } = "";

    public string Username { get; set; } = "";

    public long AccountId { get; set; }
}
