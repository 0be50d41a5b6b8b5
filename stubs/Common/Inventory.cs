// Stand-in for the Vintage Story API (Vintagestory.API.Common), written for this mod: slots and inventories
// that really hold, take out and merge stacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Vintagestory.API.Common
{
    public enum EnumMergePriority { AutoMerge, ConfirmedMerge, DirectMerge }

    public class ItemSlot
    {
        protected InventoryBase inventory;
        public ItemStack Itemstack;
        public virtual int MaxSlotStackSize { get; set; } = 999999;

        public ItemSlot(InventoryBase inventory) { this.inventory = inventory; }

        public InventoryBase Inventory => inventory;
        public bool Empty => Itemstack == null || Itemstack.StackSize <= 0;
        public int StackSize => Itemstack?.StackSize ?? 0;

        /// <summary>
        /// Any source stack is accepted here; the game's ItemSlot also checks the stack's storage
        /// flags against the slot's before it holds it.
        /// </summary>
        public virtual bool CanHold(ItemSlot sourceSlot) => true;

        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
            => sourceSlot?.Itemstack != null && (Empty || Itemstack.Equals(null, sourceSlot.Itemstack));

        int Space(ItemStack stack) => Math.Min(MaxSlotStackSize, stack.Collectible.MaxStackSize) - StackSize;

        public ItemStack TakeOut(int quantity)
        {
            if (Empty || quantity <= 0) return null;
            var taken = Itemstack.Clone();
            taken.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= taken.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return taken;
        }

        /// <summary>Moves up to <paramref name="quantity"/> into <paramref name="sink"/>; returns how many moved.</summary>
        public int TryPutInto(IWorldAccessor world, ItemSlot sink, int quantity = 1)
        {
            if (Empty || sink == null || !sink.CanHold(this)) return 0;
            if (!sink.Empty && !sink.Itemstack.Equals(world, Itemstack)) return 0;
            int n = Math.Min(Math.Min(quantity, StackSize), sink.Space(Itemstack));
            if (n <= 0) return 0;
            if (sink.Empty) { sink.Itemstack = Itemstack.Clone(); sink.Itemstack.StackSize = 0; }
            sink.Itemstack.StackSize += n;
            Itemstack.StackSize -= n;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            // Only the source slot is marked dirty, so the sink's inventory raises no SlotModified
            // for the stack it gained; the game's TryPutInto notifies both slots.
            MarkDirty();
            return n;
        }

        public virtual void MarkDirty() => inventory?.DidModifyItemSlot(this);
    }

    /// <summary>A slot outside any inventory.</summary>
    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack) : base(null) { Itemstack = stack; }
    }

    public class WeightedSlot
    {
        public ItemSlot slot;
        public float weight;
    }

    public interface IInventory : IEnumerable<ItemSlot>
    {
        string InventoryID { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
        WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, List<ItemSlot> skipSlots = null);
    }

    public abstract class InventoryBase : IInventory
    {
        protected ICoreAPI Api;
        public string InventoryID { get; private set; }
        public event Action<int> SlotModified;
        public event Action<IPlayer> OnInventoryOpened, OnInventoryClosed;

        /// <summary>
        /// This only raises the event; the game's Open also records the player among those who have
        /// the inventory open and returns a packet to send.
        /// </summary>
        public void Open(IPlayer player) => OnInventoryOpened?.Invoke(player);
        public void Close(IPlayer player) => OnInventoryClosed?.Invoke(player);

        protected InventoryBase(string inventoryID, ICoreAPI api)
        {
            InventoryID = inventoryID;
            Api = api;
        }

        public void LateInitialize(string inventoryID, ICoreAPI api)
        {
            InventoryID = inventoryID;
            Api = api;
        }

        public void DropAll(MathTools.Vec3d pos)
        {
            foreach (var slot in this)
                if (!slot.Empty) Api.World.SpawnItemEntity(slot.TakeOut(slot.StackSize), pos);
        }

        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }

        public int GetSlotId(ItemSlot slot)
        {
            for (int i = 0; i < Count; i++) if (this[i] == slot) return i;
            return -1;
        }

        public virtual void DidModifyItemSlot(ItemSlot slot) => SlotModified?.Invoke(GetSlotId(slot));

        /// <summary>A slot that already holds the same stack with room, else an empty slot that takes it.</summary>
        public WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, List<ItemSlot> skipSlots = null)
        {
            var stack = sourceSlot?.Itemstack;
            var best = new WeightedSlot();
            if (stack == null) return best;
            var slots = this.Where(s => skipSlots == null || !skipSlots.Contains(s)).ToList();
            best.slot = slots.FirstOrDefault(s => !s.Empty && s.CanHold(sourceSlot) && s.Itemstack.Equals(null, stack)
                            && s.StackSize < Math.Min(s.MaxSlotStackSize, stack.Collectible.MaxStackSize))
                        ?? slots.FirstOrDefault(s => s.Empty && s.CanHold(sourceSlot));
            // The weight is only 0 or 1 here, so every slot found ranks the same; the game weighs
            // slots by how well they suit the stack.
            best.weight = best.slot == null ? 0 : 1;
            return best;
        }

        public IEnumerator<ItemSlot> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Slots that belong to no one, for showing a stack.</summary>
    public class DummyInventory : InventoryGeneric
    {
        public DummyInventory(ICoreAPI api, int quantitySlots = 1) : base(quantitySlots, "dummy-" + Guid.NewGuid().ToString("N"), api) { }
    }

    public delegate ItemSlot NewSlotDelegate(int slotId, InventoryGeneric self);

    public class InventoryGeneric : InventoryBase
    {
        readonly ItemSlot[] slots;

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, NewSlotDelegate onNewSlot = null) : base(invId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlot(this);
        }

        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }
    }
}
