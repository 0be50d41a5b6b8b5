// Stand-in for the Vintage Story client GUI API, written for this mod: the host's hand on the GUI (read a dialog, click, type, choose, write it to PNG).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Cairo;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public static class GuiDriver
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Every element's text and state, a line each, under the composer's name.</summary>
        public static string Describe(GuiDialog d)
        {
            GuiComposer c = d.SingleComposer;
            if (c == null) return d.GetType().Name + " (nothing composed)";
            var all = c.All().ToList();
            var hovers = all.Select(e => e.element).OfType<GuiElementHoverText>().ToList();
            var sb = new StringBuilder().Append('[').Append(c.DialogName).Append("] ").AppendLine(d.GetType().Name);
            foreach (var (e, key) in all)
            {
                GuiElementHoverText hover = hovers.FirstOrDefault(h => e is not GuiElementHoverText && Inside(h.Bounds, e.Bounds));
                string line = Line(e, key, hover?.Text);
                if (line == null && e is GuiElementHoverText h && !all.Any(x => x.element != h && Label(x.element) != null && Inside(h.Bounds, x.element.Bounds)))
                    line = "hover: " + h.Text;
                if (!string.IsNullOrEmpty(line)) sb.Append("  ").AppendLine(line.Replace("\n", "\n    "));
            }
            return sb.ToString();
        }

        static string Line(GuiElement e, string key, string hover)
        {
            string label = Label(e);
            string state = e is GuiElementControl ctl && !ctl.Enabled ? " (disabled" + (hover != null ? ": " + hover : "") + ")" : "";
            switch (e)
            {
                case GuiElementStaticText t: return t.Text;
                case GuiElementDynamicText t: return key + ": " + t.Text;
                case GuiElementRichtext r: return key + ": " + r.Plain + string.Concat(r.Links.Select(l => $" [link \"{l.DisplayText}\" → {l.Href}]"));
                case GuiElementDialogTitleBar t: return "title: " + t.Text + " [×]";
                case GuiElementEditableTextBase t: return $"input {key} = \"{t.GetText()}\"" + state;
                case GuiElementDropDown dd:
                    return $"dropdown {key}: " + string.Join(" | ", dd.Values.Select((v, i) => (i == dd.SelectedIndex ? "*" : "") + dd.Names[i] + " (" + v + ")")) + state;
                case GuiElementSwitch s: return $"switch {key}: " + (s.On ? "on" : "off") + state;
                case GuiElementToggleButton t: return $"toggle {key} \"{t.Text}\": " + (t.On ? "on" : "off") + state;
                case GuiElementHorizontalTabs tabs: return $"tabs {key}: " + string.Join(" | ", tabs.Tabs.Select((t, i) => (i == tabs.activeElement ? "*" : "") + t.Name));
                case GuiElementItemSlotGrid g: return $"slots {key}: " + string.Join(", ", g.Inventory.Select(s => Stack(s?.Itemstack)));
            }
            if (label != null) return $"button \"{label}\"" + state;
            var slot = e.GetType().GetFields(Fields).FirstOrDefault(f => typeof(ItemSlot).IsAssignableFrom(f.FieldType))?.GetValue(e) as ItemSlot;
            return slot != null ? "item: " + Stack(slot.Itemstack) : null;
        }

        /// <summary>The visible text of what can be clicked: stock buttons, toggles, the title bar's close, the mod's own buttons.</summary>
        static string Label(GuiElement e) => e switch
        {
            GuiElementTextButton b => b.Text,
            GuiElementToggleButton t => t.Text,
            GuiElementDialogTitleBar => "×",
            GuiElementControl and not GuiElementEditableTextBase and not GuiElementSwitch and not GuiElementDropDown and not GuiElementScrollbar
                => e.GetType().GetField("text", Fields)?.GetValue(e) as string,
            _ => null
        };

        static string Stack(ItemStack stack)
        {
            if (stack == null) return "-";
            try { return stack.StackSize + "x " + stack.GetName(); }
            catch (Exception) { return stack.ToString(); }
        }

        static bool Inside(ElementBounds outer, ElementBounds inner) =>
            outer.PointInside(inner.renderX + inner.OuterWidth / 2, inner.renderY + inner.OuterHeight / 2);

        /// <summary>Clicks the button (or toggle, or link) showing this text (exactly, else ignoring case, else the text it
        /// begins with), as the mouse would at its centre; "text#2" is the second of that text. False when nothing has
        /// the text or it refused the click.</summary>
        public static bool Click(GuiDialog d, string label)
        {
            GuiComposer c = d.SingleComposer;
            if (c == null) return false;
            int nth = 1;
            Match m = Regex.Match(label, "^(.*)#(\\d+)$");
            var found = Matching(c, label);
            if (found.Count == 0 && m.Success)
            {
                found = Matching(c, m.Groups[1].Value);
                nth = int.Parse(m.Groups[2].Value);
            }
            if (found.Count < nth) return false;
            object target = found[nth - 1];
            return target is LinkTextComponent link ? link.Trigger() : Press(c.api, (GuiElement)target);
        }

        static List<object> Matching(GuiComposer c, string label)
        {
            var tests = new Func<string, bool>[] { l => l == label, l => l.Equals(label, StringComparison.OrdinalIgnoreCase),
                l => l.StartsWith(label, StringComparison.OrdinalIgnoreCase) };
            foreach (Func<string, bool> test in tests)
            {
                var found = new List<object>();
                foreach (var (e, _) in c.All())
                {
                    if (Label(e) is string text && test(text)) found.Add(e);
                    if (e is GuiElementRichtext r) found.AddRange(r.Links.Where(l => test(l.DisplayText ?? "") || test(l.Href ?? "")));
                }
                if (found.Count > 0) return found;
            }
            return new List<object>();
        }

        static bool Press(ICoreClientAPI api, GuiElement e)
        {
            int x = (int)(e is GuiElementDialogTitleBar bar ? bar.CloseX : e.Bounds.renderX + e.Bounds.OuterWidth / 2);
            int y = (int)(e.Bounds.renderY + e.Bounds.OuterHeight / 2);
            if (api.Input is InputApi input)
            {
                input.MouseX = x;
                input.MouseY = y;
            }
            e.OnMouseMove(api, new MouseEvent(x, y));
            e.OnMouseDown(api, new MouseEvent(x, y, EnumMouseButton.Left));
            var up = new MouseEvent(x, y, EnumMouseButton.Left);
            e.OnMouseUp(api, up);
            return up.Handled;
        }

        /// <summary>Sets the text of the input, number input or text area with this key, as typing would (its handler is told).</summary>
        public static bool Type(GuiDialog d, string key, string text)
        {
            if (d.SingleComposer?.GetElement(key) is not GuiElementEditableTextBase input || !input.Enabled) return false;
            input.SetValue(text);
            return true;
        }

        /// <summary>Drop-down: by value or name; switch or toggle: on/off/true/false; a row of toggle buttons, tabs
        /// or a slot grid: by index or by text (an item's name for slots, clicking that slot).</summary>
        public static bool Choose(GuiDialog d, string key, string value)
        {
            GuiComposer c = d.SingleComposer;
            if (c == null) return false;
            bool? on = value.ToLowerInvariant() switch { "on" or "true" => true, "off" or "false" => false, _ => null };
            switch (c.GetElement(key))
            {
                case GuiElementDropDown dd:
                    int at = Find(dd.Values, value);
                    if (at < 0) at = Find(dd.Names, value);
                    if (at < 0 || !dd.Enabled) return false;
                    dd.Select(at);
                    return true;
                case GuiElementSwitch s when on != null && s.Enabled:
                    s.Toggle(on.Value);
                    return true;
                case GuiElementToggleButton t when on != null:
                    return t.On == on || Press(c.api, t);
                case GuiElementHorizontalTabs tabs:
                    int tab = Find(tabs.Tabs.Select(t => t.Name).ToArray(), value);
                    if (tab < 0) return false;
                    tabs.Select(tab);
                    return true;
                case GuiElementItemSlotGrid grid:
                    int slot = Find(grid.Inventory.Select(s => s?.Itemstack == null ? "" : Stack(s.Itemstack).Split(' ', 2)[1]).ToArray(), value);
                    if (slot < 0 || grid.Inventory[slot]?.Itemstack == null || grid.CanClickSlot == null) return false;
                    grid.CanClickSlot(slot);
                    return true;
                case null:
                    var row = c.Elements.Where(e => e.key != null && e.key.StartsWith(key + "-") && e.element is GuiElementToggleButton)
                        .Select(e => (GuiElementToggleButton)e.element).ToArray();
                    int pick = Find(row.Select(t => t.Text).ToArray(), value);
                    return pick >= 0 && Press(c.api, row[pick]);
            }
            return false;
        }

        /// <summary>Index of the text among the choices (exactly, then ignoring case), else the text read as an index,
        /// else the first choice that begins with the text.</summary>
        static int Find(string[] choices, string value)
        {
            int at = Array.IndexOf(choices, value);
            if (at < 0) at = Array.FindIndex(choices, x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase));
            if (at < 0 && int.TryParse(value, out int index) && index >= 0 && index < choices.Length) at = index;
            if (at < 0 && value.Length > 0) at = Array.FindIndex(choices, x => x.StartsWith(value, StringComparison.OrdinalIgnoreCase));
            return at;
        }

        /// <summary>Redraws the dialog's composer and writes it, with the textures its elements render, to a PNG file.</summary>
        public static void Png(GuiDialog d, string file)
        {
            GuiComposer c = d.SingleComposer;
            if (c == null) return;
            c.Draw();
            using var output = new ImageSurface(Format.Argb32, c.Surface.Width, c.Surface.Height);
            using (var ctx = new Context(output))
            {
                ctx.SetSourceSurface(c.Surface, 0, 0);
                ctx.Paint();
                if (c.api.Render is RenderApi render)
                {
                    render.Capture = ctx;
                    try { foreach (var (e, _, _) in c.Elements) e.RenderInteractiveElements(0); }
                    finally { render.Capture = null; }
                }
            }
            output.WriteToPng(file);
        }
    }
}
