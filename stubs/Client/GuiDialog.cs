// Stand-in for the Vintage Story client GUI API, written for this mod: a dialog, opened into and closed out of the GUI's list of open dialogs.
namespace Vintagestory.API.Client
{
    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;

        protected GuiDialog(ICoreClientAPI capi) => this.capi = capi;

        public GuiComposer SingleComposer { get; set; }

        public abstract string ToggleKeyCombinationCode { get; }
        public virtual bool UnregisterOnClose => false;
        public virtual bool PrefersUngrabbedMouse => false;
        public virtual double DrawOrder => 0.1;

        public bool IsOpened() => capi.Gui.OpenedGuis.Contains(this);

        public virtual bool TryOpen()
        {
            if (IsOpened()) return false;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            if (!capi.Gui.OpenedGuis.Remove(this)) return false;
            OnGuiClosed();
            if (UnregisterOnClose) SingleComposer?.Dispose(); // frees its surfaces; drawn again if it is ever needed
            return true;
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
    }
}
