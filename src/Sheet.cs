using System;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ContratsGages
{
    /// <summary>
    /// Composer wrapper for parchment documents: every line is a static text
    /// element; the vertical cursor is managed by hand, which is what lets us measure text
    /// before placing it.
    /// </summary>
    public class Sheet
    {
        public readonly ICoreClientAPI Capi;
        public readonly GuiComposer C;
        public readonly ElementBounds Bounds;
        public readonly double Width;
        public double Pad = 36;
        public double Y = 24;
        /// <summary>
        /// Keys stay unique within the composer only while the same Sheet adds every keyed element.
        /// </summary>
        int keyCounter;

        public Sheet(ICoreClientAPI capi, GuiComposer composer, ElementBounds bounds, double width)
        {
            Capi = capi;
            C = composer;
            Bounds = bounds;
            Width = width;
        }

        public double Inner => Width - Pad * 2;
        public string NextKey(string prefix) => prefix + "-" + keyCounter++;

        /// <summary>Width in unscaled pixels of a single line of text.</summary>
        public static double TextWidth(CairoFont font, string text) =>
            font.GetTextExtents(text).Width / RuntimeEnv.GUIScale;

        /// <summary>Height in unscaled pixels of a text wrapped to width (unscaled pixels).</summary>
        public static double Measure(CairoFont font, string text, double width)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // Wrapping is measured at the scaled width, then converted back to unscaled.
            return new TextDrawUtil().GetMultilineTextHeight(font, text, GuiElement.scaled(width)) / RuntimeEnv.GUIScale;
        }

        /// <summary>Writes wrapped text at the cursor. Returns the y where the text starts (unscaled).</summary>
        public double Text(string text, CairoFont font, double indent = 0, double width = -1, double gapAfter = 6, string key = null)
        {
            double w = width > 0 ? width : Inner - indent;
            // At least one line tall, 1.2 × the font size, so empty text still takes room: a 16 px
            // font gives 19.2.
            double height = Math.Max(Measure(font, text, w), font.UnscaledFontsize * 1.2);
            // The bounds are 4 px taller than the cursor advance.
            C.AddStaticText(text, font, ElementBounds.Fixed(Pad + indent, Y, w, height + 4), key);
            double top = Y;
            Y += height + gapAfter;
            return top;
        }

        /// <summary>Writes text at an absolute position (orientation-aware first line origin).</summary>
        public void TextAt(string text, CairoFont font, double x, double y, double w,
            EnumTextOrientation orientation = EnumTextOrientation.Left)
        {
            // Cloned so that setting the orientation leaves the caller's font unchanged.
            CairoFont f = font.Clone();
            f.Orientation = orientation;
            double height = Math.Max(Measure(f, text, w), f.UnscaledFontsize * 1.2);
            C.AddStaticText(text, f, ElementBounds.Fixed(x, y, w, height + 4), null);
        }

        public void Draw(double x, double y, double w, double h, DrawDelegateWithBounds draw) =>
            C.AddStaticCustomDraw(ElementBounds.Fixed(x, y, w, h), draw);

        /// <summary>A rule; a thickness of 2 or more draws that many rules, 3 pixels apart.</summary>
        public void Rule(double gapBefore = 4, double gapAfter = 12, int thickness = 1)
        {
            Y += gapBefore;
            double top = Y;
            // The rules are centred on the strip: thickness 3 gives offsets of −3, 0 and +3 scaled
            // px; thickness 2 gives −1.5 and +1.5.
            Draw(Pad, top - 4, Inner, 8, (ctx, _, b) => { for (int i = 0; i < thickness; i++)
                Ink.Rule(ctx, b.drawX, b.drawX + b.OuterWidth, b.drawY + b.OuterHeight / 2 + (i - (thickness - 1) / 2.0) * GuiElement.scaled(3), 0.55); });
            Y += gapAfter;
        }

        public void Heading(string text, double gapAfter = 6) =>
            Text(text.ToUpperInvariant(), Ink.Label(12), gapAfter: gapAfter);

        public void Icon(ItemStack stack, double x, double y, double size = 44, bool frame = true) =>
            C.AddInteractiveElement(new GuiElementItemIcon(Capi, ElementBounds.Fixed(x, y, size, size), stack, frame), NextKey("icon"));

        public GuiElementInkButton Button(string text, ActionConsumable onClick, double x, double y, double w, double h,
            InkButtonStyle style = InkButtonStyle.Ink, bool enabled = true, string hoverReason = "", float size = 16)
        {
            var button = new GuiElementInkButton(Capi, text, onClick, ElementBounds.Fixed(x, y, w, h), style, size);
            button.Enabled = enabled;
            C.AddInteractiveElement(button, NextKey("btn"));
            // A hover reason is added only to disabled buttons that have one.
            if (!enabled && hoverReason.Length > 0)
                C.AddHoverText(hoverReason, CairoFont.WhiteSmallText(), 280, ElementBounds.Fixed(x, y, w, h), NextKey("hover"));
            return button;
        }

        /// <summary>Lays a row of buttons without hover reasons.</summary>
        public void Buttons(params (string text, ActionConsumable onClick, InkButtonStyle style, bool enabled)[] buttons) =>
            Buttons(Array.ConvertAll(buttons, b => (b.text, b.onClick, b.style, b.enabled, "")));

        /// <summary>Lays a row of buttons, widths carried by their text, packed to the right edge.</summary>
        public void Buttons(params (string text, ActionConsumable onClick, InkButtonStyle style, bool enabled, string hoverReason)[] buttons)
        {
            const double height = 34, gap = 10;
            double[] widths = new double[buttons.Length];
            double total = 0;
            for (int i = 0; i < buttons.Length; i++)
            {
                // Text width plus 38, never under 96: text 40 wide gives 96, text 100 wide gives
                // 138.
                widths[i] = Math.Max(96, TextWidth(Ink.Title(16), buttons[i].text) + 38);
                total += widths[i];
            }
            total += gap * (buttons.Length - 1);
            // Right-aligned: two 96-wide buttons make 202, so the row starts at Width − Pad − 202.
            double x = Width - Pad - total;
            for (int i = 0; i < buttons.Length; i++)
            {
                var b = buttons[i];
                Button(b.text, b.onClick, x, Y, widths[i], height, b.style, b.enabled, b.hoverReason);
                x += widths[i] + gap;
            }
            // The cursor moves down once for the whole row.
            Y += height + 8;
        }
    }
}
