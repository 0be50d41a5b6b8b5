/*
 * Shows a contract stub built entirely from one ContractView: a header and seal, board, deadline
 * and place lines, the reward per place, a ledger of engagements, an optional journal, a button
 * row and an optional stamp. Compose rebuilds the whole sheet from View and records the view's
 * JSON as a signature, so Update recomposes only when the incoming view serializes differently.
 * While the dialog is open, a tick listener asks Cg for a fresh view every 2500 ms. A "staff" role
 * swaps the header text and the per-row and bottom actions, and adds the journal.
 */
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ContratsGages;

/// <summary>Souche d'un contrat : état, récompense par place, registre des engagés et actions du chef ou du gérant.</summary>
public class GuiDialogSouche : GuiDialogDocument
{
    const double Width = 660;

    /// <summary>
    /// Id of the refresh tick listener; 0 means none is registered, which OnGuiClosed relies on.
    /// </summary>
    long refreshListener;
    /// <summary>
    /// JSON of the view last composed; the constructor sets it through Compose.
    /// </summary>
    string signature = "";

    public ContractView View { get; private set; }

    public int ContractId => View.Id;

    public GuiDialogSouche(CgClient cg, ContractView view) : base(cg)
    {
        View = view;
        Compose();
    }

    /// <summary>Ne recompose que si la fiche a réellement changé.</summary>
    public void Update(ContractView view)
    {
        View = view;
        // View is replaced even when nothing changed, so the next refresh request sends the newest
        // view.
        if (JsonUtil.ToString(view) != signature) Compose();
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        // A new listener is registered on each opening, and the close handler removes it again.
        refreshListener = capi.Event.RegisterGameTickListener(_ => Cg.RequestView(View), 2500, 0);
    }

    public override void OnGuiClosed()
    {
        // Resetting to 0 makes a second close skip the unregister call.
        if (refreshListener != 0L)
        {
            capi.Event.UnregisterGameTickListener(refreshListener);
            refreshListener = 0L;
        }
        base.OnGuiClosed();
    }

