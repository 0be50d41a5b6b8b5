using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace ContratsGages;

/// <summary>
/// A coin purse kept in the player entity's watched attributes, one count per coin value.
/// </summary>
public static class Purse
{
    public const string TreeKey = "coinpurse";
    private static readonly int[] Values = [1000, 500, 100, 50, 10, 5, 1];

    private static string AttrKey(int value) => "anycoin_coin_" + value;

    /// <summary>The asset code of ArmAnyCoin's coin of that value.</summary>
    public static AssetLocation CoinCode(int value) => new("anycoin", "coin-" + value);

    /// <summary>Whether the salarycoin mod is enabled.</summary>
    public static bool HasSalaryCoin(ICoreAPI api) => api.ModLoader.IsModEnabled("salarycoin");

    /// <summary>ArmAnyCoin's coins registered — the presence the Currency setting's empty value looks for.</summary>
    public static bool HasAnyCoin(ICoreAPI api) => api.World.GetItem(CoinCode(1)) != null;

    public static int Balance(Entity entity)
    {
        var tree = entity?.WatchedAttributes.GetTreeAttribute(TreeKey);
        if (tree == null) return 0;
        int total = 0;
        foreach (int v in Values) total += Math.Max(0, tree.GetInt(AttrKey(v), 0)) * v;
        return total;
    }

    public static bool TryDebit(Entity entity, int amount)
    {
        if (amount <= 0) return true;
        int balance = Balance(entity);
        if (balance < amount) return false;
        Recompose(entity, balance - amount);
        return true;
    }

    public static void Credit(Entity entity, int amount)
    {
        if (amount <= 0) return;
        Recompose(entity, Balance(entity) + amount);
    }

    /// <summary>The total is written back as units of 1, every other denomination zeroed.</summary>
    private static void Recompose(Entity entity, int total)
    {
        var tree = entity.WatchedAttributes.GetOrAddTreeAttribute(TreeKey);
        foreach (int v in Values) tree.SetInt(AttrKey(v), 0);
        tree.SetInt(AttrKey(1), total);
        entity.WatchedAttributes.MarkPathDirty(TreeKey);
    }

    /// <summary>Amount in the biggest coins there are.</summary>
    public static List<(int Value, int Count)> Split(int amount)
        => Money.Split(amount, Values);
}
