// Stand-in for the Vintage Story client GUI API, written for this mod: a font (face, size, colour, weight, slant, orientation) measured through Cairo.
using System;
using Cairo;

namespace Vintagestory.API.Client
{
    public enum EnumTextOrientation { Left, Center, Right }

    public class CairoFont
    {
        internal string Fontname = "sans-serif";
        public double UnscaledFontsize = 16;
        internal double[] Color = { 1, 1, 1, 1 };
        internal FontWeight FontWeight = FontWeight.Normal;
        internal FontSlant Slant = FontSlant.Normal;
        public EnumTextOrientation Orientation = EnumTextOrientation.Left;

        [ThreadStatic] static Context measure;

        static CairoFont Make(double size, double[] color, FontWeight weight = FontWeight.Normal) =>
            new CairoFont { UnscaledFontsize = size, Color = (double[])color.Clone(), FontWeight = weight };

        public static CairoFont WhiteDetailText() => Make(14, GuiStyle.DialogDefaultTextColor);
        public static CairoFont WhiteSmallText() => Make(16, GuiStyle.DialogDefaultTextColor);
        public static CairoFont WhiteSmallishText() => Make(18, GuiStyle.DialogDefaultTextColor);
        public static CairoFont ButtonText() => Make(20, GuiStyle.DialogDefaultTextColor, FontWeight.Bold).WithOrientation(EnumTextOrientation.Center);
        public static CairoFont TextInput() => Make(18, new double[] { 1, 1, 1, 0.9 });

        public CairoFont WithFont(string fontname) { Fontname = fontname; return this; }
        public CairoFont WithFontSize(float size) { UnscaledFontsize = size; return this; }
        public CairoFont WithColor(double[] color) { Color = (double[])color.Clone(); return this; }
        public CairoFont WithWeight(FontWeight weight) { FontWeight = weight; return this; }
        public CairoFont WithSlant(FontSlant slant) { Slant = slant; return this; }
        public CairoFont WithOrientation(EnumTextOrientation orientation) { Orientation = orientation; return this; }

        public CairoFont Clone()
        {
            var copy = (CairoFont)MemberwiseClone();
            copy.Color = (double[])Color.Clone();
            return copy;
        }

        /// <summary>Selects this font's face, size and colour on the context.</summary>
        public void SetupContext(Context ctx)
        {
            ctx.SelectFontFace(Fontname, Slant, FontWeight);
            ctx.SetFontSize(GuiElement.scaled(UnscaledFontsize));
            ctx.SetSourceRGBA(Color[0], Color[1], Color[2], Color.Length > 3 ? Color[3] : 1);
        }

        internal Context Measuring()
        {
            measure ??= new Context(new ImageSurface(Format.Argb32, 1, 1));
            SetupContext(measure);
            return measure;
        }

        public TextExtents GetTextExtents(string text) => Measuring().TextExtents(text ?? "");

        public FontExtents GetFontExtents() => Measuring().FontExtents;
    }
}
