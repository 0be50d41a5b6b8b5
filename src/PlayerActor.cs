/*
 * Wraps a server player as an IActor so other code can count, remove and hand out items, move
 * coins and send messages. Item operations walk the slots that Money.Bags yields, and Take checks
 * the total before removing anything. Give drops whatever the inventory refuses at the player's
 * feet. When Money.IsPurse is set, coins move through the salary bridge or the entity purse;
 * otherwise they move as coin stacks in bags, with change paid back through Give.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ContratsGages;

public class PlayerActor : IActor
{
    private readonly IServerPlayer player;
    private readonly ICoreServerAPI sapi;

    public PlayerActor(IServerPlayer player, ICoreServerAPI sapi)
    {
        this.player = player;
        this.sapi = sapi;
    }

    public IServerPlayer Player => player;
    public string Uid => player.PlayerUID;
    public string Name => RpName.Of(player);
    public string Account => player.PlayerName;
    public string Lang => player.LanguageCode;
    /// <summary>
    /// A player with no role counts as staff only through the privilege check.
    /// </summary>
    public bool IsStaff => player.HasPrivilege("contratsmj") || player.Role?.Code == "admin";
    /// <summary>
    /// Null when the player has no entity.
    /// </summary>
    public Vec3d Eye => player.Entity?.Pos.XYZ.Add(player.Entity.LocalEyePos);

    public bool CoinsEnabled => Money.Enabled;
    public int Balance => Money.Balance(player);

    private IEnumerable<ItemSlot> Slots() => Money.Bags(player);

    public int Count(Func<ItemStack, bool> match)
    {
        var n = 0;
        foreach (var slot in Slots())
        {
            // match gets each slot's stack as it is, so it must handle a null stack from an empty
            // slot.
            if (match(slot.Itemstack)) n += slot.StackSize;
        }
        return n;
    }

    public bool Take(Func<ItemStack, bool> match, int qty, List<ItemStack> taken)
    {
        if (qty <= 0) return true;
        // Checking the total first means a shortfall removes nothing; for example, asking for 10
        // while holding 7 returns false with the slots untouched.
        if (Count(match) < qty) return false;
        var left = qty;
        foreach (var slot in Slots())
        {
            if (left <= 0) break;
            if (!match(slot.Itemstack)) continue;
            // Takes the smaller of what is still needed and the slot's size; for example, with 10
            // needed, slots of 6 and 8 give 6 and then 4.
            var got = slot.TakeOut(Math.Min(left, slot.StackSize));
            slot.MarkDirty();
            left -= got.StackSize;
            taken.Add(got);
        }
        return left <= 0;
    }

    public void Give(ItemStack stack)
    {
        // Works on a clone so the caller's stack is never changed, and anything left in pending is
        // what the inventory did not place.
        var pending = stack.Clone();
        var inv = player.InventoryManager;
        if (!inv.TryGiveItemstack(pending, true) || pending.StackSize > 0)
        {
            if (pending.StackSize > 0 && player.Entity != null)
            {
                // The leftover spawns half a block above the player; with no entity it is not
                // spawned.
                sapi.World.SpawnItemEntity(pending, player.Entity.Pos.XYZ.Add(0, 0.5, 0), null);
            }
        }
    }

    public void SwapPaper(int contractId, int no, ItemStack replacement)
    {
        foreach (var slot in Slots())
        {
            // Only the first matching paper is replaced, and a null replacement empties that slot;
            // if no slot matches, the replacement is given instead.
            if (!Papers.IsContractPaper(slot.Itemstack, contractId, no)) continue;
            slot.Itemstack = replacement?.Clone();
            slot.MarkDirty();
            return;
        }
        if (replacement != null) Give(replacement);
    }

    public bool Debit(int coins, PurseNote note = null)
    {
        if (coins <= 0) return true;
        if (!Money.Enabled) return false;
        if (Money.IsPurse)
        {
            // Without the bridge, the player entity's purse is debited directly.
            if (!SalaryBridge.Available(sapi)) return Purse.TryDebit(player.Entity, coins);
            return SalaryBridge.Debit(sapi, Uid, coins, note);
        }
        // A negative result means too few coins; a non-negative one is change owed, which is paid
        // back as coin stacks.
        var left = Money.TakeFromBags(player, coins);
        if (left < 0) return false;
        foreach (var change in Money.Stacks(sapi.World, left)) Give(change);
        return true;
    }

    public void Credit(int coins, PurseNote note = null)
    {
        if (coins <= 0) return;
        if (Money.IsPurse)
        {
            // Falls back to the entity purse when the bridge is unavailable or reports a failed
            // credit.
            if (!SalaryBridge.Available(sapi) || !SalaryBridge.Credit(sapi, Uid, coins, note))
            {
                Purse.Credit(player.Entity, coins);
            }
            return;
        }
        foreach (var stack in Money.Stacks(sapi.World, coins)) Give(stack);
    }

    public void Chat(string key, params object[] args)
    {
        var text = L.In(Lang, key, args);
        player.SendMessage(GlobalConstants.GeneralChatGroup, $"<font color=\"#d8c49a\"><i>{text}</i></font>", EnumChatType.Notification);
    }

    public void Toast(string kind, string key, params object[] args)
    {
        var view = new ToastView { Kind = kind, Text = L.In(Lang, key, args) };
        CgMod.SendTo(sapi, player, "cg.toast", view);
    }
}
