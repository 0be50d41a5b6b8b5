using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Util;

namespace ContratsGages;

public static class StackUtil
{
    /// <summary>Our own scrolls are paper — a contract or receipt is never also the deliverable.</summary>
    public static bool IsOwnPaper(ItemStack stack) => stack?.Collectible?.Code?.Domain == "contratsgages";

    public static string Name(ItemStack stack) => stack.GetName();

    /// <summary>In <paramref name="lang"/> when the asset has that lang entry — the reader's language on persisted listings.</summary>
    public static string Name(ItemStack stack, string lang)
    {
        if (string.IsNullOrEmpty(lang) || lang == Lang.CurrentLocale) return stack.GetName();
        var code = stack.Collectible.Code;
        var key = $"{code.Domain}:{(stack.Class == EnumItemClass.Block ? "block-" : "item-")}{code.Path}";
        var s = Lang.GetMatchingL(lang, key);
        // The lookup hands back the key when the entry is missing, and a '{' marks placeholders
        // needing arguments. Either case falls back to the current locale's name.
        return !string.IsNullOrEmpty(s) && s != key && !s.Contains('{') ? s : stack.GetName();
    }

    public static string Name(this StackData data, IWorldAccessor world, string lang = null)
    {
        var stack = data.Resolve(world);
        return stack == null ? data.Code : Name(stack, lang);
    }

    /// <summary>furrowplough:soil-*-verylow -> furrowplough:soil-*-*, so any nutrient level counts.</summary>
    public static string VariantPattern(string code)
    {
        var loc = new AssetLocation(code);
        int dash = loc.Path.LastIndexOf('-');
        // Only the last path segment is widened: game:soil-medium-verylow becomes
        // game:soil-medium-*. A path without an inner dash is kept whole.
        if (dash > 0) return loc.Domain + ":" + loc.Path.Substring(0, dash) + "-*";
        return loc.ToString();
    }

    public static bool Matches(ItemStack stack, string code, bool anyVariant)
    {
        // Empty stacks and this mod's own papers never match.
        if (stack?.Collectible?.Code == null || stack.StackSize <= 0 || IsOwnPaper(stack)) return false;
        var have = stack.Collectible.Code;
        // An exact code matches case-insensitively before any wildcard is tried.
        if (string.Equals(have.ToString(), code, StringComparison.OrdinalIgnoreCase)) return true;
        return anyVariant && WildcardUtil.Match(new AssetLocation(VariantPattern(code)), have);
    }

    /// <summary>
    /// Splits a submitted deposit into identical per-lot stacks. Every stack must divide evenly by the
    /// lot count — a partial remainder is refused rather than silently dropped. False also gives
    /// <paramref name="offender"/> the first stack that does not divide.
    /// </summary>
    public static bool TrySplitPerLot(IWorldAccessor world, List<ItemStack> deposit, int lots,
        out List<ItemStack> perLot, out ItemStack offender)
    {
        perLot = new List<ItemStack>();
        offender = null;

        // Merge identical stacks first so "6 hens split across two stacks of 3" divides as 6.
        var merged = new List<ItemStack>();
        foreach (var stack in deposit)
        {
            // Stacks are compared ignoring the game's ignored attributes. Merged entries are
            // clones, so summing never alters the submitted stacks.
            var existing = merged.FirstOrDefault(m => m.Equals(world, stack, GlobalConstants.IgnoredStackAttributes));
            if (existing != null) existing.StackSize += stack.StackSize;
            else merged.Add(stack.Clone());
        }

        foreach (var stack in merged)
        {
            // Lots must be at least 1, or this divides by zero. Seven pieces over two lots make
            // that stack the offender.
            if (stack.StackSize % lots != 0) { offender = stack; return false; }
            int remaining = stack.StackSize / lots;
            var col = stack.Collectible;
            int maxPerStack = Math.Max(1, col.MaxStackSize);
            while (remaining > 0)
            {
                var piece = stack.Clone();
                // One lot's share is split at the stack limit: 130 per lot with a max of 64 gives
                // 64, 64 and 2.
                piece.StackSize = Math.Min(remaining, maxPerStack);
                perLot.Add(piece);
                remaining -= piece.StackSize;
            }
        }
        return true;
    }

    public static List<ItemStack> ResolveAll(IEnumerable<StackData> data, IWorldAccessor world)
    {
        var result = new List<ItemStack>();
        foreach (var d in data)
        {
            var stack = d.Resolve(world);
            // Stacks whose code the world no longer knows are dropped silently.
            if (stack != null) result.Add(stack);
        }
        return result;
    }

    /// <summary>Repeats the per-lot set for every lot, one copy of each stack per lot.</summary>
    public static List<StackData> Multiply(IEnumerable<StackData> perLot, int lots)
    {
        var result = new List<StackData>();
        // Zero or negative lots yield an empty list.
        if (lots <= 0) return result;
        foreach (var s in perLot)
            for (int i = 0; i < lots; i++)
                result.Add(s.WithSize(s.Size));
        return result;
    }
}
