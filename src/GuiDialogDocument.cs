/*
 * Base for document dialogs. A subclass calls Begin to get a Sheet on a new composer with a
 * parchment background and a close button, adds its content, then calls End. End sets the height
 * from the cursor, composes, and replaces the previous composer. Closing the dialog also asks the
 * client to forget it.
 */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ContratsGages
{
    /// <summary>Base for every document screen: a parchment sheet.</summary>
    public abstract class GuiDialogDocument : GuiDialog
    {
        protected readonly CgClient Cg;

        protected GuiDialogDocument(CgClient cg) : base(cg.Api) { Cg = cg; }

        /// <summary>
        /// With no key combination, no hotkey toggles these dialogs.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;
        public override bool UnregisterOnClose => true;
        public override bool PrefersUngrabbedMouse => true;
        public override double DrawOrder => 0.2;

        protected Sheet Begin(string key, double width, int seed, bool crown = false)
        {
            var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            // The 200 height is overwritten by End with the cursor's final Y.
            var main = ElementBounds.Fixed(0, 0, width, 200);
            var composer = capi.Gui.CreateCompo(key, dialogBounds);
            composer.AddStaticCustomDraw(main, (ctx, surface, b) =>
                Ink.Sheet(ctx, b.drawX, b.drawY, b.OuterWidth, b.OuterHeight, seed, crown));
            composer.BeginChildElements(main);
            var sheet = new Sheet(capi, composer, main, width);
            sheet.Button("×", () => TryClose(), width - 44, 12, 30, 28, InkButtonStyle.Ink, true, "", 18);
            return sheet;
        }

        protected void End(Sheet sheet, double bottom = 22)
        {
            sheet.Bounds.fixedHeight = sheet.Y + bottom;
            sheet.C.EndChildElements();
            var old = SingleComposer;
            // The new composer is assigned before the old one is disposed, so recomposing an open
            // dialog replaces it in place.
            SingleComposer = sheet.C.Compose();
            old?.Dispose();
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            // This runs after the base close, so the client drops this dialog from its records.
            Cg.Forget(this);
        }
    }
}