    void Compose()
    {
        ContractView v = View;
        signature = JsonUtil.ToString(v);
        // The seed depends only on Id, so every recomposition of the same contract passes the same
        // seed to Begin, Seal and Stamp; for example, Id 3 gives 314187.
        int seed = v.Id * 104729;
        Sheet sheet = Begin("contratsgages-souche-" + v.Id, Width, seed, v.Crown);
        // Role is compared as a plain string; any other value gets the non-staff layout.
        bool staff = v.Role == "staff";
        double[] accent = v.Crown ? Ink.Gold : Ink.KindColor(v.Kind);

        sheet.Text(L.Get(staff ? "souche-header-staff" : "souche-header", v.Ref).ToUpperInvariant(),
            Ink.Colored(Ink.Label(13), accent), 0, sheet.Inner - 80, 2, null);
        // Seal box at (564, 16), 60 wide; it is drawn centred with radius 0.38 × 60 = 22.8.
        sheet.Draw(564, 16, 60, 60, (ctx, _, b) =>
            Ink.Seal(ctx, b.drawX + b.OuterWidth / 2, b.drawY + b.OuterHeight / 2, b.OuterWidth * 0.38,
                v.Crown ? Ink.Gold : Ink.Wax, v.Crown ? "R" : "C", seed));
        sheet.Text(v.Title, Ink.Title(23), 0, sheet.Inner - 80, 2, null);
        sheet.Text(v.KindText + " · " + L.Get("doc-issuer", v.IssuerLine), Ink.BodyItalic(13), 0, sheet.Inner - 80, 8, null);

        string boardLine = v.OnBoard ? L.Get("souche-on-board", v.BoardName) : L.Get("souche-off-board", v.BoardName);
        sheet.Text(boardLine, Ink.Colored(Ink.Body(14), v.OnBoard ? Ink.Text : Ink.Soft), 0, -1, 2, null);
        CairoFont deadlineFont = v.DeadlinePassed ? Ink.Colored(Ink.Body(14), Ink.Error) : Ink.Body(14);
        sheet.Text(L.Get("doc-deadline", v.DeadlineText), deadlineFont, 0, -1, 2, null);
        sheet.Text(L.Get("souche-places", v.Free, v.Engaged, v.Settled, v.Lots), Ink.Body(14), 0, -1, 2, null);

        sheet.Rule(4, 12);
        sheet.Heading(L.Get("souche-reward-per-place"), 6);
        GuiDialogContract.ComposeReward(sheet, v.Coins, v.Reward, v.RewardText);

        sheet.Rule(4, 12);
        sheet.Heading(L.Get("souche-ledger"), 6);

        // Fixed column offsets from the left padding. The widths passed below keep the cells
        // apart: the worker column starts at +40 with width 158, so it ends at +198, just before
        // the taken column at +200.
        double colNo = sheet.Pad;
        double colWorker = sheet.Pad + 40;
        double colTaken = sheet.Pad + 200;
        double colState = sheet.Pad + 350;
        double colAction = sheet.Pad + 440;

        double top = sheet.Y;
        sheet.TextAt(L.Get("souche-col-no"), Ink.Label(11), colNo, top, 40, EnumTextOrientation.Left);
        sheet.TextAt(L.Get("souche-col-worker"), Ink.Label(11), colWorker, top, 158, EnumTextOrientation.Left);
        sheet.TextAt(L.Get("souche-col-taken"), Ink.Label(11), colTaken, top, 146, EnumTextOrientation.Left);
        sheet.TextAt(L.Get("souche-col-state"), Ink.Label(11), colState, top, 84, EnumTextOrientation.Left);
        // The header row is positioned with TextAt and then given 20 units of height by moving Y
        // by hand.
        sheet.Y = top + 20;

        if (v.Engagements.Count == 0)
            sheet.Text(L.Get("souche-nobody"), Ink.BodyItalic(14), 0, -1, 6, null);

        foreach (EngagementView row in v.Engagements)
        {
            double y = sheet.Y;
            // The state name goes through Ink.StampColor, so the chip and its label share one
            // colour.
            double[] stateColor = Ink.StampColor(StateColor(row.State));

            sheet.TextAt("n° " + row.No, Ink.Body(14), colNo, y + 6, 44, EnumTextOrientation.Left);
            sheet.TextAt(row.TakerName + (row.Online ? "" : " " + L.Get("souche-offline")), Ink.Body(14), colWorker, y + 6, 158, EnumTextOrientation.Left);
            sheet.TextAt(row.TakenText, Ink.BodyItalic(12), colTaken, y + 7, 146, EnumTextOrientation.Left);
            sheet.Draw(colState - 4, y + 4, 80, 22, (ctx, _, b) =>
                Ink.Chip(ctx, b.drawX, b.drawY, b.OuterWidth, b.OuterHeight, stateColor));
            sheet.TextAt(row.StateText, Ink.Colored(Ink.Label(11), stateColor), colState, y + 8, 72, EnumTextOrientation.Center);

            // Row number captured by the button lambdas below.
            int no = row.No;
            // Only in-progress, filled or disputed rows get buttons; settled and refunded rows get
            // none.
            if (row.State is EngagementState.EnCours or EngagementState.Rempli or EngagementState.Litige)
            {
                // A staff member sees settle and refund side by side (70 wide, 76 apart) when the
                // row allows it. Otherwise a disputed row gets no button, and the offer button is
                // still drawn but receives CanOffer and OfferProblem.
                if (staff && row.CanStaffSettle)
                {
                    sheet.Button(L.Get("souche-staff-settle"), () =>
                    {
                        Cg.StaffAction(v.Id, no, "settle");
                        return true;
                    }, colAction, y, 70, 30, InkButtonStyle.Gold, true, "", 13);
                    sheet.Button(L.Get("souche-staff-refund"), () =>
                    {
                        Cg.StaffAction(v.Id, no, "refund");
                        return true;
                    }, colAction + 76, y, 70, 30, InkButtonStyle.Ink, true, "", 13);
                }
                else if (row.State != EngagementState.Litige)
                {
                    sheet.Button(L.Get("souche-offer"), () =>
                    {
                        Cg.AskOffer(v, no);
                        return true;
                    }, colAction, y, 146, 30, InkButtonStyle.Wax, row.CanOffer, row.OfferProblem, 14);
                }
            }
            // Each row takes 36 units whether or not it has buttons.
            sheet.Y = y + 36;

            // The is-or pattern binds tighter than &&, so progress shows only for in-progress or
            // filled rows with text. Each extra line is drawn 6 units above Y and then pushes Y
            // down by 12 or 16.
            if (row.ProgressText.Length > 0 && row.State is EngagementState.EnCours or EngagementState.Rempli)
            {
                sheet.TextAt(row.ProgressText, Ink.BodyItalic(12), colWorker, sheet.Y - 6, 300, EnumTextOrientation.Left);
                sheet.Y += 12;
            }
            if (row.Review.Length > 0)
            {
                sheet.TextAt("« " + row.Review + " »", Ink.BodyItalic(12), colWorker, sheet.Y - 6, sheet.Inner - 60, EnumTextOrientation.Left);
                sheet.Y += 16;
            }
            if (row.State == EngagementState.Litige && row.DisputeNote.Length > 0)
            {
                sheet.TextAt(L.Get("souche-dispute-note", row.DisputeNote), Ink.Colored(Ink.BodyItalic(12), Ink.StampColor("purple")),
                    colWorker, sheet.Y - 6, sheet.Inner - 60, EnumTextOrientation.Left);
                sheet.Y += 16;
            }
        }

        // Singular text for exactly one free place, counted text otherwise.
        if (v.Free > 0)
            sheet.Text(v.Free == 1 ? L.Get("souche-free-one") : L.Get("souche-free", v.Free), Ink.BodyItalic(13), 0, -1, 4, null);

        if (staff && v.Journal.Count > 0)
        {
            sheet.Rule(4, 12);
            sheet.Heading(L.Get("souche-journal"), 6);
            // Only the last 10 journal entries are listed.
            foreach (string entry in v.Journal.TakeLast(10))
                sheet.Text(entry, Ink.BodyItalic(12), 0, -1, 1, null);
        }

        sheet.Y += 12;
        if (staff)
        {
            // For staff, extend and cancel go through Cg helpers; cancel is enabled when free
            // places can be cancelled or when anyone is engaged.
            sheet.Buttons(new (string, ActionConsumable, InkButtonStyle, bool, string)[]
            {
                (L.Get("ui-close"), () => TryClose(), InkButtonStyle.Ink, true, ""),
                (L.Get("souche-staff-extend"), () =>
                {
                    Cg.StaffAction(v.Id, 0, "extend");
                    return true;
                }, InkButtonStyle.Ink, v.CanExtend, v.ExtendProblem),
                (L.Get("souche-staff-cancel"), () =>
                {
                    Cg.ConfirmStaffCancel(v);
                    return true;
                }, InkButtonStyle.Wax, v.CanCancelFree || v.Engaged > 0, ""),
            });
        }
        else
        {
            // For the issuer, repost and extend are sent as raw requests with place 0, while
            // cancelling free places goes through a confirmation.
            sheet.Buttons(new (string, ActionConsumable, InkButtonStyle, bool, string)[]
            {
                (L.Get("ui-close"), () => TryClose(), InkButtonStyle.Ink, true, ""),
                (L.Get("souche-repost"), () =>
                {
                    Cg.Request("cg.repost", v.Id, 0, "");
                    return true;
                }, InkButtonStyle.Ink, v.CanRepost, v.RepostProblem),
                (L.Get("souche-cancel-free"), () =>
                {
                    Cg.ConfirmCancelFree(v);
                    return true;
                }, InkButtonStyle.Ink, v.CanCancelFree, ""),
                (L.Get("souche-extend"), () =>
                {
                    Cg.Request("cg.extend", v.Id, 0, "");
                    return true;
                }, InkButtonStyle.Ink, v.CanExtend, v.ExtendProblem),
            });
        }

        // The stamp is added after every other element, centred in a 320 × 120 box and rotated by
        // -12.
        if (v.Stamp.Length > 0)
        {
            double[] stampColor = Ink.StampColor(v.StampColor);
            string stamp = v.Stamp;
            sheet.Draw(290, 70, 320, 120, (ctx, _, b) =>
                Ink.Stamp(ctx, b.drawX + b.OuterWidth / 2, b.drawY + b.OuterHeight / 2, stamp, stampColor, -12,
                    GuiElement.scaled(26), seed));
        }

        // End receives 22 as its closing value.
        End(sheet, 22);
    }

    /// <summary>
    /// Maps each engagement state to a colour name for Ink.StampColor; any state not listed maps to
    /// gray.
    /// </summary>
    public static string StateColor(EngagementState state) => state switch
    {
        EngagementState.EnCours => "blue",
        EngagementState.Rempli => "amber",
        EngagementState.Regle => "green",
        EngagementState.Litige => "purple",
        EngagementState.Rembourse => "red",
        _ => "gray",
    };
}
