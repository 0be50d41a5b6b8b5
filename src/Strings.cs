using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace ContratsGages;

/// <summary>
/// Narrow wrapper around Lang for this mod's keys, prefixed 'contratsgages:'.
/// Texts are looked up in a given player's language when one is known, otherwise in the server's.
/// </summary>
internal static class L
{
    /// <summary>
    /// Every lookup in this class prepends this prefix except Game, so keys recorded for Render
    /// must be stored without it or they get it twice.
    /// </summary>
    public const string Prefix = "contratsgages:";

    /// <summary>In the server's language.</summary>
    public static string Get(string key, params object[] args) => Lang.Get(Prefix + key, args);

    /// <summary>In the given language; empty lang -> the server's.</summary>
    public static string In(string lang, string key, params object[] args) =>
        string.IsNullOrEmpty(lang) ? Lang.Get(Prefix + key, args) : Lang.GetL(lang, Prefix + key, args);

    /// <summary>In the language of a player (the server's when unknown).</summary>
    public static string For(IPlayer player, string key, params object[] args) =>
        In((player as IServerPlayer)?.LanguageCode, key, args);

    /// <summary>A base-game string (month names and the like), without the mod prefix.</summary>
    public static string Game(string lang, string key)
        => string.IsNullOrEmpty(lang) ? Lang.Get(key) : Lang.GetL(lang, key);

    /// <summary>The type of a contract, in the language of a player.</summary>
    public static string Kind(ContractKind kind, string lang = null) => In(lang, "kind-" + EnumKeys.Key(kind));

    /// <summary>The state of an engagement, in the language of a player.</summary>
    public static string State(EngagementState state, string lang = null) => In(lang, "state-" + EnumKeys.Key(state));

    /// <summary>The return rule of the goods in pledge, in the language of a player.</summary>
    public static string RemiseText(Remise remise, string lang = null) => In(lang, "remise-" + EnumKeys.Key(remise));

    /// <summary>The custodian of the goods, in the language of a player.</summary>
    public static string HolderText(Holder holder, string lang = null) => In(lang, "holder-" + EnumKeys.Key(holder));

    /// <summary>Renders a recorded key with its recorded string arguments (journal entries).</summary>
    public static string Render(string lang, string key, string[] args) => In(lang, key, args.Cast<object>().ToArray());

    /// <summary>A sum of money for a player.</summary>
    public static string Coins(int amount, string lang = null) => Money.Format(amount, lang);
}

/// <summary>An item accepted as currency, with its value.</summary>
public class CurrencyItem
{
    public string Code = "";
    /// <summary>
    /// Defaults to 1 when not set, so an item listed without a value still counts as one unit.
    /// </summary>
    public int Value = 1;
    public CurrencyItem() { }
}

/// <summary>
/// How the server settles sums: which mode applies, the language key of the unit and the items
/// accepted as currency.
/// </summary>
public class CurrencyInfo
{
    public const string None = "none";
    public const string PurseMode = "purse";
    public const string ItemsMode = "items";

    public bool NamedCoins;
    /// <summary>
    /// Expected to hold one of the three constants above; starts at None.
    /// </summary>
    public string Mode = None;
    /// <summary>The language key of the currency unit.</summary>
    public string UnitLangKey = "";
    /// <summary>
    /// Starts as an empty list rather than null, so it can be enumerated without a check.
    /// </summary>
    public List<CurrencyItem> Items = new();
}
