using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ContratsGages;

/// <summary>
/// The currency resolved once from the settings: the salarycoin purse, the declared Currency items, the
/// ArmAnyCoin coins, or else the game's rusty gear. Formats amounts, reads balances and takes payments.
/// </summary>
public static class Money
{
    /// <summary>
    /// Every member below reads this, and Format reads UnitLangKey.Length, so UnitLangKey must
    /// never be null.
    /// </summary>
    public static CurrencyInfo Info = new();

    public static bool Enabled => Info.Mode != "none";
    public static bool IsPurse => Info.Mode == "purse";

    /// <summary>The family by definition — not by whichever member a server registered first.</summary>
    public static CurrencyItem[] AnyCoins => new[] { 1000, 500, 100, 50, 10, 5, 1 }.Select(v => new CurrencyItem { Code = Purse.CoinCode(v).ToString(), Value = v }).ToArray();

    /// <summary>The game's own fallback unit: a rusty gear of value 1.</summary>
    public static readonly CurrencyItem[] RustyGears = [new() { Code = "game:gear-rusty", Value = 1 }];

    public static CurrencyInfo Resolve(ICoreAPI api, CgConfig cfg)
    {
        var info = new CurrencyInfo();
        if (!cfg.CoinsEnabled) return info;

        bool anyCoin = Purse.HasAnyCoin(api);

        if (cfg.UseCoinPurse && Purse.HasSalaryCoin(api))
        {
            info.Mode = "purse";
            info.NamedCoins = true;
            // In purse mode the ArmAnyCoin family is kept only so CoinValue can price loose coins;
            // without that mod the list is empty and every stack is worth 0.
            info.Items = anyCoin ? Valid(api, AnyCoins) ?? new() : new();
            return info;
        }

        List<CurrencyItem> items = null;
        if (cfg.Currency.Count > 0)
        {
            items = Valid(api, cfg.Currency);
            // Declared without a known denomination of 1: say so rather than fall back invisibly.
            if (items == null) api.Logger.Warning("[ContratsGages] The Currency setting needs at least one known item of value 1; using the default currency.");
        }
        // ArmAnyCoin coins are used only when no Currency is declared or the declared one is
        // unusable.
        items ??= anyCoin ? Valid(api, AnyCoins) : null;

        // Nothing usable declared and ArmAnyCoin absent: fall back to the game's rusty gear.
        items ??= Valid(api, RustyGears);
        if (items == null) return info;

        info.Mode = "items";
        info.Items = items;
        // Coin wording applies only when every item is an ArmAnyCoin coin; a mix with any other
        // item is counted in the unit item.
        info.NamedCoins = items.All(i => new AssetLocation(i.Code).Domain == "anycoin");

        // The lang key of the unit item, by which Format names amounts when the currency is not coins.
        var unit = Find(api, items[^1].Code);
        if (unit != null)
            info.UnitLangKey = $"{unit.Code.Domain}:{(unit is Block ? "block-" : "item-")}{unit.Code.Path}";
        return info;
    }

    /// <summary>Distinct declared items the world knows, highest value first and at least one of value 1; null when unusable.</summary>
    private static List<CurrencyItem> Valid(ICoreAPI api, IEnumerable<CurrencyItem> wanted)
    {
        var checkedItems = new List<CurrencyItem>();
        foreach (var i in wanted)
        {
            // A value of zero or less is skipped like an unknown code.
            var col = i.Value > 0 ? Find(api, i.Code) : null;
            if (col == null) continue;
            var code = col.Code.ToString();
            // Dedupe on the resolved code, so two spellings of one item count once; the first
            // declaration's value wins.
            if (checkedItems.All(d => d.Code != code)) checkedItems.Add(new CurrencyItem { Code = code, Value = i.Value });
        }
        checkedItems = checkedItems.OrderByDescending(i => i.Value).ToList();
        // Without a value of 1 some amounts cannot be made. With {10, 5}, Split(7) yields one 5
        // and the remaining 2 is lost.
        return checkedItems.Any(i => i.Value == 1) ? checkedItems : null;
    }

