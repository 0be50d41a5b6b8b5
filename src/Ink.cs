/*
 * Holds the shared drawing vocabulary of the contract screens. It offers a palette of RGBA arrays
 * with components from 0 to 1, font factories, and Cairo routines for paper sheets, wax seals,
 * stamps, tally marks, signatures and small layout pieces. Every irregular look comes from a
 * System.Random seeded from the caller's seed, so drawing again with the same seed repeats the
 * same sheet, seal or stroke. Sizes are multiplied by scaled(1) to follow the GUI scale. Most
 * routines leave the context's source and line width changed. Only Sheet's inner pass and Stamp
 * wrap their work in Save and Restore.
 */
using System;
using Cairo;
using Vintagestory.API.Client;
using static Vintagestory.API.Client.GuiElement;

namespace ContratsGages;

/// <summary>
/// Vocabulaire graphique unique du chantier : papier ancien, sceaux de cire,
/// tampons « Validé », tirets de comptage, signatures, avec les polices du jeu.
/// </summary>
public static class Ink
{
    // couleurs RGBA normalisées
    public static readonly double[] PaperLight = { 0.937, 0.894, 0.784, 1 };
    public static readonly double[] PaperMid = { 0.902, 0.839, 0.702, 1 };
    public static readonly double[] PaperEdge = { 0.741, 0.639, 0.459, 1 };
    /// <summary>
    /// This is the default text colour, and also the outline and label colour of the Ink button
    /// style.
    /// </summary>
    public static readonly double[] Text = { 0.200, 0.137, 0.086, 1 };
    public static readonly double[] Soft = { 0.400, 0.310, 0.220, 1 };
    public static readonly double[] Faint = { 0.560, 0.470, 0.350, 1 };
    public static readonly double[] Wax = { 0.560, 0.110, 0.110, 1 };
    public static readonly double[] Gold = { 0.640, 0.490, 0.140, 1 };
    public static readonly double[] Error = { 0.620, 0.150, 0.130, 1 };
    public static readonly double[] Good = { 0.180, 0.420, 0.230, 1 };

    public const string TitleFont = "Almendra";
    public const string BodyFont = "Lora";

    /// <summary>Code couleur d'un ticket (cire du bon, tampon, trace).</summary>
    public static double[] StampColor(string key) => key switch
    {
        "blue" => new double[] { 0.16, 0.28, 0.50, 1 },
        "amber" => new double[] { 0.62, 0.40, 0.08, 1 },
        "green" => new double[] { 0.17, 0.43, 0.22, 1 },
        "purple" => new double[] { 0.38, 0.22, 0.50, 1 },
        "red" => new double[] { 0.63, 0.16, 0.15, 1 },
        _ => new double[] { 0.42, 0.40, 0.37, 1 }
    };

    /// <summary>Bandeau de tranche du papier : un lavis d'encre par catégorie.</summary>
    public static double[] KindColor(ContractKind kind) => kind switch
    {
        ContractKind.Prime => new double[] { 0.50, 0.17, 0.13, 1 },
        ContractKind.Expedition => new double[] { 0.16, 0.36, 0.42, 1 },
        ContractKind.Ouvrage => new double[] { 0.36, 0.29, 0.14, 1 },
        _ => new double[] { 0.22, 0.34, 0.20, 1 }
    };

    /// <summary>
    /// Each call builds a new font from the game's white small text, overriding family, size,
    /// colour, weight and slant.
    /// </summary>
    public static CairoFont Body(float size = 15) => Make(BodyFont, size, Text, FontWeight.Normal, FontSlant.Normal);
    public static CairoFont BodyItalic(float size = 14) => Make(BodyFont, size, Soft, FontWeight.Normal, FontSlant.Italic);
    public static CairoFont Label(float size = 12) => Make(BodyFont, size, Faint, FontWeight.Bold, FontSlant.Normal);
    public static CairoFont Title(float size = 26) => Make(TitleFont, size, Text, FontWeight.Bold, FontSlant.Normal);
    public static CairoFont Heading(float size = 17) => Make(TitleFont, size, Soft, FontWeight.Bold, FontSlant.Normal);
    public static CairoFont Script(float size = 19) => Make(TitleFont, size, Text, FontWeight.Normal, FontSlant.Italic);

    /// <summary>
    /// The font is cloned first, so the font passed in keeps its own colour.
    /// </summary>
    public static CairoFont Colored(CairoFont font, double[] color) => font.Clone().WithColor(color);

