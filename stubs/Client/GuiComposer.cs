// Stand-in for the Vintage Story client GUI API, written for this mod: the composer that keeps a dialog's elements by key, lays out their bounds and draws them on a Cairo surface.
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public class GuiComposer : IDisposable
    {
        internal readonly ICoreClientAPI api;
        internal readonly string DialogName;
        internal ElementBounds Bounds { get; }
        /// <summary>Every element in order, with its key (or null) and the clip it was added in (or null).</summary>
        internal readonly List<(GuiElement element, string key, ElementBounds clip)> Elements = new List<(GuiElement, string, ElementBounds)>();
        readonly Stack<ElementBounds> parents = new Stack<ElementBounds>();
        readonly Stack<ElementBounds> clips = new Stack<ElementBounds>();
        int tabIndex;
        internal ImageSurface Surface;

        internal GuiComposer(ICoreClientAPI api, string dialogName, ElementBounds bounds)
        {
            this.api = api;
            DialogName = dialogName;
            Bounds = bounds;
            parents.Push(bounds);
        }

        void Adopt(ElementBounds bounds)
        {
            if (bounds.ParentBounds == null && bounds != Bounds) parents.Peek().WithChildren(bounds);
        }

        GuiComposer Add(GuiElement element, string key = null)
        {
            Adopt(element.Bounds);
            if (element.Focusable) element.TabIndex = tabIndex++;
            Elements.Add((element, key, clips.Count > 0 ? clips.Peek() : null));
            return this;
        }

        /// <summary>Every element, those inside containers included.</summary>
        internal IEnumerable<(GuiElement element, string key)> All() =>
            Elements.SelectMany(e => e.element is GuiElementContainer c
                ? new[] { (e.element, e.key) }.Concat(c.Elements.Select(x => (x, (string)null)))
                : new[] { (e.element, e.key) });

        public GuiComposer BeginChildElements(ElementBounds bounds)
        {
            Adopt(bounds);
            parents.Push(bounds);
            return this;
        }

        public GuiComposer EndChildElements()
        {
            if (parents.Count > 1) parents.Pop();
            return this;
        }

        public GuiComposer BeginClip(ElementBounds bounds)
        {
            BeginChildElements(bounds);
            clips.Push(bounds);
            return this;
        }

        public GuiComposer EndClip()
        {
            clips.Pop();
            return EndChildElements();
        }

        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) =>
            Add(new GuiElementDialogBackground(api, bounds, withTitleBar, strokeWidth, alpha));

        public GuiComposer AddDialogTitleBar(string text, Action onClose = null)
        {
            var bounds = new ElementBounds { horizontalSizing = ElementSizing.Percentual, fixedHeight = 31 };
            return Add(new GuiElementDialogTitleBar(api, text, onClose, CairoFont.WhiteSmallishText(), bounds));
        }

        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null) =>
            Add(new GuiElementStaticText(api, text, font.Orientation, bounds, font), key);

        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null) =>
            Add(new GuiElementDynamicText(api, text, font, bounds), key);

        public GuiComposer AddRichtext(string vtml, CairoFont baseFont, ElementBounds bounds, Action<LinkTextComponent> didClickLink, string key = null) =>
            Add(new GuiElementRichtext(api, vtml, baseFont, bounds, didClickLink), key);

        public GuiComposer AddRichtext(string vtml, CairoFont baseFont, ElementBounds bounds, string key = null) =>
            AddRichtext(vtml, baseFont, bounds, null, key);

        public GuiComposer AddHoverText(string text, CairoFont font, int width, ElementBounds bounds, string key = null) =>
            Add(new GuiElementHoverText(api, text, font, width, bounds), key);

        public GuiComposer AddStaticCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onDraw) =>
            Add(new GuiElementCustomDraw(api, bounds, onDraw));

        public GuiComposer AddInset(ElementBounds bounds, int depth = 4, float brightness = 0.85f) =>
            Add(new GuiElementInset(api, bounds, depth, brightness));

        public GuiComposer AddContainer(ElementBounds bounds, string key = null) => Add(new GuiElementContainer(api, bounds), key);

        public GuiComposer AddInteractiveElement(GuiElement element, string key = null) => Add(element, key);

        public GuiComposer AddTextInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null) =>
            Add(new GuiElementTextInput(api, bounds, onTextChanged, font), key);

        public GuiComposer AddNumberInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null) =>
            Add(new GuiElementNumberInput(api, bounds, onTextChanged, font), key);

        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) =>
            AddButton(text, onClick, bounds, CairoFont.WhiteSmallText(), style, key);

        public GuiComposer AddButton(string text, ActionConsumable onClick, ElementBounds bounds, CairoFont buttonFont, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) =>
            Add(new GuiElementTextButton(api, text, buttonFont, buttonFont, onClick, bounds, style), key);

        /// <summary>A row of toggle buttons of which one is on; each is keyed "key-index".</summary>
        public GuiComposer AddTextToggleButtons(string[] texts, CairoFont font, Action<int> onToggle, ElementBounds[] bounds, string key = null)
        {
            var buttons = new GuiElementToggleButton[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                int index = i;
                buttons[i] = new GuiElementToggleButton(api, texts[i], font, on =>
                {
                    foreach (GuiElementToggleButton button in buttons) button.SetValue(false);
                    buttons[index].SetValue(true);
                    onToggle?.Invoke(index);
                }, bounds[i]);
                Add(buttons[i], key == null ? null : key + "-" + i);
            }
            return this;
        }

        public GuiComposer AddSwitch(Action<bool> onToggle, ElementBounds bounds, string key = null) =>
            Add(new GuiElementSwitch(api, onToggle, bounds), key);

        public GuiComposer AddDropDown(string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, string key = null) =>
            Add(new GuiElementDropDown(api, values, names, selectedIndex, onSelectionChanged, bounds, CairoFont.WhiteSmallText()), key);

        public GuiComposer AddHorizontalTabs(GuiTab[] tabs, ElementBounds bounds, Action<int> onTabClicked, CairoFont font, CairoFont selectedFont, string key = null) =>
            Add(new GuiElementHorizontalTabs(api, tabs, font, selectedFont, bounds, onTabClicked), key);

        public GuiComposer AddVerticalScrollbar(Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null) =>
            Add(new GuiElementScrollbar(api, onNewScrollbarValue, bounds), key);

        public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, ElementBounds bounds, string key = null) =>
            Add(new GuiElementItemSlotGrid(api, inventory, sendPacket, columns, bounds), key);

        public GuiElement GetElement(string key) => Elements.FirstOrDefault(e => e.key != null && e.key == key).element;
        public GuiElementTextInput GetTextInput(string key) => GetElement(key) as GuiElementTextInput;
        public GuiElementNumberInput GetNumberInput(string key) => GetElement(key) as GuiElementNumberInput;
        public GuiElementTextArea GetTextArea(string key) => GetElement(key) as GuiElementTextArea;
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public GuiElementRichtext GetRichtext(string key) => GetElement(key) as GuiElementRichtext;
        public GuiElementTextButton GetButton(string key) => GetElement(key) as GuiElementTextButton;
        public GuiElementToggleButton GetToggleButton(string key) => GetElement(key) as GuiElementToggleButton;
        public GuiElementSwitch GetSwitch(string key) => GetElement(key) as GuiElementSwitch;
        public GuiElementItemSlotGrid GetSlotGrid(string key) => GetElement(key) as GuiElementItemSlotGrid;
        public GuiElementScrollbar GetScrollbar(string key) => GetElement(key) as GuiElementScrollbar;
        public GuiElementHorizontalTabs GetHorizontalTabs(string key) => GetElement(key) as GuiElementHorizontalTabs;
        public GuiElementContainer GetContainer(string key) => GetElement(key) as GuiElementContainer;

        public void FocusElement(int tabIndex)
        {
            foreach (var (element, _) in All()) element.SetFocus(element.TabIndex == tabIndex && element.Focusable);
        }

        /// <summary>Lays out every bounds, then draws every element.</summary>
        public GuiComposer Compose()
        {
            Bounds.CalcWorldBounds();
            Draw();
            return this;
        }

        /// <summary>Draws every element, in order, on a new surface the dialog's size.</summary>
        internal void Draw()
        {
            Surface?.Dispose();
            // Unlike the game's composer, which turns what it draws into textures for rendering,
            // this stub only keeps the Cairo drawing in Surface. A new surface is drawn on each
            // call.
            Surface = new ImageSurface(Format.Argb32, Math.Max(1, (int)Math.Ceiling(Bounds.OuterWidth)), Math.Max(1, (int)Math.Ceiling(Bounds.OuterHeight)));
            using var ctx = new Context(Surface);
            foreach (var (element, _, clip) in Elements)
            {
                ctx.Save();
                if (clip != null)
                {
                    ctx.Rectangle(clip.drawX, clip.drawY, clip.OuterWidth, clip.OuterHeight);
                    ctx.Clip();
                }
                element.ComposeElements(ctx, Surface);
                ctx.Restore();
            }
        }

        public void Dispose()
        {
            foreach (var (element, _, _) in Elements) element.Dispose();
            Surface?.Dispose();
            Surface = null;
        }
    }
}