    private static CollectibleObject Find(ICoreAPI api, string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var loc = new AssetLocation(code);
        return (CollectibleObject)api.World.GetItem(loc) ?? api.World.GetBlock(loc);
    }

    /// <summary>An amount as coins, or counted in the currency's unit item, in the given language.</summary>
    public static string Format(int amount, string lang = null)
    {
        // Coin wording also serves as the fallback when no unit lang key was found.
        if (Info.NamedCoins || Info.UnitLangKey.Length == 0)
            return amount == 1 ? L.In(lang, "ui-coin-one") : L.In(lang, "ui-coins", amount);
        // Counted by value, the unit named in the reader's language.
        var unit = string.IsNullOrEmpty(lang) ? Lang.Get(Info.UnitLangKey) : Lang.GetL(lang, Info.UnitLangKey);
        return L.In(lang, "ui-money", amount, unit);
    }

    /// <summary>One piece of the currency's unit of 1, or null when the world does not know it.</summary>
    public static ItemStack UnitStack(IWorldAccessor world)
    {
        // With no items (purse mode without ArmAnyCoin), the unit falls back to the ArmAnyCoin
        // coin of value 1.
        var loc = new AssetLocation(Info.Items.LastOrDefault()?.Code ?? Purse.CoinCode(1).ToString());
        var col = (CollectibleObject)world.GetItem(loc) ?? world.GetBlock(loc);
        return col is null ? null : new ItemStack(col, 1);
    }

    /// <summary>What a stack is worth in the coins offered — 0 for anything else.</summary>
    public static int ValueOf(ItemStack stack)
    {
        // Only in items mode. In purse mode loose coins are worth 0 here, so Balance and
        // TakeFromBags ignore them.
        if (stack?.Collectible?.Code == null || Info.Mode != "items") return 0;
        var code = stack.Collectible.Code.ToString();
        return Info.Items.FirstOrDefault(i => i.Code == code)?.Value ?? 0;
    }

    /// <summary>Same, in any mode where coins are on at all.</summary>
    public static int CoinValue(ItemStack stack)
    {
        if (stack?.Collectible?.Code == null || Info.Mode == "none") return 0;
        var code = stack.Collectible.Code.ToString();
        return Info.Items.FirstOrDefault(i => i.Code == code)?.Value ?? 0;
    }

    /// <summary>Amount in denominations, biggest first, zeros skipped — the split both the purse and physical coins use.</summary>
    public static List<(int Value, int Count)> Split(int amount, IEnumerable<int> values)
    {
        var parts = new List<(int, int)>();
        // Any remainder is dropped, never returned. 1234 over {1000, 500, 100, 50, 10, 5, 1} gives
        // 1000×1, 100×2, 10×3 and 1×4.
        foreach (var v in values.Where(v => v > 0).OrderByDescending(v => v))
        {
            int n = amount / v;
            if (n <= 0) continue;
            parts.Add((v, n));
            amount -= n * v;
        }
        return parts;
    }

