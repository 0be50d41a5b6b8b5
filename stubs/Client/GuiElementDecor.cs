// Stand-in for the Vintage Story client GUI API, written for this mod: dialog background, title bar, inset, container and custom drawing.
using System;
using System.Collections.Generic;
using Cairo;

namespace Vintagestory.API.Client
{
    class GuiElementDialogBackground : GuiElement
    {
        readonly float alpha;

        /// <summary>
        /// withTitleBar and strokeWidth are ignored in this stub, which fills one plain rounded
        /// rectangle. The game draws a framed background with a border of that stroke width.
        /// </summary>
        public GuiElementDialogBackground(ICoreClientAPI capi, ElementBounds bounds, bool withTitleBar, double strokeWidth, float alpha)
            : base(capi, bounds) => this.alpha = alpha;

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            double[] c = GuiStyle.DialogBackground;
            ctx.SetSourceRGBA(c[0], c[1], c[2], alpha);
            RoundRectangle(ctx, Bounds.drawX, Bounds.drawY, Bounds.OuterWidth, Bounds.OuterHeight, scaled(4));
            ctx.Fill();
        }
    }

    /// <summary>The title bar; its right end is the close button "×".</summary>
    class GuiElementDialogTitleBar : GuiElement
    {
        internal readonly string Text;
        readonly Action onClose;

        public GuiElementDialogTitleBar(ICoreClientAPI capi, string text, Action onClose, CairoFont font, ElementBounds bounds) : base(capi, bounds)
        {
            Text = text ?? "";
            this.onClose = onClose;
            Font = font;
        }

        internal double CloseX => Bounds.renderX + Bounds.OuterWidth - scaled(15);

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (args.X < CloseX - scaled(15) || onClose == null) return;
            api.Gui.PlaySound("menubutton_press");
            onClose();
            args.Handled = true;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            ctx.SetSourceRGBA(0.15, 0.12, 0.1, 0.9);
            ctx.Rectangle(Bounds.drawX, Bounds.drawY, Bounds.OuterWidth, Bounds.OuterHeight);
            ctx.Fill();
            TextDrawUtil.Draw(ctx, Font, Text, Bounds, scaled(6));
            TextDrawUtil.Draw(ctx, Font.Clone().WithOrientation(EnumTextOrientation.Right), "×", Bounds, scaled(6));
        }
    }

    class GuiElementInset : GuiElement
    {
        readonly float brightness;

        /// <summary>
        /// depth is ignored here, and the stub fills a flat dark rectangle. The game draws the
        /// inset sunk by that depth.
        /// </summary>
        public GuiElementInset(ICoreClientAPI capi, ElementBounds bounds, int depth, float brightness) : base(capi, bounds) => this.brightness = brightness;

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            ctx.SetSourceRGBA(0, 0, 0, 1 - brightness * 0.8);
            ctx.Rectangle(Bounds.drawX, Bounds.drawY, Bounds.OuterWidth, Bounds.OuterHeight);
            ctx.Fill();
        }
    }

    /// <summary>Holds elements added after composing began; they are drawn and reached through it.</summary>
    public class GuiElementContainer : GuiElement
    {
        internal readonly List<GuiElement> Elements = new List<GuiElement>();

        public GuiElementContainer(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }

        public void Add(GuiElement element)
        {
            if (element.Bounds.ParentBounds == null) Bounds.WithChildren(element.Bounds);
            Elements.Add(element);
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            foreach (GuiElement element in Elements) element.ComposeElements(ctx, surface);
        }

        public override void RenderInteractiveElements(float deltaTime)
        {
            foreach (GuiElement element in Elements) element.RenderInteractiveElements(deltaTime);
        }

        public override void Dispose()
        {
            foreach (GuiElement element in Elements) element.Dispose();
        }
    }

    class GuiElementCustomDraw : GuiElement
    {
        readonly DrawDelegateWithBounds onDraw;

        public GuiElementCustomDraw(ICoreClientAPI capi, ElementBounds bounds, DrawDelegateWithBounds onDraw) : base(capi, bounds) => this.onDraw = onDraw;

        public override void ComposeElements(Context ctx, ImageSurface surface) => onDraw?.Invoke(ctx, surface, Bounds);
    }
}
