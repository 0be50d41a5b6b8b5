/*
 * Builds a read-only two-page sheet from a LedgerView. The left page lists each treasury's name,
 * content and any pending text, and the right page shows journal lines twelve at a time, with a
 * shaded strip between the pages. Compose rebuilds the whole sheet from the current page. Turn
 * changes the page and queues Compose on the main thread, so paging redraws everything rather than
 * editing widgets. Heights grow by measuring each wrapped text, and the closing buttons sit below
 * the longer page, never higher than 480.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ContratsGages;

/// <summary>
/// The accounts: every treasury with how much there is in it and how much is pending,
/// then, on the facing page, the movements written in the books, a page at a time.
/// Read only.
/// </summary>
public class GuiDialogComptes : GuiDialogDocument
{
    // one page of the journal; two side by side
    private const double PageWidth = 430;
    /// <summary>
    /// Two pages plus a 20 gap: 880.
    /// </summary>
    private const double Width = 2 * PageWidth + 20;
    private const int PerPage = 12;

    private readonly LedgerView view;
    /// <summary>
    /// Zero-based and changed only by Turn, which keeps it within 0 to Pages - 1.
    /// </summary>
    private int page;

    public GuiDialogComptes(CgClient cg, LedgerView view) : base(cg)
    {
        this.view = view;
        Compose();
    }

    /// <summary>
    /// An empty journal still counts as one page; 25 lines give ceil(25 / 12) = 3 pages.
    /// </summary>
    private int Pages => Math.Max(1, (int)Math.Ceiling(view.Lines.Count / (double)PerPage));

    private void Compose()
    {
        Sheet sheet = Begin("contratsgages-comptes", Width, 7741, false);

        // The right page starts at middle = 440; the left page text is 370 wide.
        double middle = PageWidth + 10, left = 36, contentWidth = PageWidth - 60;
        double y = 30;

        sheet.TextAt(L.Get("ledger-header").ToUpperInvariant(), Ink.Colored(Ink.Label(13), Ink.Soft), left, y, contentWidth);
        y += 24;
        sheet.TextAt(L.Get("ledger-title"), Ink.Title(28), left, y, contentWidth);
        y += 46;
        sheet.Draw(left, y, contentWidth, 8, (ctx, _, b) =>
            Ink.Rule(ctx, b.drawX, b.drawX + b.OuterWidth, b.drawY + b.OuterHeight / 2, 0.55));
        y += 18;

        if (view.Treasuries.Count == 0)
        {
            sheet.TextAt(L.Get("ledger-no-treasury"), Ink.BodyItalic(15), left, y, contentWidth);
            y += 40;
        }
        foreach (LedgerTreasury treasury in view.Treasuries)
        {
            sheet.TextAt(treasury.Name, Ink.Title(18), left, y, contentWidth);
            y += Sheet.Measure(Ink.Title(18), treasury.Name, contentWidth) + 2;
            string content = L.Get("ledger-content", treasury.Content);
            sheet.TextAt(content, Ink.Body(14), left, y, contentWidth);
            y += Sheet.Measure(Ink.Body(14), content, contentWidth) + 2;
            if (treasury.Pending.Length > 0)
            {
                sheet.TextAt(treasury.Pending, Ink.BodyItalic(13), left, y, contentWidth);
                y += Sheet.Measure(Ink.BodyItalic(13), treasury.Pending, contentWidth) + 2;
            }
            y += 12;
        }
        sheet.TextAt(L.Get("ledger-note"), Ink.Colored(Ink.BodyItalic(12), Ink.Faint), left, y, contentWidth);
        // The note gets no extra +2, unlike the treasury lines above it.
        y += Sheet.Measure(Ink.BodyItalic(12), L.Get("ledger-note"), contentWidth);

        // the dated movements, a page at a time
        double x = middle + 28, column2 = PageWidth - 56, y2 = 30;
        sheet.TextAt(L.Get("ledger-movements").ToUpperInvariant(), Ink.Colored(Ink.Label(13), Ink.Soft), x, y2, column2);
        y2 += 26;
        if (view.Lines.Count == 0) sheet.TextAt(L.Get("ledger-empty"), Ink.BodyItalic(15), x, y2, column2);
        foreach (LedgerLine line in view.Lines.Skip(page * PerPage).Take(PerPage))
        {
            sheet.TextAt(line.Date, Ink.Colored(Ink.Label(11), Ink.Soft), x, y2, column2);
            y2 += 15;
            sheet.TextAt(line.Text, Ink.Body(13), x, y2, column2);
            y2 += Sheet.Measure(Ink.Body(13), line.Text, column2) + 8;
        }

        // Bottom is the lower of the two columns plus their margins, with a 480 minimum so a short
        // ledger keeps a steady height.
        double bottom = Math.Max(Math.Max(y + 40, y2 + 10), 480);
        // Arrows appear only with more than one page; back is disabled on the first page and
        // forward on the last.
        if (Pages > 1)
        {
            sheet.Button("<", () => Turn(-1), x, bottom, 40, 30, InkButtonStyle.Ink, page > 0, size: 16);
            sheet.TextAt(L.Get("livret-page", page + 1, Pages), Ink.BodyItalic(13),
                x + 50, bottom + 6, column2 - 100, EnumTextOrientation.Center);
            sheet.Button(">", () => Turn(1), x + column2 - 40, bottom, 40, 30, InkButtonStyle.Ink, page < Pages - 1, size: 16);
        }
        // the trench between the two pages
        sheet.Draw(middle - 1, 10, 2, bottom + 20, (ctx, _, b) =>
        {
            ctx.SetSourceRGBA(Ink.Soft[0], Ink.Soft[1], Ink.Soft[2], 0.35);
            ctx.Rectangle(b.drawX, b.drawY, b.OuterWidth, b.OuterHeight);
            ctx.Fill();
        });

        sheet.Y = bottom + 44;
        sheet.Buttons([(L.Get("ui-close"), () => TryClose(), InkButtonStyle.Ink, true, "")]);
        End(sheet, 22);
    }

    /// <summary>A page of the blotter: redrawn on the main thread.</summary>
    private bool Turn(int delta)
    {
        // The clamp keeps the page in range even if a turn comes past either end.
        page = Math.Clamp(page + delta, 0, Pages - 1);
        capi.Gui.PlaySound(new AssetLocation("game:sounds/effect/writing"), true, 0.3f);
        // The rebuild runs later on the main thread and only if the window is still open by then.
        capi.Event.EnqueueMainThreadTask(() => { if (IsOpened()) Compose(); }, "contratsgages-comptes");
        return true;
    }
}
