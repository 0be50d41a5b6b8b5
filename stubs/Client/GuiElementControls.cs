// Stand-in for the Vintage Story client GUI API, written for this mod: buttons, toggles, switches, drop-downs, tabs, scrollbars and item slot grids that keep their state.
using System;
using System.Linq;
using Cairo;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// The game's EnumButtonStyle also has MainMenu, which is missing from this stub.
    /// </summary>
    public enum EnumButtonStyle { None, Normal, Small }

    public delegate void SelectionChangedDelegate(string code, bool selected);

    public class GuiElementTextButton : GuiElementControl
    {
        internal readonly string Text;
        readonly ActionConsumable onClick;

        /// <summary>
        /// hoverFont and style are ignored in this stub, so the button always draws as the same
        /// plain box. The game switches to the hover font while the mouse is over the button and
        /// draws the chosen style.
        /// </summary>
        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick,
            ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal) : base(capi, bounds)
        {
            Text = text ?? "";
            Font = font.Clone().WithOrientation(EnumTextOrientation.Center);
            this.onClick = onClick;
        }

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (!enabled || args.Button != EnumMouseButton.Left) return;
            api.Gui.PlaySound("menubutton_press");
            args.Handled = onClick?.Invoke() ?? true;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface) => Box.Draw(ctx, Bounds, Font, Text, enabled ? 0.35 : 0.1, enabled);
    }

    public class GuiElementToggleButton : GuiElementControl
    {
        internal readonly string Text;
        readonly Action<bool> onToggle;
        internal bool On;

        public GuiElementToggleButton(ICoreClientAPI capi, string text, CairoFont font, Action<bool> onToggle, ElementBounds bounds) : base(capi, bounds)
        {
            Text = text ?? "";
            Font = font.Clone().WithOrientation(EnumTextOrientation.Center);
            this.onToggle = onToggle;
        }

        public void SetValue(bool on) => On = on;

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (!enabled) return;
            On = !On;
            api.Gui.PlaySound("toggleswitch");
            onToggle?.Invoke(On);
            args.Handled = true;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface) => Box.Draw(ctx, Bounds, Font, Text, On ? 0.6 : 0.2, enabled);
    }

    public class GuiElementSwitch : GuiElementControl
    {
        readonly Action<bool> onToggle;
        internal bool On;

        public GuiElementSwitch(ICoreClientAPI capi, Action<bool> onToggle, ElementBounds bounds) : base(capi, bounds) => this.onToggle = onToggle;

        public void SetValue(bool on) => On = on;

        internal void Toggle(bool on)
        {
            On = on;
            onToggle?.Invoke(on);
        }

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (!enabled) return;
            api.Gui.PlaySound("toggleswitch");
            Toggle(!On);
            args.Handled = true;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface) => Box.Draw(ctx, Bounds, null, On ? "✓" : "", On ? 0.6 : 0.2, enabled);
    }

    /// <summary>
    /// A click does nothing on this stub's drop-down, and the selection changes only through
    /// Select. The game's drop-down opens its list of names when clicked.
    /// </summary>
    class GuiElementDropDown : GuiElementControl
    {
        internal readonly string[] Values, Names;
        internal int SelectedIndex;
        readonly SelectionChangedDelegate onSelectionChanged;

        internal GuiElementDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex,
            SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, CairoFont font) : base(capi, bounds)
        {
            Values = values;
            Names = names;
            SelectedIndex = selectedIndex;
            this.onSelectionChanged = onSelectionChanged;
            Font = font;
        }

        internal void Select(int index)
        {
            SelectedIndex = index;
            onSelectionChanged?.Invoke(Values[index], true);
        }

        public override void ComposeElements(Context ctx, ImageSurface surface) =>
            Box.Draw(ctx, Bounds, Font, SelectedIndex >= 0 && SelectedIndex < Names.Length ? Names[SelectedIndex] + " ▾" : "▾", 0.3, enabled);
    }

    public class GuiTab
    {
        public string Name;
        public int DataInt;
    }

    /// <summary>
    /// The stub handles no mouse input on tabs, so Select stands in for the click that picks a tab
    /// in the game.
    /// </summary>
    public class GuiElementHorizontalTabs : GuiElement
    {
        internal readonly GuiTab[] Tabs;
        readonly Action<int> onTabClicked;
        readonly CairoFont selectedFont;
        public int activeElement;

        public GuiElementHorizontalTabs(ICoreClientAPI capi, GuiTab[] tabs, CairoFont font, CairoFont selectedFont, ElementBounds bounds, Action<int> onTabClicked)
            : base(capi, bounds)
        {
            Tabs = tabs;
            Font = font.Clone().WithOrientation(EnumTextOrientation.Center);
            this.selectedFont = selectedFont.Clone().WithOrientation(EnumTextOrientation.Center);
            this.onTabClicked = onTabClicked;
        }

        internal void Select(int index)
        {
            activeElement = index;
            onTabClicked?.Invoke(Tabs[index].DataInt);
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            double w = Bounds.OuterWidth / Math.Max(1, Tabs.Length);
            for (int i = 0; i < Tabs.Length; i++)
            {
                var tab = ElementBounds.Fixed(0, 0, 0, 0);
                tab.drawX = Bounds.drawX + i * w;
                tab.drawY = Bounds.drawY;
                tab.InnerWidth = w - scaled(4);
                tab.InnerHeight = Bounds.InnerHeight;
                Box.Draw(ctx, tab, i == activeElement ? selectedFont : Font, Tabs[i].Name, i == activeElement ? 0.5 : 0.2, true);
            }
        }
    }

    public class GuiElementScrollbar : GuiElementControl
    {
        readonly Action<float> onNewScrollbarValue;
        float visibleHeight, totalHeight;
        public float CurrentYPosition { get; set; }

        public GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds) : base(capi, bounds) =>
            this.onNewScrollbarValue = onNewScrollbarValue;

        public void SetHeights(float visibleHeight, float totalHeight)
        {
            this.visibleHeight = visibleHeight;
            SetNewTotalHeight(totalHeight);
        }

        public void SetNewTotalHeight(float totalHeight)
        {
            this.totalHeight = totalHeight;
            CurrentYPosition = Math.Clamp(CurrentYPosition, 0, Math.Max(0, totalHeight - visibleHeight));
        }

        public void TriggerChanged() => onNewScrollbarValue?.Invoke(CurrentYPosition);

        public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
        {
            if (args.IsHandled) return;
            CurrentYPosition = Math.Clamp(CurrentYPosition - args.delta * 20f, 0, Math.Max(0, totalHeight - visibleHeight));
            TriggerChanged();
            args.IsHandled = true;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            ctx.SetSourceRGBA(0, 0, 0, 0.3);
            ctx.Rectangle(Bounds.drawX, Bounds.drawY, Bounds.OuterWidth, Bounds.OuterHeight);
            ctx.Fill();
            double ratio = totalHeight <= visibleHeight ? 1 : visibleHeight / totalHeight;
            double top = totalHeight <= visibleHeight ? 0 : CurrentYPosition / totalHeight;
            ctx.SetSourceRGBA(0.8, 0.7, 0.55, 0.8);
            ctx.Rectangle(Bounds.drawX + 2, Bounds.drawY + top * Bounds.OuterHeight, Bounds.OuterWidth - 4, ratio * Bounds.OuterHeight);
            ctx.Fill();
        }
    }

    /// <summary>The slots of an inventory, in rows of the given number of columns.</summary>
    public class GuiElementItemSlotGrid : GuiElement
    {
        internal readonly IInventory Inventory;
        readonly int columns;
        internal int Highlighted = -1;
        public Func<int, bool> CanClickSlot;

        /// <summary>
        /// In this stub, sendPacket is ignored and slot clicks are not handled, and each slot is
        /// drawn as a plain box showing only its stack size. The game draws the items themselves
        /// and sends inventory packets through sendPacket when a slot is clicked.
        /// </summary>
        public GuiElementItemSlotGrid(ICoreClientAPI capi, IInventory inventory, Action<object> sendPacket, int columns, ElementBounds bounds)
            : base(capi, bounds)
        {
            Inventory = inventory;
            this.columns = Math.Max(1, columns);
            Font = CairoFont.WhiteDetailText().WithOrientation(EnumTextOrientation.Right);
        }

        public void HighlightSlot(int slotId) => Highlighted = slotId;
        public void RemoveSlotHighlight() => Highlighted = -1;

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            double size = scaled(48), gap = scaled(3);
            int i = 0;
            foreach (ItemSlot slot in Inventory)
            {
                var cell = ElementBounds.Fixed(0, 0, 0, 0);
                cell.drawX = Bounds.drawX + (i % columns) * (size + gap);
                cell.drawY = Bounds.drawY + (i / columns) * (size + gap);
                cell.InnerWidth = cell.InnerHeight = size;
                Box.Draw(ctx, cell, Font, slot?.Itemstack == null ? "" : slot.Itemstack.StackSize.ToString(), i == Highlighted ? 0.6 : 0.3, true);
                i++;
            }
        }
    }

    /// <summary>The plain box the stock controls are drawn as: a shaded rectangle with centred text.</summary>
    static class Box
    {
        internal static void Draw(Context ctx, ElementBounds b, CairoFont font, string text, double shade, bool enabled)
        {
            ctx.SetSourceRGBA(0.1, 0.08, 0.06, shade);
            GuiElement.RoundRectangle(ctx, b.drawX, b.drawY, b.OuterWidth, b.OuterHeight, GuiElement.scaled(2));
            ctx.FillPreserve();
            ctx.SetSourceRGBA(0.55, 0.45, 0.35, enabled ? 0.9 : 0.4);
            ctx.LineWidth = GuiElement.scaled(1);
            ctx.Stroke();
            if (string.IsNullOrEmpty(text)) return;
            font = (font ?? CairoFont.WhiteSmallText()).Clone().WithOrientation(font?.Orientation ?? EnumTextOrientation.Center);
            if (!enabled) font.Color[3] *= 0.45;
            double top = (b.OuterHeight - font.GetFontExtents().Height) / 2;
            var inner = ElementBounds.Fixed(0, 0, 0, 0);
            inner.drawX = b.drawX;
            inner.drawY = b.drawY + Math.Max(0, top - GuiElement.scaled(4));
            inner.InnerWidth = b.OuterWidth;
            inner.InnerHeight = b.OuterHeight;
            TextDrawUtil.Draw(ctx, font, text, inner, GuiElement.scaled(4));
        }
    }
}
