/*
 * Renders a settlement receipt for one contract, drawing text, seal, signatures and a stamp at set
 * positions on one sheet. One seed, derived from the contract id and number, drives the seal, both
 * signatures and the stamp. The crown flag switches the seal between gold with "R" and wax with
 * "C". The owed summary is computed once and shared by the body text and the reward block.
 */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ContratsGages;

/// <summary>
/// The quittance — a receipt that names the issuer, the worker, the work, the date and
/// what was owed, with both signatures, the optional review line, a seal and the
/// settled stamp.
/// </summary>
public class GuiDialogQuittance : GuiDialogDocument
{
    const double Width = 560;

    readonly QuittanceData data;

    public GuiDialogQuittance(CgClient cg, QuittanceData data) : base(cg)
    {
        this.data = data;
        Compose();
    }

    void Compose()
    {
        // For example, contract 2 with number 3 gives 2 * 613 + 3 = 1229.
        int seed = data.ContractId * 613 + data.No;
        var sheet = Begin("contratsgages-quittance", Width, seed, crown: data.Crown);
        IWorldAccessor world = capi.World;

        // The header is narrowed by 80 to leave room for the seal, which is drawn at a fixed x of
        // 456.
        sheet.Text(L.Get("quit-header", data.Ref).ToUpperInvariant(), Ink.Colored(Ink.Label(), Ink.Good),
            0, sheet.Inner - 80, 2);
        sheet.Draw(456, 16, 68, 68, (ctx, _, b) =>
            Ink.Seal(ctx, b.drawX + b.OuterWidth / 2, b.drawY + b.OuterHeight / 2,
                b.OuterWidth * 0.4, data.Crown ? Ink.Gold : Ink.Wax, data.Crown ? "R" : "C", seed));

        sheet.Text(data.Title, Ink.Title(23), 0, sheet.Inner - 80, 10);

        string issuer = data.Anonymous ? L.Get("quit-anonymous")
            : data.IssuerQuality.Length > 0 ? L.Get("ui-issuer-quality", data.IssuerName, data.IssuerQuality)
            : data.IssuerName;
        // A Commande uses the wants summary when there is one. Otherwise it falls back to
        // "quantity × item", with "?" when no item is set.
        string work = data.Kind switch
        {
            ContractKind.Commande => L.Get("quit-work-commande",
                data.Wants.Count > 0 ? NoticeText.WantsSummary(data.Wants, world)
                    : $"{data.Quantity} × {(data.Item != null ? StackUtil.Name(data.Item, world) : "?")}"),
            ContractKind.Prime => L.Get("quit-work-prime", data.Quantity, data.CreatureName),
            ContractKind.Expedition => L.Get("quit-work-expedition", data.PlaceName),
            _ => L.Get("quit-work-ouvrage")
        };
        string owed = NoticeText.RewardSummary(data.Coins, data.Reward, world, Lang(), 6);
        // Falls back to the "quit-nothing" text when the owed summary comes out empty.
        sheet.Text(L.Get("quit-body", issuer, data.TakerName, work, data.Title,
                owed.Length > 0 ? owed : L.Get("quit-nothing")),
            Ink.Body(16), 0, -1, 8);
        sheet.Text(L.Get("quit-date", GameDate.Format(world.Calendar, data.SettledHours, Lang())),
            Ink.BodyItalic(14), 0, -1, 8);

        if (data.Review.Length > 0)
        {
            sheet.Rule();
            sheet.Heading(L.Get("quit-review"));
            sheet.Text("« " + data.Review + " »", Ink.Script(18), 0, -1, 6);
        }

        // The reward block is drawn only when there are items or coins, so an empty receipt shows
        // only the body's fallback text.
        if (data.Reward.Count > 0 || data.Coins > 0)
        {
            sheet.Rule(thickness: 2);
            GuiDialogContract.ComposeReward(sheet, data.Coins, data.Reward, owed);
        }

        sheet.Y += 12;
        double signTop = sheet.Y;
        // Issuer and worker each take half the inner width.
        double col = sheet.Inner / 2;
        sheet.TextAt(L.Get("quit-sign-issuer"), Ink.BodyItalic(12), sheet.Pad, signTop, col);
        sheet.TextAt(L.Get("quit-sign-worker"), Ink.BodyItalic(12), sheet.Pad + col, signTop, col);
        // An anonymous issuer signs with a dash, not a name.
        string issuerSig = data.Anonymous ? "—" : data.IssuerName;
        string workerSig = data.TakerName;
        sheet.Draw(sheet.Pad, signTop + 16, col - 10, 40, (ctx, _, b) =>
            Ink.Signature(ctx, b.drawX + GuiElement.scaled(6),
                b.drawY + GuiElement.scaled(26), issuerSig, GuiElement.scaled(20), seed));
        // Seed + 1 keeps the worker's signature from being drawn with the same seed as the
        // issuer's.
        sheet.Draw(sheet.Pad + col, signTop + 16, col - 10, 40, (ctx, _, b) =>
            Ink.Signature(ctx, b.drawX + GuiElement.scaled(6),
                b.drawY + GuiElement.scaled(26), workerSig, GuiElement.scaled(20), seed + 1));
        // 16 for the labels plus 40 for the signature boxes, with 10 to spare.
        sheet.Y = signTop + 66;

        sheet.Buttons((L.Get("ui-close"), () => TryClose(), InkButtonStyle.Ink, true));

        string stamp = L.Get("stamp-settled");
        double[] color = Ink.StampColor("green");
        // The stamp sits at a fixed spot on the sheet, tilted -16, and overlaps whatever text
        // falls there.
        sheet.Draw(300, 150, 240, 100, (ctx, _, b) =>
            Ink.Stamp(ctx, b.drawX + b.OuterWidth / 2, b.drawY + b.OuterHeight / 2,
                stamp, color, -16, GuiElement.scaled(24), seed));
        End(sheet, bottom: 22);
    }

    /// <summary>The rendering locale.</summary>
    string Lang() => Vintagestory.API.Config.Lang.CurrentLocale;
}
