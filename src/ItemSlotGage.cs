/*
 * Slot for the draft inventory that turns away any stack StackUtil.IsOwnPaper flags, for both
 * holding and merging, before applying the normal ItemSlot rules.
 */
using Vintagestory.API.Common;

namespace ContratsGages;

public class ItemSlotGage : ItemSlot
{
    public ItemSlotGage(InventoryBase inventory) : base(inventory) { }

    public override bool CanHold(ItemSlot sourceSlot)
        => !StackUtil.IsOwnPaper(sourceSlot?.Itemstack) && base.CanHold(sourceSlot);

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => !StackUtil.IsOwnPaper(sourceSlot?.Itemstack) && base.CanTakeFrom(sourceSlot, priority);
}
