/*
 * Gives the mod's paper items their in-hand behaviour. A right-click without crouching is taken
 * over: the server passes the player and slot to the server part of CgMod, while the client plays
 * a writing sound and, for a payment note, opens the details stored on the stack as JSON. The
 * shown name is built from the reference, title or owner attributes that Papers writes, and falls
 * back to the base name while those are empty. A payment note's tooltip also gains the taker and
 * the settlement date.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ContratsGages;

public class ItemCgPaper : ItemRollable
{
    /// <summary>
    /// Filled in OnLoaded and still null before that, which is why GetHeldInteractionHelp guards
    /// it.
    /// </summary>
    private WorldInteraction[] interactions;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);

        interactions = new[]
        {
            new WorldInteraction
            {
                MouseButton = EnumMouseButton.Right,
                ActionLangCode = "contratsgages:" + (Code.Path == Papers.Formulaire ? "doc-help-write" : "doc-help-read")
            }
        };
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        // Crouching falls back to the ordinary held action.
        if (byEntity.Controls.ShiftKey || slot?.Itemstack == null)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }

        // This is set before the firstEvent check, so the later events of the same press are also
        // kept from the default action.
        handling = EnumHandHandling.PreventDefault;
        if (!firstEvent || byEntity is not EntityPlayer player) return;

        if (api.Side == EnumAppSide.Server)
        {
            // The server does the real work and the client only gives feedback. The
            // null-conditional chain does nothing if the mod system or its server part is missing.
            if (player.Player is IServerPlayer splayer) api.ModLoader.GetModSystem<CgMod>(true)?.Server?.UsePaper(splayer, slot);
            return;
        }

        api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/writing"), byEntity, null, true, 8, 0.4f);

        // A payment note opens its details when used in hand.
        if (Code.Path == Papers.QuittanceCode)
        {
            // ReadQuittance gives null for a stack with no JSON or with unreadable JSON, and then
            // no window opens.
            var note = Papers.ReadQuittance(slot.Itemstack);
            if (note != null) api.ModLoader.GetModSystem<CgMod>(true)?.Client?.OpenQuittance(note);
        }
    }

    public override string GetHeldItemName(ItemStack itemStack)
    {
        string reference = itemStack.Attributes.GetString(Papers.AttrRef, "");
        string title = itemStack.Attributes.GetString(Papers.AttrTitle, "");

        // Each paper kind has its own language key. An empty reference, or an empty owner for a
        // livret, means the stack was never filled, so the plain item name is used. For example,
        // ContractFor for contract 12, lot 3 stores the reference "0012-3".
        switch (Code.Path)
        {
            case Papers.ContractCode:
                if (reference.Length > 0) return L.Get("doc-name-contract", reference, title);
                break;
            case Papers.Souche:
                if (reference.Length > 0) return L.Get("doc-name-souche", reference, title);
                break;
            case Papers.QuittanceCode:
                if (reference.Length > 0) return L.Get("doc-name-quittance", reference, title);
                break;
            case Papers.Livret:
                string owner = itemStack.Attributes.GetString(Papers.AttrOwnerName, "");
                if (owner.Length > 0) return L.Get("doc-name-livret", owner);
                break;
        }

        return base.GetHeldItemName(itemStack);
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);

        if (Code.Path != Papers.QuittanceCode) return;

        var note = Papers.ReadQuittance(inSlot.Itemstack);
        // Only a client API adds the line; on other sides the info stays as the base method wrote
        // it.
        if (note == null || world.Api is not ICoreClientAPI) return;

        dsc.AppendLine(L.Get("doc-info-quittance", note.TakerName, GameDate.Format(world.Calendar, note.SettledHours)));
    }

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
    {
        // This paper's own hint is listed first, followed by whatever the base class offers.
        return (interactions ?? System.Array.Empty<WorldInteraction>()).Append(base.GetHeldInteractionHelp(inSlot));
    }
}
