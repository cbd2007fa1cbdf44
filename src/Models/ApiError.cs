/*
 * Holds one optional Message string, null when none is set.
 */
namespace TelvaVel.Launcher.Models;

public sealed class ApiError
{
    public string? Message { get; set; }
}
