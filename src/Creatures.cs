using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace ContratsGages;

public static class Creatures
{
    // animaux hors scope du pacte : joueurs, vehicules, decoratifs...
    private static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase)
    {
        "player", "boat", "boatconstruction", "armorstand", "strawdummy", "trader", "villager",
        "butterfly", "fish", "salmon", "bell", "bellmini", "echochamber", "earthworm",
        "grub", "beemob", "elevator", "mechhelper", "libraryresonator",
        "skeletonwithloot", "skeletonarm", "tameddeer", "semitameddeer", "humanoid",
        "projectile", "item", "fallingblock", "lightning",
    };

    /// <summary>
    /// One list per language, built on first request and never rebuilt; every caller gets the same
    /// list instance.
    /// </summary>
    private static readonly Dictionary<string, List<CreatureDto>> cache = new();

    // identifiant public : domaine + categorie, une entree par couleur (horse-chestnut -> horse)
    public static string KeyOf(AssetLocation code)
    {
        // A path without a dash is its own species: "wolf" in the game domain gives "game:wolf".
        var segments = code.Path.Split('-');
        var species = segments[0];
        return code.Domain + ":" + species;
    }

    // tous les animaux du jeu, dedoublonnes par espece, dans la langue voulue
    public static List<CreatureDto> List(ICoreAPI api, string lang)
    {
        lang ??= "en";

        if (cache.TryGetValue(lang, out var hit)) return hit;

        var chosen = new Dictionary<string, (AssetLocation Code, int Score)>();

        foreach (var type in api.World.EntityTypes)
        {
            // Exclusion is tested on the first path segment only, the same species part that KeyOf
            // uses.
            if (type?.Code == null || Excluded.Contains(type.Code.Path.Split('-')[0])) continue;
            if (!HasHealth(type)) continue;

            var key = KeyOf(type.Code);
            var score = Score(type.Code.Path);

            // Strict comparison: on equal scores the first variant met in EntityTypes is kept.
            if (!chosen.TryGetValue(key, out var current) || score > current.Score)
                chosen[key] = (type.Code, score);
        }

        // Species whose resolved name comes out empty are dropped from the list.
        hit = chosen
            .Select(kv => new CreatureDto { Key = kv.Key, Name = NameOf(kv.Value.Code, lang) })
            .Where(c => c.Name.Length > 0)
            .OrderBy(c => c.Name, StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture, ignoreCase: true))
            .ToList();

        cache[lang] = hit;
        return hit;
    }

    // resout la cible d'une clause depuis sa cle -- null si l'animal n'existe plus
    public static CreatureDto Find(ICoreAPI api, string key, string lang)
    {
        if (string.IsNullOrEmpty(key)) return null;
        return List(api, lang).FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasHealth(EntityProperties type)
    {
        var behaviors = type.Server?.BehaviorsAsJsonObj;
        return behaviors != null && behaviors.Any(b => b?["code"]?.AsString() == "health");
    }

    // adulte mâle de base en tete : "brown-horse-male-adult".
    // bebes et petits en queue pour mourir au dedoublonnage.
    private static int Score(string path)
    {
        var score = 0;
        // "female" contains "male", hence the second test. "horse-male-adult" scores 3,
        // "horse-female-adult" 2, "horse-baby" -3.
        if (path.Contains("adult")) score += 2;
        if (path.Contains("male") && !path.Contains("female")) score += 1;
        if (path.Contains("baby") || path.Contains("pup")) score -= 3;
        return score;
    }

    // nom affiche : lang.item-creature-<path>, precisions entre parentheses retirees ("Horse (adult male brown)" -> "Horse")
    private static string NameOf(AssetLocation code, string lang)
    {
        var codeKey = (code.Domain == "game" ? "" : code.Domain + ":") + "item-creature-" + code.Path;
        var raw = Lang.GetL(lang, codeKey);

        // A missing entry comes back as the key itself; retry with the domain always spelled out,
        // "game:" included.
        if (raw == codeKey || raw.EndsWith("item-creature-" + code.Path, StringComparison.Ordinal))
            raw = Lang.GetL(lang, code.Domain + ":item-creature-" + code.Path);

        // les especes sans entree reviennent en cle brute
        if (raw.Contains("item-creature-")) raw = Prettify(code.Path.Split('-')[0]);

        // Only a parenthesis at the very end is removed; one in the middle of the name stays.
        return Regex.Replace(raw, @"\s*\([^)]*\)\s*$", "").Trim();
    }

    private static string Prettify(string word)
        => word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];
}
