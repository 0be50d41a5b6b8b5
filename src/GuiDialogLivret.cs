/*
 * Draws a worker's livret as a two-page spread, with a summary on the left page and a paged list
 * of settled contracts on the right. Compose builds the whole sheet from the view and the current
 * page index. Turn changes that index and queues Compose to run again on the main thread, so each
 * page turn redraws the full spread. The view is only read, never changed.
 */
using System;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ContratsGages;

/// <summary>The livret: a worker's record of settled contracts, laid out on two facing pages.</summary>
public class GuiDialogLivret : GuiDialogDocument
{
    const double PageWidth = 430, Width = 880;
    /// <summary>
    /// Entries per verso page; Pages and the Skip/Take in Compose both depend on it.
    /// </summary>
    const int PerPage = 5;

    readonly LivretView view;
    /// <summary>
    /// Zero-based index of the verso page being shown, kept within 0..Pages-1 by Turn.
    /// </summary>
    int page;

    public GuiDialogLivret(CgClient cg, LivretView view) : base(cg)
    {
        this.view = view;
        Compose();
    }

    /// <summary>
    /// Rounds up and never drops below one, so an empty livret still counts one page: 12 entries
    /// give ceil(2.4) = 3, and 0 entries give 1.
    /// </summary>
    int Pages => Math.Max(1, (int)Math.Ceiling(view.Entries.Count / (double)PerPage));

