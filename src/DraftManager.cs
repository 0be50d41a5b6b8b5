using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ContratsGages;

/// <summary>
/// Per-player draft inventories (6 slots, no dialog code). Contents are snapshotted as StackData on
/// every change. Closing can give the contents back directly; on leave or after a restart they are
/// paid back to the player through the service.
/// </summary>
public class DraftManager
{
    public const int Slots = 6;
    readonly ICoreServerAPI sapi;
    readonly ContractService service;
    /// <summary>
    /// Live inventories by player uid; Reg.Drafts holds their persisted snapshot.
    /// </summary>
    readonly Dictionary<string, InventoryGeneric> open = new();

    public DraftManager(ICoreServerAPI sapi, ContractService service)
    {
        this.sapi = sapi;
        this.service = service;
    }

    public static string InventoryId(string uid) => "contratsgages-gage-" + uid;

    public static ItemSlot NewSlot(int id, InventoryGeneric inv)
    {
        return new ItemSlotGage(inv);
    }

    public InventoryGeneric Open(IServerPlayer player)
    {
        string uid = player.PlayerUID;
        // A second open shows the same inventory, so its contents stay put.
        if (open.TryGetValue(uid, out InventoryGeneric existing))
        {
            player.InventoryManager.OpenInventory(existing);
            return existing;
        }
        var inv = new InventoryGeneric(Slots, InventoryId(uid), sapi, NewSlot);
        // Every change rewrites the snapshot, so after a crash RecoverAfterLoad finds the current
        // contents.
        inv.SlotModified += _ => Snapshot(uid, inv);
        open[uid] = inv;
        player.InventoryManager.OpenInventory(inv);
        return inv;
    }

    /// <summary>Clones of the non-empty draft slots (empty list when no inventory is open).</summary>
    public List<ItemStack> Contents(string uid)
    {
        return open.TryGetValue(uid, out InventoryGeneric inv)
            ? inv.Where(s => !s.Empty).Select(s => s.Itemstack.Clone()).ToList()
            : new List<ItemStack>();
    }

    /// <summary>Empty every slot (no return anywhere) and forget the draft snapshot. Caller materialised before.</summary>
    public void Consume(string uid)
    {
        // Slots are cleared without giving anything back, and the inventory stays in the open map.
        if (!open.TryGetValue(uid, out InventoryGeneric inv)) return;
        foreach (ItemSlot slot in inv)
        {
            if (slot.Empty) continue;
            slot.Itemstack = null;
            slot.MarkDirty();
        }
        service.Reg.Drafts.Remove(uid);
    }

    public void Close(IServerPlayer player, bool giveBack)
    {
        string uid = player.PlayerUID;
        // Nothing open for this player: nothing to give back or forget.
        if (!open.Remove(uid, out InventoryGeneric inv)) return;
        // Without giveBack the slots keep their stacks; the snapshot is forgotten either way.
        if (giveBack)
        {
            var actor = new PlayerActor(player, sapi);
            foreach (ItemSlot slot in inv)
            {
                if (slot.Empty) continue;
                actor.Give(slot.Itemstack);
                slot.Itemstack = null;
            }
        }
        service.Reg.Drafts.Remove(uid);
        service.Dirty = true;
        player.InventoryManager.CloseInventory(inv);
    }

    /// <summary>Drop the live inventory and forget its snapshot; any contents are paid back to
    /// the player through the service.</summary>
    public void OnLeave(IServerPlayer player)
    {
        string uid = player.PlayerUID;
        if (!open.Remove(uid, out InventoryGeneric inv)) return;
        // Stacks are converted before the snapshot is dropped, then paid back with zero coins.
        var items = inv.Where(s => !s.Empty).Select(s => StackData.From(s.Itemstack)).ToList();
        service.Reg.Drafts.Remove(uid);
        if (items.Count > 0) service.Pay(uid, 0, items, "chat-draft-returned");
    }

    void Snapshot(string uid, InventoryGeneric inv)
    {
        List<StackData> items = inv.Where(s => !s.Empty).Select(s => StackData.From(s.Itemstack)).ToList();
        // An empty draft leaves no entry.
        if (items.Count == 0) service.Reg.Drafts.Remove(uid);
        else service.Reg.Drafts[uid] = items;
        service.Dirty = true;
    }

    /// <summary>Restore drafts that survived a restart/crash: every stored draft is removed and its
    /// contents are paid back to the player through the service.</summary>
    public void RecoverAfterLoad()
    {
        // Copied first because the loop removes from Drafts.
        foreach (KeyValuePair<string, List<StackData>> draft in service.Reg.Drafts.ToList())
        {
            service.Reg.Drafts.Remove(draft.Key);
            if (draft.Value.Count > 0) service.Pay(draft.Key, 0, draft.Value, "chat-draft-returned");
        }
    }
}
