/*
 * Init-only holder of a user's numeric and string identifiers, names, two tokens and avatar URL;
 * every string defaults to empty.
 */
namespace FenlaRex.Models;

public class UserSession
{
    public int UserId { get; init; }
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Token { get; init; } = "";

    public string NumericUserId { get; init; } = "";

    public string AppToken { get; init; } = "";
    public string AvatarUrl { get; init; } = "";

    public string Uuid { get; init; } = "";
}
