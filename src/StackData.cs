using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace ContratsGages;

/// <summary>
/// Item or block stack, serialized with its attributes so a printed item survives the round trip, anywhere
/// in the world.
/// </summary>
public class StackData
{
    public string Code = "";
    public bool IsBlock;
    public int Size = 1;
    public string Attributes = ""; // base64 attribute tree — whatever identifies a printed thing

    public static StackData From(ItemStack stack)
    {
        string attrs = "";
        // An empty attribute tree is stored as "", and Resolve then keeps the default attributes.
        if (stack.Attributes is { Count: > 0 })
            attrs = Convert.ToBase64String(((TreeAttribute)stack.Attributes).ToBytes());
        return new StackData
        {
            Code = stack.Collectible.Code.ToString(),
            IsBlock = stack.Class == EnumItemClass.Block,
            Size = stack.StackSize,
            Attributes = attrs,
        };
    }

    public ItemStack Resolve(IWorldAccessor world)
    {
        var loc = new AssetLocation(Code);
        // The stored kind chooses the lookup, since an item and a block can share a code.
        CollectibleObject col = IsBlock ? world.GetBlock(loc) : world.GetItem(loc);
        if (col?.Code == null) return null;
        // A stored size of zero or less yields one piece.
        var stack = new ItemStack(col, Math.Max(1, Size));
        if (!string.IsNullOrEmpty(Attributes))
        {
            try { stack.Attributes = TreeAttribute.CreateFromBytes(Convert.FromBase64String(Attributes)); }
            catch (Exception) { }
        }
        return stack;
    }

    /// <summary>
    /// The attribute string is copied as is, so the copy is the same printed thing.
    /// </summary>
    public StackData WithSize(int size) => new() { Code = Code, IsBlock = IsBlock, Size = size, Attributes = Attributes };
}