    private static CairoFont Make(string family, float size, double[] color, FontWeight weight, FontSlant slant)
    {
        var font = CairoFont.WhiteSmallText()
            .WithFont(family)
            .WithFontSize(size)
            .WithColor(color)
            .WithWeight(weight)
            .WithSlant(slant);
        // Every font made here is left-aligned.
        font.Orientation = EnumTextOrientation.Left;
        return font;
    }

    // ------------------------------------------------------------------
    //  Papier ancien
    // ------------------------------------------------------------------

    /// <summary>
    /// Dessine un feuillet de papier ancien sur le chemin donné : contour
    /// irrégulier, ombre, lavis de papier, vignettage des bords et fibres.
    /// </summary>
    public static void Sheet(Context ctx, double x, double y, double w, double h, int seed, bool royal = false)
    {
        // This generator drives the fibers and stains. Edge seeds its own generator, so the
        // outline does not depend on how much of this one has been used.
        var rnd = new Random(seed);
        double s = scaled(1);

        // ombre portée vers le bas droite
        for (int i = 4; i >= 1; i--)
        {
            // Four offset copies of the outline, each 7% black, stack into a shadow. Copy i is
            // shifted i×2 units right and i×3 units down.
            ctx.SetSourceRGBA(0, 0, 0, 0.07);
            // The same seed is used on every pass, so each shadow layer has the sheet's exact
            // contour.
            Edge(ctx, x + i * 2 * s, y + i * 3 * s, w, h, seed, s);
            ctx.Fill();
        }

        // This rebuilds the outline at the real position. The path stays current through both
        // FillPreserve calls and the stroke below.
        Edge(ctx, x, y, w, h, seed, s);
        using (var grad = new LinearGradient(x, y, x + w * 0.3, y + h))
        {
            // Royal sheets use a paler pair of colours and a lighter vignette.
            double[] from = royal ? new double[] { 0.965, 0.945, 0.880, 1 } : PaperLight;
            double[] to = royal ? new double[] { 0.910, 0.880, 0.790, 1 } : PaperMid;
            grad.AddColorStop(0, new Color(from[0], from[1], from[2], 1));
            grad.AddColorStop(1, new Color(to[0], to[1], to[2], 1));
            ctx.SetSource(grad);
            ctx.FillPreserve();
        }

        // vignettage : bords plus froids et plus salis
        using (var vig = new RadialGradient(x + w / 2, y + h / 2, Math.Min(w, h) * 0.35,
            x + w / 2, y + h / 2, Math.Max(w, h) * 0.75))
        {
            vig.AddColorStop(0, new Color(PaperEdge[0], PaperEdge[1], PaperEdge[2], 0));
            // The vignette is transparent within 35% of the smaller side from the centre. It grows
            // to alpha 0.55, or 0.35 for royal sheets, at 75% of the larger side.
            vig.AddColorStop(1, new Color(PaperEdge[0], PaperEdge[1], PaperEdge[2], royal ? 0.35 : 0.55));
            ctx.SetSource(vig);
            ctx.FillPreserve();
        }

        // contour de souillure
        ctx.SetSourceRGBA(PaperEdge[0] * 0.8, PaperEdge[1] * 0.8, PaperEdge[2] * 0.8, 0.55);
        ctx.LineWidth = 1.2 * s;
        // The stroke uses up the path, so the clip below must trace the outline again.
        ctx.Stroke();

        // fibres fines, à l'intérieur du feuillet
        ctx.Save();
        Edge(ctx, x, y, w, h, seed, s);
        // Clipping to the ragged outline keeps fibers and stains inside the sheet. Restore at the
        // end removes the clip.
        ctx.Clip();

        // There is about one fiber per 900 square scaled units. For example, a 300×200 sheet at
        // scale 1 gets (int)66.7 = 66 fibers.
        int fibers = (int)(w * h / (900 * s * s));
        ctx.LineWidth = 0.6 * s;
        for (int i = 0; i < fibers; i++)
        {
            double fx = x + rnd.NextDouble() * w;
            double fy = y + rnd.NextDouble() * h;
            double ang = rnd.NextDouble() * Math.PI;
            // Each fiber is 3 to 12 units long. An angle from 0 to π is enough, since a segment
            // has no direction.
            double len = (3 + rnd.NextDouble() * 9) * s;
            ctx.SetSourceRGBA(Faint[0], Faint[1], Faint[2], 0.05 + rnd.NextDouble() * 0.07);
            ctx.MoveTo(fx, fy);
            ctx.LineTo(fx + Math.Cos(ang) * len, fy + Math.Sin(ang) * len);
            ctx.Stroke();
        }

        // taches d'humidité
        int stains = 2 + rnd.Next(3);
        for (int i = 0; i < stains; i++)
        {
            double sx = x + rnd.NextDouble() * w;
            double sy = y + rnd.NextDouble() * h;
            // Stains have a radius of 25 to 85 units.
            double radius = (25 + rnd.NextDouble() * 60) * s;
            using var stain = new RadialGradient(sx, sy, radius * 0.2, sx, sy, radius);
            stain.AddColorStop(0, new Color(PaperEdge[0], PaperEdge[1], PaperEdge[2], 0.10));
            stain.AddColorStop(0.85, new Color(PaperEdge[0], PaperEdge[1], PaperEdge[2], 0.16));
            // The gradient fades to full transparency at the arc's radius, so the disc has no hard
            // edge.
            stain.AddColorStop(1, new Color(PaperEdge[0], PaperEdge[1], PaperEdge[2], 0));
            ctx.SetSource(stain);
            ctx.Arc(sx, sy, radius, 0, Math.PI * 2);
            ctx.Fill();
        }
        ctx.Restore();
    }

