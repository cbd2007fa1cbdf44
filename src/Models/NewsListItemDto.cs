/*
 * Holds one news item's Title, which defaults to an empty string.
 */
namespace TelvaVel.Launcher.Models;

public sealed class NewsListItemDto
{
    public string Title { get; set; } = "";
}
