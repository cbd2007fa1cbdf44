namespace TelvaVel.Launcher.Models;

public sealed class PatchFileEntry
{
    /// <summary>
    /// Relative to the channel folder, with '/' between folders.
    /// </summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// Hex of the SHA-256 of the file, compared without regard to case.
    /// </summary>
    public string Sha256 { get; set; } = "";

    public long Size { get; set; }
}
