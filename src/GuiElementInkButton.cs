/*
 * Draws a clickable button whose four looks (normal, hover, pressed, disabled) are painted once
 * with Cairo into separate textures when the element is composed. On each frame one of them is
 * picked from the enabled flag and the mouse state. The mouse handlers keep isOver and mouseDown
 * up to date and play the menu sounds. A click fires the callback only when the left button is
 * pressed on the button and then released inside it. The style picks a colour from Ink and decides
 * whether the frame is filled or only outlined.
 */
using System;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ContratsGages;

/// <summary>Style d'encre d'un bouton : contour à l'encre, ou plein de cire ou d'or.</summary>
public enum InkButtonStyle
{
    /// <summary>
    /// Ink draws an outline with at most a translucent wash. Wax and Gold fill the frame with a
    /// gradient of their colour and switch the label to the light paper colour.
    /// </summary>
    Ink, Wax, Gold
}

/// <summary>
/// Bouton dessiné à l'encre : cadre arrondi, lavis au survol,
/// lavis appuyé au clic. Les quatre états sont pré-calculés en textures.
/// </summary>
public class GuiElementInkButton : GuiElementControl
{
    private readonly string text;
    private readonly ActionConsumable onClick;
    private readonly InkButtonStyle style;
    private readonly float fontSize;

    /// <summary>
    /// These are created empty in the constructor, filled by ComposeElements and released in
    /// Dispose.
    /// </summary>
    private LoadedTexture normal;
    private LoadedTexture hover;
    private LoadedTexture pressed;
    private LoadedTexture disabled;

    /// <summary>
    /// OnMouseMove sets this, and it is never true while the button is disabled.
    /// </summary>
    private bool isOver;
    /// <summary>
    /// This is set by a press on the element and cleared on a mouse up. A click needs it to still
    /// be true when the button is released over the element.
    /// </summary>
    private bool mouseDown;

    public GuiElementInkButton(ICoreClientAPI capi, string text, ActionConsumable onClick, ElementBounds bounds, InkButtonStyle style = InkButtonStyle.Ink, float fontSize = 16f) : base(capi, bounds)
    {
        this.text = text;
        this.onClick = onClick;
        this.style = style;
        this.fontSize = fontSize;
        normal = new LoadedTexture(capi);
        hover = new LoadedTexture(capi);
        pressed = new LoadedTexture(capi);
        disabled = new LoadedTexture(capi);
    }

    public override bool Focusable => enabled;

    /// <summary>
    /// The state numbers must match what Compose tests: 1 hover, 2 pressed, 3 disabled, and
    /// anything else the normal look.
    /// </summary>
    public override void ComposeElements(Context ctxStatic, ImageSurface surfaceStatic)
    {
        Bounds.CalcWorldBounds();
        Compose(ref normal, 0);
        Compose(ref hover, 1);
        Compose(ref pressed, 2);
        Compose(ref disabled, 3);
    }

