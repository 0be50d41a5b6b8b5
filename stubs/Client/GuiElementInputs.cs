// Stand-in for the Vintage Story client GUI API, written for this mod: text inputs, number inputs and text areas that keep their text.
using System;
using System.Linq;
using Cairo;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Text is kept in a plain string and edited only by typed characters, Backspace and Delete.
    /// The game's editable text also moves the caret with the arrow keys and Home/End, pastes, and
    /// takes Enter in multi-line mode.
    /// </summary>
    public abstract class GuiElementEditableTextBase : GuiElementControl
    {
        string value = "";
        internal string Placeholder = "";
        int maxLength;
        int caret;
        readonly Action<string> onTextChanged;
        /// <summary>Called with the caret's position (scaled) inside the element when it moves.</summary>
        public Action<double, double> OnCursorMoved;

        protected GuiElementEditableTextBase(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font)
            : base(capi, bounds)
        {
            this.onTextChanged = onTextChanged;
            Font = font ?? CairoFont.TextInput();
        }

        public string GetText() => value;

        /// <summary>Replaces the text (within the length limit), puts the caret at its end and tells the handler.</summary>
        public void SetValue(string text)
        {
            value = Filter(text ?? "");
            if (maxLength > 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
            caret = value.Length;
            Changed();
        }

        public void SetMaxLength(int maxLength) => this.maxLength = maxLength;
        public void SetPlaceHolderText(string text) => Placeholder = text ?? "";

        public int CaretPosWithoutLineBreaks
        {
            get => caret;
            set
            {
                caret = Math.Clamp(value, 0, this.value.Length);
                CursorMoved();
            }
        }

        internal virtual string Filter(string text) => text;

        internal virtual void Changed()
        {
            onTextChanged?.Invoke(value);
            CursorMoved();
        }

        void CursorMoved()
        {
            var lines = TextDrawUtil.Lines(Font, value.Substring(0, caret), Bounds.InnerWidth);
            OnCursorMoved?.Invoke(Font.GetTextExtents(lines[^1]).XAdvance, (lines.Count - 1) * Font.GetFontExtents().Height);
        }

        /// <summary>
        /// A click here only takes focus; the game's also moves the caret to where the click
        /// landed.
        /// </summary>
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) => hasFocus = enabled;

        public override void OnKeyPress(ICoreClientAPI api, KeyEvent args)
        {
            if (!hasFocus || char.IsControl(args.KeyChar) || (maxLength > 0 && value.Length >= maxLength)) return;
            string typed = Filter(args.KeyChar.ToString());
            if (typed.Length == 0) return;
            value = value.Insert(caret, typed);
            caret += typed.Length;
            args.Handled = true;
            Changed();
        }

        public override void OnKeyDown(ICoreClientAPI api, KeyEvent args)
        {
            if (!hasFocus) return;
            int at = args.KeyCode == (int)GlKeys.BackSpace ? caret - 1 : args.KeyCode == (int)GlKeys.Delete ? caret : -1;
            if (at < 0 || at >= value.Length) return;
            value = value.Remove(at, 1);
            caret = at;
            args.Handled = true;
            Changed();
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            ctx.SetSourceRGBA(0, 0, 0, 0.3);
            ctx.Rectangle(Bounds.drawX, Bounds.drawY, Bounds.OuterWidth, Bounds.OuterHeight);
            ctx.Fill();
            ctx.Save();
            ctx.Rectangle(Bounds.drawX, Bounds.drawY, Bounds.OuterWidth, Bounds.OuterHeight);
            ctx.Clip();
            bool empty = value.Length == 0;
            CairoFont font = empty ? Font.Clone().WithColor(new double[] { 0.6, 0.6, 0.6, 0.7 }) : Font;
            TextDrawUtil.Draw(ctx, font, empty ? Placeholder : value, Bounds, scaled(4));
            ctx.Restore();
        }
    }

    public class GuiElementTextInput : GuiElementEditableTextBase
    {
        public GuiElementTextInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font)
            : base(capi, bounds, onTextChanged, font) { }
    }

    /// <summary>Takes only what a number is written with.</summary>
    public class GuiElementNumberInput : GuiElementTextInput
    {
        public GuiElementNumberInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font)
            : base(capi, bounds, onTextChanged, font) { }

        /// <summary>
        /// This only filters the typed characters; the game's number input also steps its value
        /// with the mouse wheel.
        /// </summary>
        internal override string Filter(string text) => new string(text.Where(c => char.IsDigit(c) || c == '-' || c == '.' || c == ',').ToArray());
    }

    /// <summary>Multi-line text; its height follows the text.</summary>
    public class GuiElementTextArea : GuiElementEditableTextBase
    {
        readonly double minHeight;

        public GuiElementTextArea(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font)
            : base(capi, bounds, onTextChanged, font) => minHeight = bounds.fixedHeight;

        internal override void Changed()
        {
            double height = new TextDrawUtil().GetMultilineTextHeight(Font, GetText(), Bounds.InnerWidth - scaled(8)) / scaled(1);
            Bounds.fixedHeight = Math.Max(minHeight, height + 8);
            base.Changed();
        }
    }
}
