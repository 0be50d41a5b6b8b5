// Stand-in for the Vintage Story client GUI API, written for this mod: the dialog over a block entity's inventory,
// which opens that inventory on the client's player and, closed, tells the block entity on the server.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public abstract class GuiDialogBlockEntity : GuiDialog
    {
        public InventoryBase Inventory { get; }
        public BlockPos BlockEntityPosition { get; }

        protected GuiDialogBlockEntity(InventoryBase inventory, BlockPos blockEntityPos, ICoreClientAPI capi) : base(capi)
        {
            Inventory = inventory;
            BlockEntityPosition = blockEntityPos;
        }

        public override string ToggleKeyCombinationCode => null;

        public override void OnGuiOpened() => capi.World.Player.InventoryManager.OpenInventory(Inventory);

        public override void OnGuiClosed()
        {
            capi.World.Player.InventoryManager.CloseInventory(Inventory);
            capi.Network.SendBlockEntityPacket(BlockEntityPosition, (int)EnumBlockEntityPacketId.Close);
        }
    }

    /// <summary>The title and the inventory's slots, in so many columns.</summary>
    public class GuiDialogBlockEntityInventory : GuiDialogBlockEntity
    {
        public GuiDialogBlockEntityInventory(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, int cols, ICoreClientAPI capi)
            : base(inventory, blockEntityPos, capi)
        {
            var slots = ElementBounds.Fixed(10, 40, cols * 51, (inventory.Count + cols - 1) / cols * 51);
            SingleComposer = capi.Gui.CreateCompo("blockentityinventory" + blockEntityPos, ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddDialogTitleBar(dialogTitle, () => TryClose())
                .AddItemSlotGrid(inventory, packet => capi.Network.SendPacketClient(packet), cols, slots, "slots")
                .Compose();
        }
    }
}
