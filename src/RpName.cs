using System;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace ContratsGages;

/// <summary>
/// The character's world name (the displaynames mod, or anything that sets a name tag) where there is one;
/// otherwise the account name as-is. Display only — never part of an identity or an authorization.
/// </summary>
public static class RpName
{
    /// <summary>Longest display name kept.</summary>
    public const int MaxLength = 48;

    public static string Of(IPlayer player)
    {
        if (player == null) return "?";
        string tag = null;
        try { tag = player.Entity?.GetBehavior<Vintagestory.GameContent.EntityBehaviorNameTag>()?.DisplayName; }
        catch (Exception) { tag = null; }
        return Clean(tag, player.PlayerName);
    }

    /// <summary>Strips markup, line breaks and a trailing " (account)" from a name tag; falls back to the account name.</summary>
    public static string Clean(string tag, string account)
    {
        if (string.IsNullOrWhiteSpace(tag)) return account;
        var name = Regex.Replace(tag, "<[^>]*>", "").Replace('\n', ' ').Trim();
        var suffix = " (" + account + ")";
        if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            name = name[..^suffix.Length].Trim();
        if (name.Length > MaxLength) name = name[..MaxLength];
        return name.Length > 0 ? name : account;
    }
}
