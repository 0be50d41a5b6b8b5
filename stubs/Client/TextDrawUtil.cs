// Stand-in for the Vintage Story client GUI API, written for this mod: word wrap measured with Cairo, and the drawing of wrapped text.
using System;
using System.Collections.Generic;
using Cairo;

namespace Vintagestory.API.Client
{
    public class TextDrawUtil
    {
        /// <summary>Height (scaled) of the text wrapped to the given width (scaled).</summary>
        public double GetMultilineTextHeight(CairoFont font, string text, double width) =>
            Lines(font, text, width).Count * font.GetFontExtents().Height;

        internal static List<string> Lines(CairoFont font, string text, double width)
        {
            Context ctx = font.Measuring();
            var lines = new List<string>();
            foreach (string paragraph in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string next = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && ctx.TextExtents(next).XAdvance > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else line = next;
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>Draws the text wrapped inside the bounds, by the font's orientation.</summary>
        internal static void Draw(Context ctx, CairoFont font, string text, ElementBounds bounds, double inset = 0)
        {
            double width = bounds.InnerWidth - 2 * inset;
            FontExtents fe = font.GetFontExtents();
            List<string> lines = Lines(font, text, width);
            font.SetupContext(ctx);
            for (int i = 0; i < lines.Count; i++)
            {
                double advance = ctx.TextExtents(lines[i]).XAdvance;
                double x = bounds.drawX + inset + font.Orientation switch
                {
                    EnumTextOrientation.Center => (width - advance) / 2,
                    EnumTextOrientation.Right => width - advance,
                    _ => 0
                };
                ctx.MoveTo(x, bounds.drawY + inset + fe.Ascent + i * fe.Height);
                ctx.ShowText(lines[i]);
            }
        }
    }
}