    private void Compose(ref LoadedTexture texture, int state)
    {
        // Both sizes are clamped to at least one pixel, so zero-sized bounds still give a valid
        // surface.
        int w = Math.Max(1, (int)Bounds.OuterWidth);
        int h = Math.Max(1, (int)Bounds.OuterHeight);
        var surface = new ImageSurface(Format.Argb32, w, h);
        var ctx = genContext(surface);

        // s is one unit at the current GUI scale. The corner radius, padding, line width and
        // pressed offset are all multiples of it.
        double s = scaled(1);
        double rr = 4 * s;
        double pad = 1.5 * s;

        double[] ink = style switch
        {
            InkButtonStyle.Wax => Ink.Wax,
            InkButtonStyle.Gold => Ink.Gold,
            _ => Ink.Text
        };
        bool filled = style != InkButtonStyle.Ink;
        // The disabled state draws fill, frame and text at 35% opacity.
        double fade = state == 3 ? 0.35 : 1.0;

        // chemin du cadre
        RoundRectangle(ctx, pad, pad, w - pad * 2, h - pad * 2, rr);

        if (filled)
        {
            // Hover brightens the fill by 12% and pressed darkens it by 15%. For example, Wax red
            // 0.56 on hover gives a top stop of min(1, 0.56 × 1.25 × 1.12) = 0.784.
            double wash = state switch { 2 => 0.85, 1 => 1.12, _ => 1.0 };
            using var grad = new LinearGradient(0, 0, 0, h);
            grad.AddColorStop(0, new Color(Math.Min(1, ink[0] * 1.25 * wash), Math.Min(1, ink[1] * 1.25 * wash), Math.Min(1, ink[2] * 1.25 * wash), fade));
            grad.AddColorStop(1, new Color(ink[0] * 0.8 * wash, ink[1] * 0.8 * wash, ink[2] * 0.8 * wash, fade));
            ctx.SetSource(grad);
            ctx.FillPreserve();
            // FillPreserve keeps the rounded path, so this darker colour strokes the same frame
            // further down.
            ctx.SetSourceRGBA(ink[0] * 0.5, ink[1] * 0.5, ink[2] * 0.5, 0.9 * fade);
        }
        else
        {
            // The outline style has no fill at rest. Hover and pressed lay a 10% and a 20% wash of
            // the ink colour inside the frame.
            double wash = state switch { 2 => 0.20, 1 => 0.10, _ => 0 };
            if (wash > 0)
            {
                ctx.SetSourceRGBA(ink[0], ink[1], ink[2], wash);
                ctx.FillPreserve();
            }
            ctx.SetSourceRGBA(ink[0], ink[1], ink[2], 0.75 * fade);
        }
        ctx.LineWidth = 1.4 * s;
        ctx.Stroke();

        double[] textColor = filled ? Ink.PaperLight : Ink.Text;

        ctx.SelectFontFace(Ink.TitleFont, FontSlant.Normal, FontWeight.Bold);
        ctx.SetFontSize(scaled(fontSize));
        var te = ctx.TextExtents(text);
        // Subtracting the bearings centres the glyphs' ink box rather than the pen origin.
        double tx = (w - te.Width) / 2 - te.XBearing;
        // In the pressed state the label drops by one scaled unit.
        double ty = (h - te.Height) / 2 - te.YBearing + (state == 2 ? s : 0); // s'enfonce
        ctx.SetSourceRGBA(textColor[0], textColor[1], textColor[2], fade);
        ctx.MoveTo(tx, ty);
        ctx.ShowText(text);

        // The texture is written back through the ref parameter, which lets one routine fill each
        // of the four fields.
        generateTexture(surface, ref texture);
        ctx.Dispose();
        surface.Dispose();
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        // Disabled wins over pressed, and pressed wins over hover.
        var tex = !enabled ? disabled : mouseDown ? pressed : isOver ? hover : normal;
        api.Render.Render2DTexturePremultipliedAlpha(tex.TextureId, Bounds);
    }

    public override void OnMouseMove(ICoreClientAPI api, MouseEvent args)
    {
        bool was = isOver;
        isOver = enabled && Bounds.PointInside(api.Input.MouseX, api.Input.MouseY);
        // The sound plays only when the pointer enters, not on every move inside.
        if (!was && isOver) api.Gui.PlaySound("menubutton");
    }

    public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
    {
        if (!enabled) return;
        base.OnMouseDownOnElement(api, args);
        mouseDown = true;
        api.Gui.PlaySound("menubutton_down");
    }

    public override void OnMouseUp(ICoreClientAPI api, MouseEvent args)
    {
        base.OnMouseUp(api, args);
        // Any release clears the pressed look, even outside the button.
        mouseDown = false;
    }

    public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
    {
        // A click needs the button to be enabled, a press that started on it, a release inside the
        // bounds and the left mouse button.
        if (enabled && mouseDown && Bounds.PointInside(args.X, args.Y) && args.Button == EnumMouseButton.Left)
        {
            api.Gui.PlaySound("menubutton_press");
            // The callback's return value decides whether the event counts as handled.
            args.Handled = onClick();
        }
        mouseDown = false;
    }

    public override void Dispose()
    {
        base.Dispose();
        normal?.Dispose();
        hover?.Dispose();
        pressed?.Dispose();
        disabled?.Dispose();
    }
}