    /// <summary>Bord légèrement tremblé, comme une feuille arrachée.</summary>
    private static void Edge(Context ctx, double x, double y, double w, double h, int seed, double s)
    {
        // A fresh generator is made on each call, so identical arguments always trace the
        // identical contour. Sheet relies on this for the shadow, the fill and the clip.
        var rnd = new Random(seed * 31 + 7);
        double jitter = 1.6 * s;
        // Each side gets one segment per roughly 28 units, with at least four. For example, a
        // width of 300 at scale 1 gives 10 segments.
        int segX = Math.Max(4, (int)(w / (28 * s)));
        int segY = Math.Max(4, (int)(h / (28 * s)));

        // NewPath drops any leftover path before the outline starts.
        ctx.NewPath();
        ctx.MoveTo(x, y);
        // The points go along the top from left to right, down the right side, along the bottom
        // from right to left, then up the left side. Each point moves up to 0.8 units across its
        // side.
        for (int i = 1; i <= segX; i++)
            ctx.LineTo(x + w * i / segX, y + (rnd.NextDouble() - 0.5) * jitter);
        for (int i = 1; i <= segY; i++)
            ctx.LineTo(x + w + (rnd.NextDouble() - 0.5) * jitter, y + h * i / segY);
        for (int i = segX - 1; i >= 0; i--)
            ctx.LineTo(x + w * i / segX, y + h + (rnd.NextDouble() - 0.5) * jitter);
        // This loop stops before i = 0 because ClosePath joins the outline back to the starting
        // corner.
        for (int i = segY - 1; i > 0; i--)
            ctx.LineTo(x + (rnd.NextDouble() - 0.5) * jitter, y + h * i / segY);
        ctx.ClosePath();
    }

    /// <summary>Filet de séparation horizontal, coupé d'un losange au centre.</summary>
    public static void Rule(Context ctx, double x1, double x2, double y, double alpha = 0.55)
    {
        double s = scaled(1);
        double mid = (x1 + x2) / 2;
        ctx.SetSourceRGBA(Soft[0], Soft[1], Soft[2], alpha);
        ctx.LineWidth = 1.0 * s;
        ctx.MoveTo(x1, y);
        // The line leaves a 14-unit gap at the centre for the 8-unit-wide diamond.
        ctx.LineTo(mid - 7 * s, y);
        ctx.MoveTo(mid + 7 * s, y);
        ctx.LineTo(x2, y);
        ctx.Stroke();

        // losange central
        ctx.MoveTo(mid, y - 3.5 * s);
        ctx.LineTo(mid + 4 * s, y);
        ctx.LineTo(mid, y + 3.5 * s);
        ctx.LineTo(mid - 4 * s, y);
        ctx.ClosePath();
        // The diamond is filled with the same colour and alpha as the line.
        ctx.Fill();
    }

    // ------------------------------------------------------------------
    //  Sceaux de cire, tampons, tirets
    // ------------------------------------------------------------------

