// Stand-in for the Vintage Story client GUI API, written for this mod: the element base classes, textures and the GUI delegates.
using System;
using System.Collections.Generic;
using Cairo;
using Vintagestory.API.Config;

namespace Vintagestory.API.Client
{
    public delegate bool ActionConsumable();

    public delegate void DrawDelegateWithBounds(Context ctx, ImageSurface surface, ElementBounds currentBounds);

    /// <summary>A texture: here the pixels are kept in a Cairo surface, found again by its id.</summary>
    public class LoadedTexture : IDisposable
    {
        /// <summary>
        /// In this stub a texture is only a Cairo surface kept in memory, registered here under an
        /// id from a static counter. The game uploads the pixels to the graphics card and frees
        /// them there on Dispose.
        /// </summary>
        internal static readonly Dictionary<int, LoadedTexture> ById = new Dictionary<int, LoadedTexture>();
        internal ImageSurface Surface;
        public int TextureId { get; internal set; }

        /// <summary>
        /// The client API argument is ignored in this stub.
        /// </summary>
        public LoadedTexture(ICoreClientAPI capi) { }

        public void Dispose()
        {
            lock (ById) ById.Remove(TextureId);
            Surface?.Dispose();
            Surface = null;
            TextureId = 0;
        }
    }

    public abstract class GuiElement : IDisposable
    {
        protected ICoreClientAPI api;
        public ElementBounds Bounds;
        public CairoFont Font;
        public int TabIndex = -1;
        protected bool hasFocus;

        protected GuiElement(ICoreClientAPI capi, ElementBounds bounds)
        {
            api = capi;
            Bounds = bounds;
        }

        public bool HasFocus => hasFocus;
        public virtual bool Focusable => false;

        internal void SetFocus(bool focus) => hasFocus = focus;

        public static double scaled(double value) => value * RuntimeEnv.GUIScale;

        public static void RoundRectangle(Context ctx, double x, double y, double width, double height, double radius)
        {
            ctx.NewPath();
            ctx.Arc(x + width - radius, y + radius, radius, -Math.PI / 2, 0);
            ctx.Arc(x + width - radius, y + height - radius, radius, 0, Math.PI / 2);
            ctx.Arc(x + radius, y + height - radius, radius, Math.PI / 2, Math.PI);
            ctx.Arc(x + radius, y + radius, radius, Math.PI, 3 * Math.PI / 2);
            ctx.ClosePath();
        }

        protected Context genContext(ImageSurface surface)
        {
            var ctx = new Context(surface);
            ctx.Operator = Operator.Clear;
            ctx.Paint();
            ctx.Operator = Operator.Over;
            return ctx;
        }

        /// <summary>Copies the surface into the texture, which keeps it under its id.</summary>
        protected void generateTexture(ImageSurface surface, ref LoadedTexture intoTexture)
        {
            intoTexture ??= new LoadedTexture(api);
            intoTexture.Dispose();
            intoTexture.Surface = new ImageSurface(Format.Argb32, surface.Width, surface.Height);
            using (var ctx = new Context(intoTexture.Surface))
            {
                ctx.SetSourceSurface(surface, 0, 0);
                ctx.Paint();
            }
            lock (LoadedTexture.ById)
            {
                intoTexture.TextureId = ++nextTextureId;
                LoadedTexture.ById[intoTexture.TextureId] = intoTexture;
            }
        }

        static int nextTextureId;

        public virtual void ComposeElements(Context ctx, ImageSurface surface) { }
        public virtual void RenderInteractiveElements(float deltaTime) { }

        public virtual void OnMouseDown(ICoreClientAPI api, MouseEvent args)
        {
            if (Bounds.PointInside(args.X, args.Y)) OnMouseDownOnElement(api, args);
        }

        public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }

        public virtual void OnMouseUp(ICoreClientAPI api, MouseEvent args)
        {
            if (Bounds.PointInside(args.X, args.Y)) OnMouseUpOnElement(api, args);
        }

        public virtual void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseMove(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args) { }
        public virtual void OnKeyDown(ICoreClientAPI api, KeyEvent args) { }
        public virtual void OnKeyPress(ICoreClientAPI api, KeyEvent args) { }

        public virtual void Dispose() { }
    }

    /// <summary>An element that can be disabled.</summary>
    public abstract class GuiElementControl : GuiElement
    {
        protected bool enabled = true;

        protected GuiElementControl(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }

        public virtual bool Enabled { get => enabled; set => enabled = value; }
        public override bool Focusable => enabled;
    }
}