    void Compose()
    {
        // Masks the owner name's hash to 16 bits, giving a seed in 0..65535 for Begin.
        int seed = view.OwnerName.GetHashCode() & 0xFFFF;
        var sheet = Begin("contratsgages-livret", Width, seed);
        double gutter = PageWidth + 10;
        double pad = 36;                        // the recto's text column
        double column = PageWidth - 60;

        sheet.TextAt(L.Get("livret-header").ToUpperInvariant(),
            Ink.Colored(Ink.Label(), Ink.Soft), pad, 30, column);
        double y = 54;
        sheet.TextAt(view.OwnerName, Ink.Title(30), pad, y, column);
        y += 46;
        if (view.SinceText.Length > 0)
        {
            sheet.TextAt(L.Get("livret-since", view.SinceText), Ink.BodyItalic(13),
                pad, y, column);
            y += 22;
        }
        y += 6;
        // The rule sits at the vertical middle of an 8-unit box, so it falls 4 units below y.
        sheet.Draw(pad, y, column, 8, (ctx, _, b) =>
            Ink.Rule(ctx, b.drawX, b.drawX + b.OuterWidth, b.drawY + b.OuterHeight / 2));
        y += 18;

        // Uses a separate singular key when the total is exactly one.
        sheet.TextAt(view.Total == 1 ? L.Get("livret-total-one") : L.Get("livret-total", view.Total),
            Ink.Body(17), pad, y, column);
        y += 30;

        foreach (ContractKind kind in Enum.GetValues<ContractKind>())
        {
            // ByKind is indexed by each kind's integer value, so it must have an element for every
            // ContractKind value.
            int n = view.ByKind[(int)kind];
            double[] color = Ink.KindColor(kind);
            double rowY = y;
            sheet.Draw(pad, rowY + 4, 12, 12, (ctx, _, b) =>
            {
                ctx.SetSourceRGBA(color[0], color[1], color[2], 0.85);
                ctx.Arc(b.drawX + b.OuterWidth / 2, b.drawY + b.OuterHeight / 2,
                    b.OuterWidth / 2, 0, 2 * Math.PI);
                ctx.Fill();
            });
            sheet.TextAt(L.Kind(kind), Ink.Body(15), pad + 22, rowY, column - 80);
            // Right-aligns the count in a 50-wide box that ends at the column's right edge, so the
            // figures line up whatever their digit count.
            sheet.TextAt(n.ToString(), Ink.Title(17), pad + column - 50, rowY - 2, 50, EnumTextOrientation.Right);
            y += 26;
        }
        y += 8;
        if (view.Coins > 0)
        {
            sheet.TextAt(L.Get("livret-coins", L.Coins(view.Coins)),
                Ink.Body(15), pad, y, column);
            y += 26;
        }
        y += 10;
        sheet.TextAt(L.Get(view.Mine ? "livret-mine" : "livret-shown"),
            Ink.Colored(Ink.BodyItalic(12), Ink.Faint), pad, y, column);

        // Verso — page 2.
        double entryX = gutter + 28;
        double column2 = PageWidth - 56;
        double y2 = 30;
        sheet.TextAt(L.Get("livret-entries").ToUpperInvariant(),
            Ink.Colored(Ink.Label(), Ink.Soft), entryX, y2, column2);
        y2 += 26;
        if (view.Entries.Count == 0)
            sheet.TextAt(L.Get("livret-empty"), Ink.BodyItalic(15), entryX, y2, column2);

        // Only the slice for the current page is drawn; page 2 of 12 entries shows entries 10 and
        // 11.
        foreach (LivretEntry e in view.Entries.Skip(page * PerPage).Take(PerPage))
        {
            double[] color = Ink.KindColor(e.Kind);
            sheet.TextAt(e.DateText + " · " + L.Kind(e.Kind), Ink.Colored(Ink.Label(11), color), entryX, y2, column2);
            y2 += 16;
            sheet.TextAt(e.Title, Ink.Title(17), entryX, y2, column2);
            // Advances by the measured height of the wrapped title, not a fixed step, so a long
            // title pushes the next line down.
            y2 += Sheet.Measure(Ink.Title(17), e.Title, column2) + 2;
            string line = L.Get("livret-entry-line", e.IssuerName,
                e.RewardText.Length > 0 ? e.RewardText : L.Get("doc-no-reward"));
            sheet.TextAt(line, Ink.Body(13), entryX, y2, column2);
            y2 += Sheet.Measure(Ink.Body(13), line, column2) + 4;
            if (e.Review.Length > 0)
            {
                string quote = "« " + e.Review + " »";
                sheet.TextAt(quote, Ink.Script(15), entryX + 8, y2, column2 - 8);
                y2 += Sheet.Measure(Ink.Script(15), quote, column2 - 8) + 4;
            }
            y2 += 10;
        }

        // The buttons go below whichever page runs longer, and never above 480, so the spread
        // keeps a minimum height.
        double bottom = Math.Max(Math.Max(y + 40, y2 + 10), 480);
        if (Pages > 1)
        {
            // The final argument is page > 0, so "<" is off on the first page, and ">" below is
            // off on the last one.
            sheet.Button("<", () => Turn(-1), entryX, bottom, 40, 30,
                InkButtonStyle.Ink, page > 0);
            sheet.TextAt(L.Get("livret-page", page + 1, Pages), Ink.BodyItalic(13),
                entryX + 50, bottom + 6, column2 - 100, EnumTextOrientation.Center);
            sheet.Button(">", () => Turn(1), entryX + column2 - 40, bottom, 40, 30,
                InkButtonStyle.Ink, page < Pages - 1);
        }

        // Gilt seam where the two pages meet.
        sheet.Draw(gutter - 6, 10, 12, bottom + 20, (ctx, _, b) =>
        {
            double x = b.drawX + b.OuterWidth / 2;
            // The gradient runs horizontally across the 12-unit strip: transparent at the edges
            // and a faint brown at its centre, where the hairline below is drawn.
            using (var g = new LinearGradient(b.drawX, 0, b.drawX + b.OuterWidth, 0))
            {
                g.AddColorStop(0, new Color(0, 0, 0, 0));
                g.AddColorStop(0.5, new Color(0.25, 0.17, 0.08, 0.28));
                g.AddColorStop(1, new Color(0, 0, 0, 0));

                ctx.SetSource(g);
                ctx.Rectangle(b.drawX, b.drawY, b.OuterWidth, b.OuterHeight);
                ctx.Fill();
            }
            ctx.SetSourceRGBA(Ink.Soft[0], Ink.Soft[1], Ink.Soft[2], 0.35);
            ctx.LineWidth = GuiElement.scaled(1);
            ctx.MoveTo(x, b.drawY);
            ctx.LineTo(x, b.drawY + b.OuterHeight);
            ctx.Stroke();
        });

        sheet.Y = bottom + 44;
        sheet.Buttons((L.Get("ui-close"), () => TryClose(), InkButtonStyle.Ink, true));
        End(sheet, bottom: 22);
    }

    /// <summary>
    /// Called by the page buttons, and returns true. Clamping keeps repeated clicks at either end
    /// on a valid page.
    /// </summary>
    bool Turn(int delta)
    {
        page = Math.Clamp(page + delta, 0, Pages - 1);
        capi.Gui.PlaySound(new AssetLocation("game:sounds/effect/writing"), randomizePitch: true, volume: 0.3f);
        // The rebuild is queued rather than run inside the click handler, and it is skipped if the
        // dialog was closed before the task runs.
        capi.Event.EnqueueMainThreadTask(() => { if (IsOpened()) Compose(); }, "contratsgages-livret");
        return true;
    }
}
