// Stand-in for the Vintage Story client GUI API, written for this mod: the GUI part of the client API (open dialogs, composers, sounds).
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1f);
        void PlaySound(AssetLocation soundname, bool randomizePitch = false, float volume = 1f);
    }

    public class GuiApi : IGuiAPI
    {
        readonly ICoreClientAPI capi;
        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();
        /// <summary>Every sound played through the GUI, by name, in order.</summary>
        public readonly List<string> Sounds = new List<string>();

        public GuiApi(ICoreClientAPI capi) => this.capi = capi;

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(capi, dialogName, bounds);

        public void PlaySound(string soundname, bool randomizePitch = false, float volume = 1f) => Sounds.Add(soundname);

        public void PlaySound(AssetLocation soundname, bool randomizePitch = false, float volume = 1f) => Sounds.Add(soundname?.ToString());
    }
}
