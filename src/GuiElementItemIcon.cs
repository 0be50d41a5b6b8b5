/*
 * Shows one item stack as a GUI icon. It puts the stack in a one-slot DummyInventory so the
 * engine's slot-based item rendering and its tooltip events can be used. The static compose pass
 * can paint a recessed paper square with a thin frame. Each frame then renders the stack centred
 * in the bounds, and mouse moves report entering and leaving the slot.
 */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ContratsGages;

/// <summary>
/// Rendu GUI d'un item du moteur dans une case encrée, avec infobulle.
/// </summary>
public class GuiElementItemIcon : GuiElement
{
    private readonly ItemSlot slot;
    private readonly bool frame;
    private bool hovered;

    public GuiElementItemIcon(ICoreClientAPI capi, ElementBounds bounds, ItemStack stack, bool frame = true) : base(capi, bounds)
    {
        // The slot only gives the renderer and the enter and leave events something to refer to.
        var dummy = new DummyInventory(capi, 1);
        slot = dummy[0];
        slot.Itemstack = stack;
        this.frame = frame;
    }

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        Bounds.CalcWorldBounds();
        // Without a frame nothing is painted here, but the world bounds are still computed for
        // rendering and hit tests.
        if (!frame) return;

        // papier creusé derrière l'item, cadre fin
        ctx.SetSourceRGBA(Ink.PaperEdge[0], Ink.PaperEdge[1], Ink.PaperEdge[2], 0.25);
        RoundRectangle(ctx, Bounds.drawX, Bounds.drawY, Bounds.OuterWidth, Bounds.OuterHeight, scaled(4));
        ctx.Fill();
        Ink.Frame(ctx, Bounds.drawX, Bounds.drawY, Bounds.OuterWidth, Bounds.OuterHeight, 0.35);
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        if (slot.Itemstack == null) return;

        // The item is drawn at the centre of the inner bounds, sized to 55% of the inner width.
        api.Render.RenderItemstackToGui(slot, Bounds.renderX + Bounds.InnerWidth / 2, Bounds.renderY + Bounds.InnerHeight / 2, 450, (float)(Bounds.InnerWidth * 0.55), -1, true, false, true);
    }

    public override void OnMouseMove(ICoreClientAPI api, MouseEvent args)
    {
        bool over = Bounds.PointInside(args.X, args.Y);
        // The hovered flag makes enter and leave fire once per crossing instead of on every move.
        if (over && !hovered)
        {
            hovered = true;
            api.Input.TriggerOnMouseEnterSlot(slot);
        }
        else if (!over && hovered)
        {
            hovered = false;
            api.Input.TriggerOnMouseLeaveSlot(slot);
        }
    }

    public override void Dispose()
    {
        // If the pointer is still over the icon, a leave event is sent so the slot is not left
        // marked as entered after disposal.
        if (hovered)
        {
            api.Input.TriggerOnMouseLeaveSlot(slot);
            hovered = false;
        }
        base.Dispose();
    }
}
