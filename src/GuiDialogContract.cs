/*
 * Draws one contract as a parchment sheet and keeps it current as new views arrive. Compose lays
 * the sheet out top to bottom with a Sheet cursor: masthead and seal, the requirement by contract
 * kind, reward, terms, issuer signature and action buttons, then a rotated stamp over the rest.
 * End, from the base class, swaps in the finished composer. Update always stores the new view but
 * recomposes only when its signature differs from the one saved at the last Compose. The signature
 * is the serialized view plus, for a taker, the current bag count of each wanted item. While open,
 * takers and public viewers ask for a fresh view every 2.5 seconds through a tick listener that
 * closing removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ContratsGages
{
    /// <summary>Document view of a contract.</summary>
    public class GuiDialogContract : GuiDialogDocument
    {
        /// <summary>
        /// Unscaled sheet width. The fixed x positions below fit inside it; the seal, for example,
        /// spans 470 to 546.
        /// </summary>
        const double Width = 580;
        /// <summary>
        /// Tick listener id. A value of 0 means none is registered, which OnGuiClosed checks before
        /// unregistering.
        /// </summary>
        long refreshListener;
        public ContractView View { get; private set; }
        /// <summary>
        /// Signature of the view that is currently drawn. It is set by Compose and compared by
        /// Update.
        /// </summary>
        string signature = "";

        public GuiDialogContract(CgClient cg, ContractView view) : base(cg)
        {
            View = view;
            // Composing in the constructor sets SingleComposer before the dialog is first opened.
            Compose();
        }

        public int ContractId => View.Id;

        public void Update(ContractView view)
        {
            // The view is stored before the comparison, so ContractId and the next poll use it
            // even when the layout is kept.
            View = view;
            // Polling brings a view every 2.5 seconds, and this early return skips rebuilding the
            // whole sheet when nothing shown has changed.
            if (Signature(view) == signature) return;
            Compose();
        }

        string Signature(ContractView view)
        {
            // Bag contents can change while the server view stays the same, so a taker's counts
            // join the signature. If a taker picks up three more of the first item, "2,0" becomes
            // "5,0" and Update redraws. A want with no item counts as 0.
            string counts = view.Role == "taker"
                ? string.Join(",", view.Wants.Select(w => w.Item == null ? 0 : Cg.CountInBags(w.Item.Code, w.AnyVariant)))
                : "";
            return JsonUtil.ToString(view) + "|" + counts;
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            // Live reads (this taker's stock, progress, state) follow the shared state:
            // refreshed every couple of seconds while the sheet is open.
            if (View.Role == "taker" || View.Role == "public")
                refreshListener = capi.Event.RegisterGameTickListener(_ => Cg.RequestView(View), 2500);
        }

        public override void OnGuiClosed()
        {
            // Resetting to 0 stops a second close from unregistering the same id again.
            if (refreshListener != 0) { capi.Event.UnregisterGameTickListener(refreshListener); refreshListener = 0; }
            base.OnGuiClosed();
        }

        void Compose()
        {
            var v = View;
            // The signature is taken from the very view being drawn, so Update's comparison
            // reflects what is on screen.
            signature = Signature(v);
            // This is a per-contract, per-engagement seed that keeps the paper, seal, signature
            // and stamp identical across recomposes. For example, Id 3 with engagement No 2 gives
            // 3 × 7919 + 2 = 23759.
            int seed = v.Id * 7919 + (v.Mine?.No ?? 0);
            var sheet = Begin("contratsgages-contract-" + v.Id, Width, seed, v.Crown);

            // ---- Masthead -------------------------------------------------------------
            double[] kindInk = v.Crown ? Ink.Gold : Ink.KindColor(v.Kind);
            // Width Inner − 90 = 508 − 90 = 418 ends the text at x 454, clear of the seal drawn at
            // 470.
            sheet.Text(v.Header.ToUpperInvariant(), Ink.Colored(Ink.Label(13), kindInk), 0, sheet.Inner - 90, 2);
            // The wax / gilt seal stamped top right.
            sheet.Draw(470, 18, 76, 76, (ctx, surf, b) =>
                Ink.Seal(ctx, b.drawX + b.OuterWidth / 2, b.drawY + b.OuterHeight / 2, b.OuterWidth * 0.40, v.Crown ? Ink.Gold : Ink.Wax, v.Crown ? "R" : "C", seed));
            sheet.Text(v.Title, Ink.Title(25), 0, sheet.Inner - 90, 2);
            // The board name is appended only when it is non-empty.
            string reference = L.Get("doc-ref", v.Ref) + (v.BoardName.Length > 0 ? " · " + L.Get("doc-board", v.BoardName) : "");
            sheet.Text(reference, Ink.BodyItalic(13), 0, sheet.Inner - 90, 6);
            // A width of −1 makes Text use the full inner width.
            sheet.Text(L.Get("doc-issuer", v.IssuerLine), Ink.Body(15), 0, -1, 4);
            sheet.Rule(4, 12);

            if (v.Text.Length > 0)
            {
                sheet.Text(v.Text, Ink.Body(15), 0, -1, 8);
                sheet.Rule(0, 12);
            }

            // ---- What is asked --------------------------------------------------------
            sheet.Heading(L.Get("doc-section-asked"));
            ComposeRequirement(sheet, v);
            sheet.Rule(4, 12);

            // ---- The reward -----------------------------------------------------------
            sheet.Heading(L.Get("doc-section-reward"));
            ComposeReward(sheet, v.Coins, v.Reward, v.RewardText);
            sheet.Rule(4, 12);

            // ---- Terms of the contract ------------------------------------------------
            sheet.Heading(L.Get("doc-section-terms"));
            sheet.Text(L.Get("doc-remise", v.RemiseText), Ink.Body(14), 0, -1, 2);
            sheet.Text(L.Get("doc-deadline", v.DeadlineText),
                v.DeadlinePassed ? Ink.Colored(Ink.Body(14), Ink.Error) : Ink.Body(14), 0, -1, 2);
            // Free places are shown when there are several lots, or to a public viewer even for a
            // single lot.
            if (v.Lots > 1 || v.Role == "public")
                sheet.Text(v.Lots == 1 ? L.Get("doc-places-one", v.Free) : L.Get("doc-places", v.Free, v.Lots),
                    Ink.Body(14), 0, -1, 2);
            // The hand-delivery hint appears only to a taker whose engagement is still in progress
            // or fulfilled.
            if (v.Role == "taker" && v.Remise == Remise.EnMainPropre && v.Mine != null &&
                (v.Mine.State == EngagementState.EnCours || v.Mine.State == EngagementState.Rempli))
            {
                sheet.Y += 4;
                sheet.Text(L.Get("doc-hint-hand"), Ink.BodyItalic(13), 0, -1, 2);
            }

            // ---- Counter signature ----------------------------------------------------
            sheet.Y += 14;
            // The label and signature are placed at absolute positions from sigY. The cursor then
            // jumps 62 past them: 16 offset, 40 drawing height and 6 spare.
            double sigY = sheet.Y;
            sheet.TextAt(L.Get("doc-for-issuer"), Ink.BodyItalic(12), 310, sigY, 230, EnumTextOrientation.Left);
            // The signer is the part of IssuerLine before the first comma, or the anonymous label.
            string signer = v.Anonymous ? L.Get("ui-anonymous") : v.IssuerLine.Split(',')[0];
            sheet.Draw(310, sigY + 16, 240, 40, (ctx, surf, b) =>
                Ink.Signature(ctx, b.drawX + GuiElement.scaled(8), b.drawY + GuiElement.scaled(26), signer,
                    GuiElement.scaled(20), seed));
            sheet.Y = sigY + 62;

            // Buttons follow the signature block at the cursor.
            ComposeActions(sheet, v);

            // ---- Stamp (drawn last, over the rest of the sheet) -----------------------
            // Rotated, like one pressed on.
            if (v.Stamp.Length > 0)
            {
                double[] ink = Ink.StampColor(v.StampColor);
                string text = v.Stamp;
                // The stamp sits at fixed coordinates whatever the content height, rotated −14.
                // Being added last, it is drawn over the sheet.
                sheet.Draw(280, 120, 300, 120, (ctx, surf, b) =>
                    Ink.Stamp(ctx, b.drawX + b.OuterWidth / 2, b.drawY + b.OuterHeight / 2, text, ink, -14,
                        GuiElement.scaled(26), seed));
            }

            // End sizes the sheet from the final cursor Y.
            End(sheet);
        }

        /// <summary>
        /// Each branch leaves s.Y below what it drew, so the caller's rule and reward follow on.
        /// </summary>
        void ComposeRequirement(Sheet s, ContractView v)
        {
            switch (v.Kind)
            {
                case ContractKind.Commande:
                    // The stock gauge is shown only to a taker whose engagement is in progress or
                    // fulfilled.
                    bool engaged = v.Role == "taker" && v.Mine != null &&
                        (v.Mine.State == EngagementState.EnCours || v.Mine.State == EngagementState.Rempli);
                    int lines = v.Wants.Count;
                    // Several wanted lines use 36-pixel icons, and a single line uses 46.
                    double iconSize = lines > 1 ? 36 : 46;
                    foreach (var w in v.Wants)
                    {
                        // An item that does not resolve gets no icon, but its text keeps the same
                        // indent.
                        ItemStack stack = w.Item?.Resolve(capi.World);
                        double top = s.Y;
                        if (stack != null) s.Icon(stack, s.Pad, top, iconSize);
                        double textX = s.Pad + iconSize + 12;
                        // While the taker is engaged, a stock gauge fills the right of the
                        // line: how many of what was asked are in his bags right now.
                        double reserve = lines > 1 && engaged ? 230 : 0;
                        double textW = s.Inner - (textX - s.Pad) - reserve;
                        s.TextAt(L.Get("doc-asked-item", w.Quantity, w.Name), Ink.Body(lines > 1 ? 15 : 16),
                            textX, top + 2, textW, EnumTextOrientation.Left);
                        // By default the next line starts below the icon. The single-line gauge
                        // moves this further down.
                        double textBottom = top + iconSize + 8;
                        if (w.AnyVariant && w.Pattern.Length > 0)
                            s.TextAt(L.Get("doc-anyvariant", w.Pattern), Ink.BodyItalic(12),
                                textX, top + (lines > 1 ? 20 : 24), textW, EnumTextOrientation.Left);
                        if (engaged && w.Item != null)
                        {
                            int have = Cg.CountInBags(w.Item.Code, w.AnyVariant);
                            // A quantity of 0 gives ratio 0. The shown count is clamped to the
                            // quantity, but the colour turns good whenever have reaches or exceeds
                            // it.
                            double ratio = w.Quantity > 0 ? (double)have / w.Quantity : 0;
                            double[] color = have >= w.Quantity ? Ink.Good : Ink.Soft;
                            string count = L.Get("doc-in-bag", Math.Min(have, w.Quantity), w.Quantity);
                            if (lines > 1)
                            {
                                // The right column starts at 36 + 508 − 230 = 314: a 160-wide
                                // count, then a bar from 478 that is 66 wide.
                                double right = s.Pad + s.Inner - reserve;
                                s.TextAt(count, Ink.Body(13), right, top + 2, 160);
                                s.Draw(right + 164, top + 8, reserve - 164, 8, (ctx, surf, b) =>
                                    Ink.Bar(ctx, b.drawX, b.drawY, b.OuterWidth, b.OuterHeight, ratio, color));
                            }
                            else
                            {
                                // A single line puts the count and bar below the icon across the
                                // sheet, then moves the line bottom past them.
                                double below = top + iconSize + 2;
                                s.TextAt(count, Ink.Body(14), s.Pad, below, 220);
                                s.Draw(s.Pad + 230, below + 6, s.Inner - 230, 10, (ctx, surf, b) =>
                                    Ink.Bar(ctx, b.drawX, b.drawY, b.OuterWidth, b.OuterHeight, ratio, color));
                                textBottom = below + 26;
                            }
                        }
                        s.Y = textBottom;
                    }
                    break;
                case ContractKind.Prime:
                {
                    s.Text(L.Get("doc-asked-prime", v.Quantity, v.CreatureName), Ink.Body(16), 0, -1, 4);
                    // Tally of the progress so far.
                    int count = v.Mine?.Progress ?? 0;
                    int target = Math.Max(1, v.Quantity);
                    double tallyHeight = 22;
                    // The tally width is capped at the inner width when the target is large.
                    double tallyWidth = Math.Min(s.Inner, Ink.TallyWidth(target, tallyHeight) + 10);
                    double top = s.Y;
                    s.Draw(s.Pad + 4, top, tallyWidth, tallyHeight + 4, (ctx, surf, b) =>
                        Ink.Tally(ctx, b.drawX + GuiElement.scaled(4), b.drawY + GuiElement.scaled(2), count, target,
                            b.OuterHeight - GuiElement.scaled(4), v.Id));
                    // The count text appears only when this viewer has an engagement.
                    if (v.Mine != null)
                        s.TextAt(L.Get("doc-tally", count, target), Ink.BodyItalic(13),
                            s.Pad + tallyWidth + 16, top + 3, s.Inner - tallyWidth - 16, EnumTextOrientation.Left);
                    s.Y = top + tallyHeight + 12;
                    break;
                }
                case ContractKind.Expedition:
                    s.Text(L.Get("doc-asked-expedition", v.PlaceName, v.Radius), Ink.Body(16), 0, -1, 4);
                    if (v.Mine != null)
                    {
                        // The place counts as reached once the engagement is fulfilled or settled.
                        bool here = v.Mine.State == EngagementState.Rempli || v.Mine.State == EngagementState.Regle;
                        s.Text(L.Get(here ? "doc-place-reached" : "doc-place-not-reached"),
                            Ink.Colored(Ink.BodyItalic(13), here ? Ink.Good : Ink.Soft), 0, -1, 4);
                    }
                    double buttonY = s.Y;
                    s.Button(L.Get("doc-mark-map"), () => { Cg.MarkOnMap(v); return true; }, s.Pad, buttonY, 230, 30,
                        InkButtonStyle.Ink, true, "", 14);
                    // The cursor moves past the 30-high button plus 10.
                    s.Y = buttonY + 40;
                    break;
                default:
                    // Any other kind only writes a single italic line.
                    s.Text(L.Get("doc-asked-ouvrage"), Ink.BodyItalic(14), 0, -1, 4);
                    break;
            }
        }

        /// <summary>
        /// This is public and static and needs only a Sheet. It writes the coins with the unit
        /// icon, then item icons in wrapping rows, then the reward text. With no coins and no items
        /// it writes only the no-reward line and returns, without the escrow note.
        /// </summary>
        public static void ComposeReward(Sheet s, int coins, List<StackData> reward, string rewardText)
        {
            if (coins <= 0 && reward.Count == 0)
            {
                s.Text(L.Get("doc-no-reward"), Ink.BodyItalic(14), 0, -1, 4);
                return;
            }
            if (coins > 0)
            {
                double top = s.Y;
                ItemStack coin = Money.UnitStack(s.Capi.World);
                double textX = s.Pad;
                // When the coin stack resolves, the icon moves the amount 40 pixels right.
                if (coin != null) { s.Icon(coin, s.Pad, top - 2, 34, frame: false); textX += 40; }
                s.TextAt(L.Coins(coins), Ink.Body(16), textX, top + 6, 260, EnumTextOrientation.Left);
                s.Y = top + 38;
            }
            if (reward.Count > 0)
            {
                double x = s.Pad, top = s.Y;
                foreach (var stack in reward)
                {
                    ItemStack resolved = stack.Resolve(s.Capi.World);
                    // Unresolved stacks are skipped without leaving a gap.
                    if (resolved == null) continue;
                    // Icons step 52 apart and wrap when one would pass the inner right edge. With
                    // Inner 508, x = 504 gives 550 > 544, so nine fit per row.
                    if (x + 46 > s.Pad + s.Inner) { x = s.Pad; top += 52; }
                    s.Icon(resolved, x, top, 46);
                    x += 52;
                }
                // The cursor moves below the last row. It still moves 54 even if no stack
                // resolved.
                s.Y = top + 54;
                s.Text(rewardText, Ink.BodyItalic(12), 0, -1, 2);
            }
            s.Text(L.Get("doc-escrow-note"), Ink.Colored(Ink.BodyItalic(12), Ink.Faint), 0, -1, 2);
        }

        /// <summary>
        /// An engaged taker in progress or fulfilled gets dispute and abandon, plus deliver only
        /// for board delivery; any other taker state gets just close. Everyone else gets close and
        /// take.
        /// </summary>
        void ComposeActions(Sheet s, ContractView v)
        {
            string close = L.Get("ui-close");
            if (v.Role == "taker" && v.Mine != null)
            {
                if (v.Mine.State != EngagementState.EnCours && v.Mine.State != EngagementState.Rempli)
                {
                    s.Buttons((close, () => TryClose(), InkButtonStyle.Ink, true, ""));
                    return;
                }
                if (v.Remise == Remise.AuTableau)
                {
                    s.Buttons(
                        (L.Get("doc-dispute"), () => { Cg.AskDispute(v); return true; }, InkButtonStyle.Ink, v.CanDispute, ""),
                        (L.Get("doc-abandon"), () => { Cg.ConfirmAbandon(v); return true; }, InkButtonStyle.Ink, v.CanAbandon, ""),
                        (v.DeliverLabel, () => { Cg.Request("cg.deliver", v.Id, v.Mine.No); return true; },
                            InkButtonStyle.Wax, v.CanDeliver, v.DeliverProblem));
                }
                else
                {
                    s.Buttons(
                        (L.Get("doc-dispute"), () => { Cg.AskDispute(v); return true; }, InkButtonStyle.Ink, v.CanDispute, ""),
                        (L.Get("doc-abandon"), () => { Cg.ConfirmAbandon(v); return true; }, InkButtonStyle.Ink, v.CanAbandon, ""),
                        (close, () => TryClose(), InkButtonStyle.Ink, true, ""));
                }
                return;
            }
            bool canTake = v.CanTake;
            s.Buttons(
                (close, () => TryClose(), InkButtonStyle.Ink, true, ""),
                (L.Get("doc-take"),
                    () => { Cg.Request("cg.take", v.Id); return true; },
                    v.Crown ? InkButtonStyle.Gold : InkButtonStyle.Wax,
                    canTake, v.TakeProblem));
            // A disabled take button with a reason also shows that reason as red text below it,
            // besides the hover text.
            if (!canTake && v.TakeProblem.Length > 0)
                s.Text(v.TakeProblem, Ink.Colored(Ink.BodyItalic(13), Ink.Error), 0, -1, 0);
        }
    }
}
