/*
 * Lets the base text area handle each key, then repositions the caret only when the text changed:
 * after the typed character, after the first differing character, or, for Delete, at its old
 * place.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace ContratsGages;

/// <summary>
/// Zone de saisie qui replace le curseur après une frappe ou une suppression :
/// juste après le caractère inséré, sinon après le premier caractère modifié.
/// </summary>
public class GuiElementCgTextArea : GuiElementTextArea
{
    public GuiElementCgTextArea(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font)
        : base(capi, bounds, onTextChanged, font) { }

    public override void OnKeyPress(ICoreClientAPI api, KeyEvent args)
    {
        if (!HasFocus)
        {
            base.OnKeyPress(api, args);
            return;
        }
        string before = GetText();
        int caret = CaretPosWithoutLineBreaks;
        base.OnKeyPress(api, args);
        string after = GetText();
        if (after == before) return;

        // Example: "abc" with the caret at 1, typing x gives "axbc", a plain insert, so the caret
        // goes to 2. Any other change, such as a replaced selection, uses the common prefix length
        // plus one.
        int caretEnd = after.Length == before.Length + 1 && caret <= before.Length && after == before.Insert(caret, args.KeyChar.ToString())
            ? caret + 1
            : CommonPrefix(before, after) + 1;
        // Clamped so the caret never passes the end of the new text.
        CaretPosWithoutLineBreaks = Math.Min(caretEnd, after.Length);
    }

    public override void OnKeyDown(ICoreClientAPI api, KeyEvent args)
    {
        // Suppr : le curseur reste où il était
        if (!HasFocus || args.KeyCode != (int)GlKeys.Delete)
        {
            base.OnKeyDown(api, args);
            return;
        }

        string before = GetText();
        int caret = CaretPosWithoutLineBreaks;
        base.OnKeyDown(api, args);
        string after = GetText();
        if (after != before)
            CaretPosWithoutLineBreaks = Math.Min(caret, after.Length);
    }

    static int CommonPrefix(string a, string b)
    {
        int max = Math.Min(a.Length, b.Length);
        int i = 0;
        while (i < max && a[i] == b[i]) i++;
        return i;
    }

    /// <summary>
    /// Font height divided by GUIScale, giving a line height in unscaled units.
    /// </summary>
    public double LineHeight => Font.GetFontExtents().Height / RuntimeEnv.GUIScale;
}