    /// <summary>Cabochon de cire armoriée ou monétaire, avec une lettre frappée.</summary>
    public static void Seal(Context ctx, double cx, double cy, double r, double[] color, string letter, int seed)
    {
        // One generator supplies the shadow seed and then the body seed, so both depend only on
        // the seed argument.
        var rnd = new Random(seed * 17 + 3);
        double s = scaled(1);

        // ombre
        ctx.SetSourceRGBA(0, 0, 0, 0.25);
        // The shadow uses a different blob from the body, drawn 2 units right and 3 units down.
        Blob(ctx, cx + 2 * s, cy + 3 * s, r, rnd.Next());
        ctx.Fill();

        // corps bombé
        int blobSeed = rnd.Next();
        Blob(ctx, cx, cy, r, blobSeed);
        // The gradient is centred up and to the left of the middle, which gives a domed look. The
        // top stop is 55% brighter, capped at 1.
        using (var body = new RadialGradient(cx - r * 0.35, cy - r * 0.35, r * 0.1, cx, cy, r * 1.1))
        {
            body.AddColorStop(0, new Color(Math.Min(1, color[0] * 1.55), Math.Min(1, color[1] * 1.55), Math.Min(1, color[2] * 1.55), 1));
            body.AddColorStop(0.6, new Color(color[0], color[1], color[2], 1));
            body.AddColorStop(1, new Color(color[0] * 0.6, color[1] * 0.6, color[2] * 0.6, 1));
            ctx.SetSource(body);
            ctx.Fill();
        }

        // filet creux
        ctx.LineWidth = 1.6 * s;
        ctx.SetSourceRGBA(color[0] * 0.5, color[1] * 0.5, color[2] * 0.5, 0.8);
        // This draws a ring at 68% of the radius. The second arc lays a faint white highlight on
        // its upper-left part.
        ctx.Arc(cx, cy, r * 0.68, 0, Math.PI * 2);
        ctx.Stroke();
        ctx.SetSourceRGBA(1, 1, 1, 0.18);
        ctx.Arc(cx, cy, r * 0.68, Math.PI * 1.05, Math.PI * 1.6);
        ctx.Stroke();

        // lettre frappée en creux
        ctx.SelectFontFace(TitleFont, FontSlant.Normal, FontWeight.Bold);
        // The letter is sized to 95% of the seal's radius and centred using its extents and
        // bearings.
        ctx.SetFontSize(r * 0.95);
        var te = ctx.TextExtents(letter);
        double lx = cx - te.Width / 2 - te.XBearing;
        double ly = cy - te.Height / 2 - te.YBearing;
        // A pale copy of the letter, 0.8 units down and to the right of the dark one, gives it a
        // struck-in edge.
        ctx.SetSourceRGBA(1, 1, 1, 0.20);
        ctx.MoveTo(lx + 0.8 * s, ly + 0.8 * s);
        ctx.ShowText(letter);
        ctx.SetSourceRGBA(color[0] * 0.45, color[1] * 0.45, color[2] * 0.45, 0.95);
        ctx.MoveTo(lx, ly);
        ctx.ShowText(letter);
    }

    /// <summary>Disque de cire irrégulier (dix-huit angles tremblés).</summary>
    private static void Blob(Context ctx, double cx, double cy, double r, int seed)
    {
        var rnd = new Random(seed);
        int n = 18;
        ctx.NewPath();
        // The loop runs to i = n, so the last point repeats the first angle with its own radius
        // before ClosePath.
        for (int i = 0; i <= n; i++)
        {
            double ang = Math.PI * 2 * i / n;
            // Each vertex lies between 92% and 106% of r.
            double rr = r * (0.92 + rnd.NextDouble() * 0.14);
            double px = cx + Math.Cos(ang) * rr;
            double py = cy + Math.Sin(ang) * rr;
            if (i == 0) ctx.MoveTo(px, py);
            else ctx.LineTo(px, py);
        }
        ctx.ClosePath();
    }

