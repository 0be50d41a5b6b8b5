using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ContratsGages;

/// <summary>
/// The tronc (alms box): coins held in hand are slid in; without coins, in purse mode, the giver is asked how
/// much to give from the purse. Only whom the books allow (staff, or build rights on its claim) opens it,
/// by sneaking, to empty it; that is logged.
/// </summary>
public class BlockEntityCgTronc : BlockEntityOpenableContainer
{
    readonly InventoryGeneric inventory = new(8, null, null);

    public override InventoryBase Inventory => inventory;
    public override string InventoryClassName => "cgtronc";

    TreasuryBook Book => Api?.ModLoader.GetModSystem<CgMod>()?.Server?.Treasury;

    public static BlockPos PosOf(PlaceDto place) => new BlockPos(place.X, place.Y, place.Z, place.Dim);

    public BlockEntityCgTronc()
    {
        inventory.OnInventoryOpened += player => Book?.Opened(this, player);
        inventory.OnInventoryClosed += player => Book?.Closed(this, player, true);
    }

    public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
    {
        if (Api.Side != EnumAppSide.Server || byPlayer is not IServerPlayer player || Book == null) return true;
        var sapi = (ICoreServerAPI)Api;
        var actor = new PlayerActor(player, sapi);
        var hand = player.InventoryManager.ActiveHotbarSlot;
        if (Money.CoinValue(hand?.Itemstack) > 0)
        {
            var key = Book.Slide(this, actor.Name, hand);
            actor.Toast(key == "toast-tronc-given" ? "info" : "error", key);
        }
        else if (player.Entity.Controls.ShiftKey && Book.CanEmpty(player, Pos))
        {
            player.InventoryManager.OpenInventory(inventory);
            sapi.Network.SendBlockEntityPacket(player, Pos, (int)EnumBlockContainerPacketId.OpenInventory);
        }
        else if (Money.IsPurse)
            CgMod.SendTo(sapi, player, Act.TroncPrompt,
                new PlaceDto { X = Pos.X, Y = Pos.Y, Z = Pos.Z, Dim = Pos.dimension, Amount = actor.Balance });
        else
            actor.Toast("info", "toast-tronc-hint");
        return true;
    }

    // On the client: the server has opened the box for this player, who is shown what it holds.
    public override void OnReceivedServerPacket(int packetid, byte[] data)
    {
        if (packetid != (int)EnumBlockContainerPacketId.OpenInventory || invDialog?.IsOpened() == true) return;
        invDialog = new GuiDialogBlockEntityInventory(L.Get("block-tronc"), inventory, Pos, 4, (ICoreClientAPI)Api);
        invDialog.TryOpen();
    }
}
