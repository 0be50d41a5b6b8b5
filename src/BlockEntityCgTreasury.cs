using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ContratsGages;

/// <summary>
/// The Crown's treasury chest: known to the books as soon as it stands, its name kept with it; what players
/// put in or take out is written in the ledger. Staff name it by sneaking as they open it.
/// </summary>
public class BlockEntityCgTreasury : BlockEntityOpenableContainer
{
    readonly InventoryGeneric inventory = new(16, null, null);
    public string TreasuryName = "";

    public override InventoryBase Inventory => inventory;
    public override string InventoryClassName => "cgtreasury";

    TreasuryBook Book => Api?.ModLoader.GetModSystem<CgMod>()?.Server?.Treasury;

    // the inventory exists before Initialize, which the container's base late-initializes
    public BlockEntityCgTreasury()
    {
        inventory.OnInventoryOpened += player => Book?.Opened(this, player);
        inventory.OnInventoryClosed += player => Book?.Closed(this, player, false);
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server) Book?.Attach(this);
    }

    public void SetName(string name)
    {
        TreasuryName = name;
        MarkDirty(true);
    }

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        Book?.Detach(this, byPlayer);
        base.OnBlockBroken(byPlayer);
    }

    public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
    {
        if (Api.Side != EnumAppSide.Server || byPlayer is not IServerPlayer player) return true;
        if (player.Entity.Controls.ShiftKey && new PlayerActor(player, (ICoreServerAPI)Api).IsStaff)
        {
            CgMod.SendTo((ICoreServerAPI)Api, player, Act.TreasuryPrompt,
                new PlaceDto { Name = TreasuryName, X = Pos.X, Y = Pos.Y, Z = Pos.Z, Dim = Pos.dimension });
            return true;
        }
        player.InventoryManager.OpenInventory(inventory);
        ((ICoreServerAPI)Api).Network.SendBlockEntityPacket(player, Pos, (int)EnumBlockContainerPacketId.OpenInventory);
        return true;
    }

    // On the client: the server has opened the chest for this player, who is shown what it holds.
    public override void OnReceivedServerPacket(int packetid, byte[] data)
    {
        if (packetid != (int)EnumBlockContainerPacketId.OpenInventory || invDialog?.IsOpened() == true) return;
        invDialog = new GuiDialogBlockEntityInventory(L.Get("block-treasury"), inventory, Pos, 4, (ICoreClientAPI)Api);
        invDialog.TryOpen();
    }
}