    /// <summary>
    /// Tampon encré en travers d'un papier : double filet, grandes capitales.
    /// </summary>
    public static void Stamp(Context ctx, double cx, double cy, string text, double[] color, double angleDeg, double fontSize, int seed)
    {
        // Null or empty text draws nothing.
        if (string.IsNullOrEmpty(text)) return;
        var rnd = new Random(seed * 13 + 5);
        double s = scaled(1);

        // Save and Restore keep the translation and rotation to this stamp, which is drawn around
        // the origin.
        ctx.Save();
        ctx.Translate(cx, cy);
        ctx.Rotate(angleDeg * Math.PI / 180);

        ctx.SelectFontFace("Montserrat", FontSlant.Normal, FontWeight.Bold);
        ctx.SetFontSize(fontSize);
        string caps = text.ToUpperInvariant();
        var te = ctx.TextExtents(caps);
        double padX = fontSize * 0.55;
        double padY = fontSize * 0.35;
        // The box is the text extent plus 55% of the font size on each side horizontally and 35%
        // vertically.
        double boxW = te.Width + padX * 2;
        double boxH = te.Height + padY * 2;

        // double cadre
        ctx.SetSourceRGBA(color[0], color[1], color[2], 0.72);
        ctx.LineWidth = 2.4 * s;
        RoundRectangle(ctx, -boxW / 2, -boxH / 2, boxW, boxH, 4 * s);
        ctx.Stroke();
        ctx.LineWidth = 1.0 * s;
        // The inner frame is inset 3.5 units on each side.
        RoundRectangle(ctx, -boxW / 2 + 3.5 * s, -boxH / 2 + 3.5 * s, boxW - 7 * s, boxH - 7 * s, 3 * s);
        ctx.Stroke();

        // texte centré dans le cadre
        ctx.MoveTo(-te.Width / 2 - te.XBearing, -te.Height / 2 - te.YBearing);
        ctx.ShowText(caps);

        // micro-trous d'encre irrégulière
        for (int i = 0; i < 45; i++)
        {
            double px = (rnd.NextDouble() - 0.5) * boxW;
            double py = (rnd.NextDouble() - 0.5) * boxH;
            ctx.SetSourceRGBA(PaperMid[0], PaperMid[1], PaperMid[2], 0.55);
            ctx.Arc(px, py, (0.6 + rnd.NextDouble() * 1.3) * s, 0, Math.PI * 2);
            ctx.Fill();
        }
        ctx.Restore();
    }

    /// <summary>Tirets de comptage : frappes au crayon, barrées par cinq.</summary>
    public static void Tally(Context ctx, double x, double y, int count, int target, double height, int seed)
    {
        var rnd = new Random(seed * 7 + 1);
        double s = scaled(1);
        // For example, a height of 20 gives a pitch of 5.6 and a group step of 11.
        double pitch = height * 0.28;   // pas entre tirets
        double group = height * 0.55;   // pas entre groupes de cinq

        double cx = x;
        ctx.LineCap = LineCap.Round;
        // This draws target positions. The first count of them are pencil strokes and the rest are
        // faint dots.
        for (int i = 0; i < target; i++)
        {
            bool done = i < count;
            // The fifth position of each group has no upright stroke. It is a diagonal across the
            // four before it, and x then advances by the group step instead of the pitch.
            if (i % 5 == 4)
            {
                // le cinquième barre les quatre précédents
                double p0 = cx - pitch * 4 - pitch * 0.3;
                if (done)
                {
                    ctx.SetSourceRGBA(Text[0], Text[1], Text[2], 0.92);
                    ctx.LineWidth = 1.8 * s;
                    ctx.MoveTo(p0 - pitch * 0.2, y + height * 0.8 + Jitter(rnd, s));
                    ctx.LineTo(cx - pitch * 0.6, y + height * 0.2 + Jitter(rnd, s));
                    ctx.Stroke();
                }
                else
                {
                    // An unreached fifth is shown as a dot near the middle of its group.
                    Dot(ctx, cx - pitch * 2.6, y + height * 0.5, s);
                }
                cx += group;
            }
            else
            {
                if (done)
                {
                    ctx.SetSourceRGBA(Text[0], Text[1], Text[2], 0.92);
                    ctx.LineWidth = 1.8 * s;
                    ctx.MoveTo(cx + Jitter(rnd, s), y + Jitter(rnd, s));
                    ctx.LineTo(cx + Jitter(rnd, s), y + height + Jitter(rnd, s));
                    ctx.Stroke();
                }
                else
                {
                    Dot(ctx, cx, y + height * 0.5, s);
                }
                cx += pitch;
            }
        }
    }

    /// <summary>
    /// The offset is random within ±0.8 scaled units.
    /// </summary>
    private static double Jitter(Random rnd, double s) => (rnd.NextDouble() - 0.5) * 1.6 * s;