    /// <summary>
    /// Greedy payment plan: take[v] counts pieces of value v taken, biggest first without exceeding the
    /// amount; what is left is covered by one more piece of the smallest value above it, and the
    /// overpayment is returned as change. False when the holdings are worth less than the amount.
    /// </summary>
    public static bool PlanPayment(IReadOnlyDictionary<int, int> holdings, int amount,
        out Dictionary<int, int> take, out int change)
    {
        take = new();
        change = 0;
        // Nothing is owed for zero or a negative amount.
        if (amount <= 0) return true;
        // Summed as long so that large holdings cannot overflow int.
        if (holdings.Sum(kv => (long)kv.Key * kv.Value) < amount) return false;
        int left = amount;
        foreach (var kv in holdings.Where(kv => kv.Key > 0).OrderByDescending(kv => kv.Key))
        {
            // With holdings {10:1, 1:2} and amount 5, the 10 is skipped and two 1s are taken,
            // leaving 3. The 10 then covers it, giving change 7.
            int n = Math.Min(kv.Value, left / kv.Key);
            if (n <= 0) continue;
            take[kv.Key] = n;
            left -= n * kv.Key;
        }
        if (left > 0)
        {
            var taken = take;
            var values = holdings.Where(kv => kv.Key > left && kv.Value - taken.GetValueOrDefault(kv.Key) > 0).Select(kv => kv.Key);
            int cover = values.Min(); // exists: the range was verified to hold `amount`
            take[cover] = take.GetValueOrDefault(cover) + 1;
            change = cover - left;
        }
        return true;
    }

    /// <summary>An amount as item stacks of the currency, biggest values first.</summary>
    public static List<ItemStack> Stacks(IWorldAccessor world, int amount)
    {
        var stacks = new List<ItemStack>();
        foreach (var (value, count) in Split(amount, Info.Items.Select(i => i.Value)))
        {
            var loc = new AssetLocation(Info.Items.First(i => i.Value == value).Code);
            var col = (CollectibleObject)world.GetItem(loc) ?? world.GetBlock(loc);
            // A value whose item the world lacks is skipped, so the stacks can total less than the
            // amount.
            if (col is null) continue;
            int remaining = count;
            // Pieces are split at the stack limit: 130 pieces with a max of 64 give 64, 64 and 2.
            int maxPerStack = Math.Max(1, col.MaxStackSize);
            while (remaining > 0)
            {
                int take = Math.Min(remaining, maxPerStack);
                stacks.Add(new ItemStack(col, take));
                remaining -= take;
            }
        }
        return stacks;
    }

    /// <summary>The slots reachable without a menu: hotbar and backpack.</summary>
    public static IEnumerable<ItemSlot> Bags(IPlayer player)
    {
        foreach (var invId in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
        {
            var inv = player.InventoryManager?.GetOwnInventory(invId);
            if (inv == null) continue;
            foreach (var slot in inv)
                if (slot is not null && !slot.Empty) yield return slot;
        }
    }

    public static int Balance(IPlayer player)
    {
        if (player == null) return 0;
        if (IsPurse)
        {
            // The coin mod's own balance whenever it answers; otherwise the purse in the entity's attributes.
            if (player.Entity?.Api is { } sapi && SalaryBridge.Available(sapi))
                return SalaryBridge.Balance(sapi, player.PlayerUID);
            return Purse.Balance(player.Entity);
        }
        return Bags(player).Sum(slot => ValueOf(slot.Itemstack) * slot.StackSize);
    }

    /// <summary>Takes [amount] out of the hotbar and backpack following PlanPayment; returns the change owed, or -1 when short.</summary>
    public static int TakeFromBags(IPlayer player, int amount)
    {
        var holdings = new Dictionary<int, int>();
        foreach (var slot in Bags(player))
        {
            int v = ValueOf(slot.Itemstack);
            if (v > 0) holdings[v] = holdings.GetValueOrDefault(v) + slot.StackSize;
        }

        if (!PlanPayment(holdings, amount, out var take, out int change)) return -1;
        // The snapshot is taken first because TakeOut empties slots, which Bags filters out while
        // it enumerates.
        foreach (var slot in Bags(player).ToList()) // a bag can hold several stacks of the same coin
        {
            int value = ValueOf(slot.Itemstack);
            int left = take.GetValueOrDefault(value);
            if (value <= 0 || left <= 0) continue;
            int n = Math.Min(left, slot.StackSize);
            slot.TakeOut(n);
            slot.MarkDirty();
            take[value] = left - n;
        }
        // The change is only reported; the caller must give it back.
        return change;
    }
}
