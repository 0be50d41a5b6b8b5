/*
 * Shows a titled message with an optional single-line input and calls the supplied callback with
 * the trimmed text when confirmed. Cancel only closes, and the callback is not called. Without an
 * input, the callback receives an empty string.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ContratsGages;

/// <summary>A short prompt, with an optional one-line input, confirmed before a request
/// is sent.</summary>
public class GuiDialogPrompt : GuiDialogDocument
{
    const double Width = 470;

    readonly string title;
    readonly string message;
    readonly string confirm;
    readonly bool withInput;
    readonly int maxLength;
    readonly Action<string> onConfirm;
    /// <summary>
    /// Updated on every keystroke by the input's change handler.
    /// </summary>
    string value = "";

    public GuiDialogPrompt(CgClient cg, string title, string message, string confirm,
        bool withInput, int limit, Action<string> accept) : base(cg)
    {
        this.title = title;
        this.message = message;
        this.confirm = confirm;
        this.withInput = withInput;
        this.maxLength = limit;
        this.onConfirm = accept;
        Compose();
    }

    void Compose()
    {
        // The title's hash masked to 12 bits gives a seed in 0..4095.
        var sheet = Begin("contratsgages-prompt", Width, title.GetHashCode() & 0xFFF);

        sheet.Text(title.ToUpperInvariant(), Ink.Colored(Ink.Label(), Ink.Wax), 0, sheet.Inner - 40, 6);
        sheet.Text(message, Ink.Body(), 0, -1, 10);

        if (withInput)
        {
            sheet.C.AddTextInput(ElementBounds.Fixed(sheet.Pad, sheet.Y, sheet.Inner, 32),
                text => value = text, CairoFont.TextInput(), "input");
            sheet.Y += 44;
        }

        sheet.Buttons((L.Get("ui-cancel"), () => TryClose(), InkButtonStyle.Ink, true),
                      (confirm, Confirm, InkButtonStyle.Wax, true));
        End(sheet, bottom: 22);

        // Max length and focus are set after End, because the input is only reachable through
        // SingleComposer once it exists.
        if (withInput)
        {
            var input = SingleComposer.GetTextInput("input");
            input?.SetMaxLength(maxLength);
            SingleComposer.FocusElement(input?.TabIndex ?? 0);
        }
    }

    bool Confirm()
    {
        // Whitespace-only input reaches the callback as an empty string.
        onConfirm(value.Trim());
        TryClose();
        return true;
    }
}
