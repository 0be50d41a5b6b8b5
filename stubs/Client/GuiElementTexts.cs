// Stand-in for the Vintage Story client GUI API, written for this mod: static, dynamic, rich (VTML with links) and hover texts.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Cairo;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Text elements here only store their text and draw it in one font. The game's rich text
    /// renders VTML formatting, icons and item stacks; here those are dropped, and only links and
    /// line breaks are kept.
    /// </summary>
    public class GuiElementStaticText : GuiElement
    {
        internal readonly string Text;

        public GuiElementStaticText(ICoreClientAPI capi, string text, EnumTextOrientation orientation, ElementBounds bounds, CairoFont font)
            : base(capi, bounds)
        {
            Text = text ?? "";
            Font = font.Clone().WithOrientation(orientation);
        }

        public override void ComposeElements(Context ctx, ImageSurface surface) => TextDrawUtil.Draw(ctx, Font, Text, Bounds);
    }

    public class GuiElementDynamicText : GuiElement
    {
        internal string Text;

        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds)
        {
            Text = text ?? "";
            Font = font;
        }

        /// <summary>
        /// This only stores the text; the game's also recomposes the element so that the new text
        /// shows.
        /// </summary>
        public void SetNewText(string text) => Text = text ?? "";

        public override void ComposeElements(Context ctx, ImageSurface surface) => TextDrawUtil.Draw(ctx, Font, Text, Bounds);
    }

    /// <summary>A link in a rich text: its target and the text shown.</summary>
    public class LinkTextComponent
    {
        internal readonly string DisplayText;
        readonly Action<LinkTextComponent> OnClicked;
        public string Href { get; set; }

        public LinkTextComponent(ICoreClientAPI api, string displayText, CairoFont font, Action<LinkTextComponent> clickHandler)
        {
            DisplayText = displayText;
            OnClicked = clickHandler;
        }

        /// <summary>A click on the link: its text's handler is told, if it has one.</summary>
        internal bool Trigger()
        {
            // With no handler nothing happens here, while the game's link follows its Href itself.
            OnClicked?.Invoke(this);
            return OnClicked != null;
        }
    }

    public class GuiElementRichtext : GuiElement
    {
        static readonly Regex Markup = new Regex("<a\\s+href=\"([^\"]*)\"[^>]*>(.*?)</a>|<br\\s*/?>|<[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        internal string Plain = "";
        internal readonly List<LinkTextComponent> Links = new List<LinkTextComponent>();

        public GuiElementRichtext(ICoreClientAPI capi, string vtml, CairoFont font, ElementBounds bounds, Action<LinkTextComponent> didClickLink)
            : base(capi, bounds) => SetNewText(vtml, font, didClickLink);

        /// <summary>Reads the VTML: tags dropped, line breaks kept, links collected.</summary>
        public void SetNewText(string vtml, CairoFont baseFont, Action<LinkTextComponent> didClickLink = null)
        {
            Font = baseFont;
            Links.Clear();
            var plain = new StringBuilder();
            int at = 0;
            vtml ??= "";
            foreach (Match m in Markup.Matches(vtml))
            {
                plain.Append(WebUtility.HtmlDecode(vtml.Substring(at, m.Index - at)));
                at = m.Index + m.Length;
                if (m.Groups[1].Success)
                {
                    string text = WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]*>", ""));
                    Links.Add(new LinkTextComponent(api, text, baseFont, didClickLink) { Href = m.Groups[1].Value });
                    plain.Append(text);
                }
                else if (m.Value.StartsWith("<br", StringComparison.OrdinalIgnoreCase)) plain.Append('\n');
            }
            plain.Append(WebUtility.HtmlDecode(vtml.Substring(at)));
            Plain = plain.ToString();
        }

        public override void ComposeElements(Context ctx, ImageSurface surface) => TextDrawUtil.Draw(ctx, Font, Plain, Bounds);
    }

    /// <summary>A tooltip shown while the pointer is over its bounds; nothing is drawn on the dialog.</summary>
    class GuiElementHoverText : GuiElement
    {
        internal readonly string Text;

        public GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int maxWidth, ElementBounds bounds) : base(capi, bounds)
        {
            Text = text ?? "";
            Font = font;
        }
    }
}
