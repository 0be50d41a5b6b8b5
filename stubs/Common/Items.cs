// Stand-in for the Vintage Story API (Vintagestory.API.Common), written for this mod: asset codes, item and
// block types, stacks and their names.
using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain;
        public string Path;

        public AssetLocation(string code)
        {
            int colon = code?.IndexOf(':') ?? -1;
            Domain = colon > 0 ? code[..colon].ToLowerInvariant() : "game";
            Path = colon >= 0 ? code[(colon + 1)..] : code ?? "";
        }

        public AssetLocation(string domain, string path)
        {
            Domain = string.IsNullOrEmpty(domain) ? "game" : domain.ToLowerInvariant();
            Path = path;
        }

        public bool Equals(AssetLocation o) => o != null && o.Domain == Domain && string.Equals(o.Path, Path, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => HashCode.Combine(Domain, Path.ToLowerInvariant());
        public override string ToString() => Domain + ":" + Path;
        public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
    }

    public enum EnumItemClass { Block, Item }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumMouseButton { Left, Middle, Right, None }
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

    public class WorldInteraction
    {
        public EnumMouseButton MouseButton;
        public string ActionLangCode;
    }

    public class BlockSelection
    {
        public Vintagestory.API.MathTools.BlockPos Position;
    }

    public class EntitySelection
    {
        public Entities.Entity Entity;
    }

    /// <summary>An item or block type: what every stack of it shares.</summary>
    public abstract class CollectibleObject
    {
        public AssetLocation Code;
        public JsonObject Attributes = new JsonObject(null);
        public int MaxStackSize = 64;
        public string[] CreativeInventoryTabs;
        protected ICoreAPI api;

        public abstract EnumItemClass ItemClass { get; }

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; }

        public virtual string GetHeldItemName(ItemStack itemStack)
            => Lang.Get(Code.Domain + ":" + (ItemClass == EnumItemClass.Block ? "block-" : "item-") + Code.Path);

        /// <summary>
        /// Empty here, so dsc gets no lines from the base class. In the game, the base method
        /// writes lines of its own, such as durability for items that have it.
        /// </summary>
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }

        public virtual void OnHeldInteractStart(ItemSlot slot, Entities.EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }

        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => Array.Empty<WorldInteraction>();
    }

    public class Item : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public class Block : CollectibleObject
    {
        /// <summary>The block entity class placed with the block, if any.</summary>
        public string EntityClass;
        public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
        public override EnumItemClass ItemClass => EnumItemClass.Block;

        /// <summary>A right-click on the block: its behaviors answer in turn; the last one that handled it gives the answer.</summary>
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            bool result = false;
            foreach (var behavior in BlockBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                bool answer = behavior.OnBlockInteractStart(world, byPlayer, blockSel, ref handling);
                if (handling != EnumHandling.PassThrough) result = answer;
                if (handling == EnumHandling.PreventSubsequent) break;
            }
            return result;
        }
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();

        public ItemStack() { }
        public ItemStack(CollectibleObject collectible, int stackSize = 1)
        {
            Collectible = collectible;
            StackSize = stackSize;
        }

        public EnumItemClass Class => Collectible.ItemClass;
        public Item Item => Collectible as Item;
        public Block Block => Collectible as Block;

        public ItemStack Clone() => new ItemStack(Collectible, StackSize) { Attributes = (ITreeAttribute)Attributes.Clone() };

        public string GetName() => Collectible.GetHeldItemName(this);

        /// <summary>Same type and same attributes, the ignored ones aside.</summary>
        public bool Equals(IWorldAccessor world, ItemStack other, params string[] ignoreAttributeSubTrees)
        {
            if (other?.Collectible?.Code == null || other.Collectible.Code != Collectible.Code || other.Class != Class) return false;
            var mine = (TreeAttribute)Attributes.Clone();
            var theirs = (TreeAttribute)other.Attributes.Clone();
            foreach (var key in ignoreAttributeSubTrees ?? Array.Empty<string>()) { mine.RemoveAttribute(key); theirs.RemoveAttribute(key); }
            return mine.Equals(theirs);
        }

        public override string ToString() => StackSize + "x " + Collectible?.Code;
    }
}
