/*
 * Shows an offer for the holder to accept or refuse before a deadline, and sends exactly one
 * answer to the server. The deadline is fixed when the dialog is built. A tick listener,
 * registered on opening, counts it down and closes the dialog when it runs out. Any close that has
 * not been answered sends a refusal. The answered flag stops the buttons and the close path from
 * sending twice.
 */
using System;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ContratsGages;

/// <summary>The offer dialog: what leaves the holder, what arrives, and a countdown
/// after which the offer is refused.</summary>
public class GuiDialogOffer : GuiDialogDocument
{
    const double Width = 500;

    readonly OfferView view;
    /// <summary>
    /// Absolute game time in milliseconds; Seconds * 1000L is computed as a long, so large values
    /// do not overflow an int.
    /// </summary>
    readonly long expiresAt;
    /// <summary>
    /// Zero means no listener is registered; OnGuiClosed relies on this to unregister only once.
    /// </summary>
    long tickListener;
    bool answered;

    public GuiDialogOffer(CgClient cg, OfferView view) : base(cg)
    {
        this.view = view;
        expiresAt = cg.Api.World.ElapsedMilliseconds + view.Seconds * 1000L;
        Compose();
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        capi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/receptionbell"), capi.World.Player.Entity,
            null, false, 8, 0.35f);
        tickListener = capi.Event.RegisterGameTickListener(OnTick, 500);
    }

    public override void OnGuiClosed()
    {
        if (tickListener != 0) { capi.Event.UnregisterGameTickListener(tickListener); tickListener = 0; }
        // Answer sets answered before TryClose, so its own close does not send a second "no".
        if (!answered)
        {
            answered = true;
            Cg.Request("cg.offer-answer", view.ContractId, view.No, "no");
        }
        base.OnGuiClosed();
    }

    void OnTick(float dt)
    {
        // Whole seconds left, truncated: 1999 ms gives 1, and 999 ms gives 0, which closes the
        // dialog and so refuses the offer.
        long left = (expiresAt - capi.World.ElapsedMilliseconds) / 1000;
        if (left <= 0) { TryClose(); return; }
        // Looks up the text added under the "countdown" key in Compose, and does nothing if the
        // composer or element is missing.
        SingleComposer?.GetDynamicText("countdown")?
            .SetNewText(L.Get("offer-expires", left));
    }

    void Compose()
    {
        int seed = view.ContractId * 31 + view.No;
        var sheet = Begin("contratsgages-offer", Width, seed);

        sheet.Text(L.Get("offer-header").ToUpperInvariant(), Ink.Colored(Ink.Label(), Ink.Wax), 0, -1, 4);
        sheet.Text(L.Get("offer-intro", view.IssuerName, view.Ref, view.Title), Ink.Body(), 0, -1, 8);

        sheet.Rule();
        sheet.Heading(L.Get("offer-you-give"));
        if (view.GiveItems.Count > 0)
        {
            double iy = sheet.Y;
            double x = sheet.Pad;
            foreach (StackData s in view.GiveItems)
            {
                ItemStack stack = s.Resolve(capi.World);
                if (stack == null) continue;
                // Icons are 44 wide on a 50 step; a new row starts when the next icon would pass
                // the inner width. Stacks that fail to resolve are skipped and leave no gap.
                if (x + 44 > sheet.Pad + sheet.Inner) { x = sheet.Pad; iy += 50; }
                sheet.Icon(stack, x, iy, 44, true);
                x += 50;
            }
            // Leaves 52 below the top of the last icon row.
            sheet.Y = iy + 52;
        }
        sheet.Text(view.GiveText, Ink.Body(), 0, -1, 6);

        sheet.Heading(L.Get("offer-you-receive"));
        GuiDialogContract.ComposeReward(sheet, view.Coins, view.Reward, view.RewardText);

        if (view.Review.Length > 0)
        {
            sheet.Rule(4);
            sheet.Heading(L.Get("offer-review"));
            sheet.Text("« " + view.Review + " »", Ink.Script(17), 0, -1, 6);
        }

        sheet.Y += 6;
        CairoFont countdownFont = Ink.BodyItalic(12);
        // Starts at the full Seconds, even though time has been passing since construction; OnTick
        // corrects it within half a second.
        sheet.C.AddDynamicText(L.Get("offer-expires", view.Seconds), countdownFont,
            ElementBounds.Fixed(sheet.Pad, sheet.Y, sheet.Inner, 18), "countdown");
        sheet.Y += 24;

        sheet.Buttons((L.Get("offer-refuse"), () => Answer(false), InkButtonStyle.Ink, true),
                      (L.Get("offer-accept"), () => Answer(true), InkButtonStyle.Wax, true));
        End(sheet, bottom: 22);
    }

    bool Answer(bool accept)
    {
        answered = true;
        Cg.Request("cg.offer-answer", view.ContractId, view.No, accept ? "yes" : "no");
        TryClose();
        return true;
    }
}