    private static void Dot(Context ctx, double x, double y, double s)
    {
        ctx.SetSourceRGBA(Faint[0], Faint[1], Faint[2], 0.6);
        ctx.Arc(x, y, 1.3 * s, 0, Math.PI * 2);
        ctx.Fill();
    }

    /// <summary>Largeur occupée par <see cref="Tally"/>, pour centrer la ligne.</summary>
    public static double TallyWidth(int target, double height)
    {
        int groups = target / 5;
        int rest = target % 5;
        // This mirrors Tally's advance: four pitches plus the group step for each full group, one
        // pitch per leftover mark, and 0.3·height more. For example, target 7 and height 20 give
        // 33.4 + 11.2 + 6 = 50.6.
        return groups * (height * 0.28 * 4 + height * 0.55) + rest * height * 0.28 + height * 0.3;
    }

    /// <summary>Paraphe d'une signature en capitale cursive.</summary>
    public static void Signature(Context ctx, double x, double y, string name, double fontSize, int seed)
    {
        // Null or empty names draw nothing.
        if (string.IsNullOrEmpty(name)) return;
        var rnd = new Random(seed * 3 + 11);
        double s = scaled(1);

        ctx.SelectFontFace(TitleFont, FontSlant.Italic, FontWeight.Normal);
        ctx.SetFontSize(fontSize);
        var te = ctx.TextExtents(name);
        ctx.SetSourceRGBA(Text[0], Text[1], Text[2], 0.95);
        ctx.MoveTo(x, y);
        ctx.ShowText(name);

        // trait final ondulé, sous le nom
        double ly = y + fontSize * 0.28;
        // XAdvance is the pen advance of the name, so the flourish follows the name's full width.
        double w = te.XAdvance;
        ctx.LineWidth = 1.2 * s;
        ctx.MoveTo(x - 4 * s, ly + 2 * s);
        // The curve starts 4 units left of the name and ends 10 units past it. Its control points
        // swing above and then below the line by random amounts.
        ctx.CurveTo(x + w * 0.3, ly - (3 + rnd.NextDouble() * 4) * s,
            x + w * 0.7, ly + (5 + rnd.NextDouble() * 4) * s,
            x + w + 10 * s, ly - 2 * s);
        ctx.Stroke();
    }

    // ------------------------------------------------------------------
    //  Petits éléments de mise en page
    // ------------------------------------------------------------------

    /// <summary>Pilule de statut, au lavis fin de la couleur du ticket.</summary>
    public static void Chip(Context ctx, double x, double y, double w, double h, double[] color)
    {
        ctx.SetSourceRGBA(color[0], color[1], color[2], 0.16);
        // A radius of half the height gives fully rounded ends.
        RoundRectangle(ctx, x, y, w, h, h / 2);
        ctx.FillPreserve();
        ctx.SetSourceRGBA(color[0], color[1], color[2], 0.7);
        ctx.LineWidth = scaled(1);
        ctx.Stroke();
    }

    /// <summary>Encadrement fin aux coins arrondis.</summary>
    public static void Frame(Context ctx, double x, double y, double w, double h, double alpha = 0.45)
    {
        ctx.SetSourceRGBA(Soft[0], Soft[1], Soft[2], alpha);
        ctx.LineWidth = scaled(1);
        RoundRectangle(ctx, x, y, w, h, scaled(3));
        ctx.Stroke();
    }

    /// <summary>Barre de progression arrondie.</summary>
    public static void Bar(Context ctx, double x, double y, double w, double h, double ratio, double[] color)
    {
        // Values outside 0 to 1 are clamped.
        ratio = Math.Clamp(ratio, 0, 1);
        ctx.SetSourceRGBA(Faint[0], Faint[1], Faint[2], 0.25);
        RoundRectangle(ctx, x, y, w, h, h / 2);
        ctx.Fill();
        if (ratio > 0)
        {
            ctx.SetSourceRGBA(color[0], color[1], color[2], 0.8);
            // The fill is at least h wide, so a small non-zero ratio still shows a whole rounded
            // cap. For example, w = 100, h = 8 and ratio 0.02 draw 8 units instead of 2.
            RoundRectangle(ctx, x, y, Math.Max(h, w * ratio), h, h / 2);
            ctx.Fill();
        }
    }
}
