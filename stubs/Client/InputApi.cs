// Stand-in for the Vintage Story client GUI API, written for this mod: the input part of the client API (pointer, slot hover, in-world actions).
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface IInputAPI
    {
        int MouseX { get; }
        int MouseY { get; }
        event OnEntityAction InWorldAction;
        void TriggerOnMouseEnterSlot(ItemSlot slot);
        void TriggerOnMouseLeaveSlot(ItemSlot slot);
    }

    public class InputApi : IInputAPI
    {
        readonly ICoreClientAPI capi;
        public int MouseX { get; internal set; }
        public int MouseY { get; internal set; }
        public event OnEntityAction InWorldAction;

        public InputApi(ICoreClientAPI capi) => this.capi = capi;

        public void TriggerOnMouseEnterSlot(ItemSlot slot) { }
        public void TriggerOnMouseLeaveSlot(ItemSlot slot) { }

        /// <summary>For the host: the player presses or releases an in-world action (right click...).</summary>
        public EnumHandling Trigger(EnumEntityAction action, bool on)
        {
            EnumHandling handled = EnumHandling.PassThrough;
            foreach (OnEntityAction listener in InWorldAction?.GetInvocationList() ?? new System.Delegate[0])
            {
                listener(action, on, ref handled);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return handled;
        }
    }
}
