// Stand-in for the Vintage Story game content (Vintagestory.GameContent), written for this mod: the container
// block behavior ("Container") and the block entity that players open, as the game's chests are.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public enum EnumBlockContainerPacketId { OpenInventory = 5000 }

    /// <summary>Hands a right-click on the block on to its openable container.</summary>
    public class BlockBehaviorContainer(Block block) : BlockBehavior(block)
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityOpenableContainer be) return false;
            handling = EnumHandling.PreventDefault;
            return be.OnPlayerRightClick(byPlayer, blockSel);
        }
    }

    /// <summary>A container that players open with a right-click; on the client, the dialog that shows it.</summary>
    public abstract class BlockEntityOpenableContainer : BlockEntityContainer
    {
        protected GuiDialogBlockEntity invDialog;

        public abstract bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel);

        /// <summary>The player's client closed its dialog: the inventory closes on the server too.</summary>
        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            if (packetid == (int)EnumBlockEntityPacketId.Close) fromPlayer.InventoryManager.CloseInventory(Inventory);
        }
    }
}
