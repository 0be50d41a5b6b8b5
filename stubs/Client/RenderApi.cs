// Stand-in for the Vintage Story client GUI API, written for this mod: the render part of the client API; there is no screen, so frames draw nothing (except into a PNG capture).
using Cairo;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface IRenderAPI
    {
        void Render2DTexturePremultipliedAlpha(int textureId, ElementBounds bounds);
        bool RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true);
    }

    public class RenderApi : IRenderAPI
    {
        readonly ICoreClientAPI capi;
        /// <summary>While a dialog is written to PNG, textures rendered are painted here at their bounds.</summary>
        internal Context Capture;

        public RenderApi(ICoreClientAPI capi) => this.capi = capi;

        public void Render2DTexturePremultipliedAlpha(int textureId, ElementBounds bounds)
        {
            LoadedTexture texture;
            lock (LoadedTexture.ById) LoadedTexture.ById.TryGetValue(textureId, out texture);
            if (Capture == null || texture?.Surface == null) return;
            Capture.SetSourceSurface(texture.Surface, (int)bounds.drawX, (int)bounds.drawY);
            Capture.Paint();
        }

        public bool RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true) => true;
    }
}
