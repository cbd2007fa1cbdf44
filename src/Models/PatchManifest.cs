namespace TelvaVel.Launcher.Models;

public sealed class PatchManifest
{
    public string Channel { get; set; } = "";

    public string Version { get; set; } = "";

    /// <summary>
    /// Folder the files are downloaded from; empty means the folder the manifest came from.
    /// </summary>
    public string BaseUrl { get; set; } = "";

    public List<PatchFileEntry> Files { get; set; } = new();
}
