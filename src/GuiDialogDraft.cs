/*
 * Drives a client-side contract drafting window in which every input writes into one DraftSpec,
 * and nearly every change calls Refresh to rebuild the preview, the escrow sum, the deadline and
 * the list of checks, then enables the seal button only when no problem remains. Changes that
 * alter the layout (the kind, the board list, the creature search) rebuild the whole GUI through
 * Compose, queued with Later, and RestoreValues then writes the spec back into the new elements.
 * The escrow inventory is opened for the player while the window is open, and a 4-second tick asks
 * the server for fresh boards. Sealing sends the spec as JSON with "cg.draft-seal", and closing
 * without a confirmed seal sends "cg.draft-close".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace ContratsGages
{
    /// <summary>
    /// The contract workshop: kind, requirements, vtml text and signature, deposit
    /// with a live split per lot, board posting, one seal that carries everything.
    ///
    /// The left column is the composition (what the client fills in), the right column shows
    /// the preview rendered from the same contract the board will show, and the check list.
    /// </summary>
    public class GuiDialogDraft : GuiDialog
    {
        /// <summary>
        /// Column geometry: the left column ends at 560, the right column starts 30 units later at
        /// 590, and 590 + 410 ends at 1000, which is where the seal button ends.
        /// </summary>
        private const double LeftW = 560;
        private const double RightX = 590;
        private const double RightW = 410;

        /// <summary>
        /// The search results are shown one page of 8 slots at a time, and a search keeps at most
        /// 400 hits, so at most 50 pages.
        /// </summary>
        private const int ResultSlots = 8;
        private const int MaxResults = 400;

        /// <summary>
        /// The client hub: it sends requests to the server and is told to forget this dialog when
        /// it closes.
        /// </summary>
        private readonly CgClient cg;
        /// <summary>
        /// Holds what the server sent for this draft; UpdateBoards replaces its Boards list.
        /// </summary>
        private DraftContext ctx;
        /// <summary>
        /// The single record of the draft. Input callbacks write into it and RestoreValues reads it
        /// back, so its values survive each recomposition.
        /// </summary>
        private readonly DraftSpec spec = new DraftSpec();
        /// <summary>
        /// Holds the reward items. It uses the draft's inventory id and slot factory, and its grid
        /// sends slot packets to the server.
        /// </summary>
        private readonly InventoryGeneric escrow;
        /// <summary>
        /// Display-only inventories with a random id per dialog. Clicks on them are handled in
        /// RestoreValues and never move items.
        /// </summary>
        private readonly InventoryGeneric results;
        private readonly InventoryGeneric wanted;
        /// <summary>
        /// Index of the selected wanted line. -1, or any index outside spec.Wants, means none is
        /// selected (see CurrentWant).
        /// </summary>
        private int wantIndex = -1;
        private int resultPage = 0;
        /// <summary>
        /// All hits of the last search or bag scan. The results inventory shows the window of this
        /// list that resultPage selects.
        /// </summary>
        private readonly List<ItemStack> resultStacks = new List<ItemStack>();
        /// <summary>
        /// Stays null until the first item search and is then kept for the life of the dialog.
        /// </summary>
        private List<(string, CollectibleObject)> catalog;
        private List<CreatureDto> creatureResults = new List<CreatureDto>();
        private string itemSearch = "";
        private string creatureSearch = "";
        private int durationIndex;
        private int boardIndex;
        /// <summary>
        /// -1 means "here", the player's own position. The place dropdown therefore shows index
        /// waypointIndex + 1.
        /// </summary>
        private int waypointIndex = -1;
        /// <summary>
        /// Set only by OnSealed. When it is still false on close, the server is told that the draft
        /// was dropped.
        /// </summary>
        private bool sealedOk;
        /// <summary>
        /// Zero means no tick listener is registered.
        /// </summary>
        private long tickListener;
        /// <summary>
        /// The bottom of the left column. The preview height and the button row are derived from
        /// it.
        /// </summary>
        private double contentHeight;
        private const double TextAreaHeight = 64;

        public GuiDialogDraft(CgClient cg, DraftContext ctx) : base(cg.Api)
        {
            this.cg = cg;
            this.ctx = ctx;
            // The slot factory and the id come from the draft context, so this inventory matches
            // the one the server keeps for the draft.
            escrow = new InventoryGeneric(6, ctx.InventoryId, capi, DraftManager.NewSlot);
            // Restores saved escrow stacks. The bound on both counts drops any saved entries
            // beyond the 6 slots.
            for (int i = 0; i < ctx.Escrow.Count && i < escrow.Count; i++)
            {
                escrow[i].Itemstack = ctx.Escrow[i].Resolve(capi.World);
            }
            // Any slot change, whether local or synced, updates the escrow sum, the split checks
            // and the preview.
            escrow.SlotModified += _ => Refresh();
            // A fresh Guid keeps the ids of the two display inventories unique to each open
            // dialog.
            results = new InventoryGeneric(ResultSlots, "contratsgages-search-" + Guid.NewGuid().ToString("N"), capi, null);
            wanted = new InventoryGeneric(6, "contratsgages-wanted-" + Guid.NewGuid().ToString("N"), capi, null);
            spec.Kind = ContractKind.Commande;
            spec.Days = ctx.DefaultDays;
            spec.Remise = Remise.AuTableau;
            // The default holder is taken for a non-crown Commande, matching the kind set just
            // above.
            spec.Holder = (int)EnumKeys.DefaultHolder(ContractKind.Commande, false);
            spec.Radius = 8;
            spec.Lots = 1;
            spec.Quantity = 1;
            // IndexOf returns -1 when the default is not in the list, so Max falls back to the
            // first duration.
            durationIndex = Math.Max(0, Array.IndexOf(ctx.Durations, ctx.DefaultDays));
            // The GUI is built right away, so SingleComposer exists before the dialog opens.
            Compose();
        }

        /// <summary>
        /// No key combination toggles this dialog, and it is unregistered once closed.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;
        public override bool UnregisterOnClose => true;
        public override bool PrefersUngrabbedMouse => true;

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            // The escrow inventory is opened only while the dialog is open; OnGuiClosed closes it
            // again.
            capi.World.Player.InventoryManager.OpenInventory(escrow);
            // Every 4000 ms the client asks for the boards (the answer arrives through
            // UpdateBoards) and refreshes, so the purse, the deadline and the writing-tool check
            // follow the game.
            tickListener = capi.Event.RegisterGameTickListener(_ =>
            {
                cg.Request("cg.draft-boards");
                Refresh();
            }, 4000);
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            // Unregisters only if a listener was stored, then clears the id so a second close does
            // nothing here.
            if (tickListener != 0)
            {
                capi.Event.UnregisterGameTickListener(tickListener);
                tickListener = 0;
            }
            capi.World.Player.InventoryManager.CloseInventory(escrow);
            // A close after a confirmed seal skips this, because OnSealed set sealedOk first.
            if (!sealedOk) cg.Request("cg.draft-close");
            cg.Forget(this);
        }

        public void UpdateBoards(List<BoardDto> boards)
        {
            // Keeps the selected board's id before the list is replaced, so the selection can
            // follow that board to its new position.
            string current = Board()?.Id;
            // The layout changes when the count differs or any id/CanPost pair differs at the same
            // position. For example, "b1True" against "b1False" forces a rebuild; other field
            // changes only refresh.
            bool layout = boards.Count != ctx.Boards.Count
                || !boards.Select(b => b.Id + b.CanPost).SequenceEqual(ctx.Boards.Select(b => b.Id + b.CanPost));
            ctx.Boards = boards;
            // FindIndex gives -1 when the earlier board is gone or none was chosen, and Max turns
            // that into the first board.
            boardIndex = Math.Max(0, boards.FindIndex(b => b.Id == current));
            if (layout)
            {
                // The rebuild is queued through Later, which also drops it if the dialog has
                // closed in the meantime.
                Later(Compose);
                return;
            }
            Refresh();
        }

        public void PurseChanged() => Later(Refresh);

        public void OnSealed()
        {
            // Must be set before TryClose, because OnGuiClosed reads it to decide whether to send
            // "cg.draft-close".
            sealedOk = true;
            TryClose();
        }

        /// <summary>
        /// Clamping guards against a stale or -1 boardIndex, for example after the list shrinks or
        /// a dropdown code is not found.
        /// </summary>
        private BoardDto Board() => ctx.Boards.Count == 0 ? null : ctx.Boards[Math.Clamp(boardIndex, 0, ctx.Boards.Count - 1)];

        // ----- composition ----------------------------------------------------------------------

        private static ElementBounds B(double x, double y, double w, double h) => ElementBounds.Fixed(x, y, w, h);

        /// <summary>
        /// Rebuilds the whole dialog from the spec. y walks down the left column and sy down the
        /// right column, and each element is placed at the running offset.
        /// </summary>
        private void Compose()
        {
            CairoFont label = CairoFont.WhiteSmallText();
            CairoFont header = CairoFont.WhiteSmallishText().WithWeight(FontWeight.Bold).WithColor(GuiStyle.ActiveButtonTextColor);
            CairoFont hint = CairoFont.WhiteDetailText().WithSlant(FontSlant.Italic).WithColor(new double[] { 0.8, 0.78, 0.7, 1 });

            ElementBounds dialog = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds bg = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            bg.BothSizing = ElementSizing.FitToChildren;

            GuiComposer c = capi.Gui
                .CreateCompo("contratsgages-draft", dialog)
                .AddShadedDialogBG(bg, true, 5, 0.75f)
                .AddDialogTitleBar(L.Get("draft-title"), () => TryClose())
                .BeginChildElements(bg);

            // Starts below the title bar.
            double y = 34;
            c.AddStaticText(L.Get("draft-kind"), label, B(0, y, 200, 20));
            y += 20;
            var kinds = Enum.GetValues<ContractKind>().Select(k => L.Kind(k)).ToArray();
            // The kind buttons are 134 wide on a 142 step. With four kinds the row ends at 3 × 142
            // + 134 = 560, the left column's width.
            var kindBounds = Enumerable.Range(0, kinds.Length).Select(i => B(i * 142, y, 134, 30)).ToArray();
            // The "kind" key gives each button the name "kind-" plus its index, which
            // RestoreValues uses to select one. OnKind casts the index back to ContractKind.
            c.AddTextToggleButtons(kinds, CairoFont.ButtonText().WithFontSize(15), OnKind, kindBounds, "kind");
            y += 38;
            c.AddStaticText(L.Get("kind-desc-" + EnumKeys.Key(spec.Kind)), hint, B(0, y, LeftW, 18));
            y += 24;

            // The crown row exists only for staff. It holds a treasury dropdown in treasury mode,
            // and a free crown name otherwise.
            if (ctx.Staff)
            {
                c.AddSwitch(on => { spec.Crown = on; Refresh(); }, B(0, y, 26, 26), "crown");
                c.AddStaticText(L.Get("draft-crown"), label, B(34, y + 4, 230, 20));
                if (ctx.TreasuryMode)
                {
                    if (ctx.Treasuries.Count > 0)
                    {
                        string[] ids = ctx.Treasuries.Select(t => t.Id).ToArray();
                        string[] names = ctx.Treasuries.Select(t => L.Get("draft-treasury-option", t.Name, t.Content)).ToArray();
                        // An unset or unknown TreasuryId falls back to the first treasury and is
                        // written back, so the spec matches what the dropdown shows.
                        int at = Math.Max(0, Array.IndexOf(ids, spec.TreasuryId));
                        spec.TreasuryId = ids[at];
                        c.AddDropDown(ids, names, at, (code, _) => { spec.TreasuryId = code; Refresh(); }, B(270, y, 290, 28), "treasury");
                    }
                    else
                    {
                        c.AddStaticText(L.Get("draft-no-treasury"), hint, B(270, y + 6, 290, 20));
                    }
                }
                else
                {
                    c.AddTextInput(B(270, y, 290, 28), text => { spec.CrownName = text; Refresh(); }, CairoFont.TextInput(), "crownname");
                }
                y += 36;
            }

            c.AddStaticText(L.Get("draft-title-field"), label, B(0, y + 6, 100, 20));
            c.AddTextInput(B(100, y, 460, 30), text => { spec.Title = text; Refresh(); }, CairoFont.TextInput(), "title");
            y += 38;

            c.AddStaticText(L.Get("draft-text-field"), label, B(0, y + 6, 100, 20));
            // The notice text area takes TextAreaHeight, plus 8 units of spacing.
            ComposeTextArea(c, 100, y, 460, TextAreaHeight);
            y += TextAreaHeight + 8;

            c.AddStaticText(L.Get("draft-signature"), label, B(0, y + 6, 100, 20));
            c.AddTextInput(B(100, y, 250, 28), text => { spec.Quality = text; Refresh(); }, CairoFont.TextInput(), "quality");
            c.AddSwitch(on => { spec.Anonymous = on; Refresh(); }, B(370, y + 1, 26, 26), "anon");
            c.AddStaticText(L.Get("draft-anonymous"), label, B(402, y + 5, 158, 20));
            y += 32;
            // The signer's name is fixed at composition and is not updated by Refresh.
            c.AddStaticText(L.Get("draft-signed-as", ctx.IssuerName), hint, B(100, y, 460, 18));
            y += 26;

            c.AddStaticText(L.Get("draft-section-asked"), header, B(0, y, LeftW, 22));
            y += 26;
            // The block for the selected kind has a variable height, and ComposeRequirement
            // returns the y below it.
            y = ComposeRequirement(c, y, label, hint);

            c.AddStaticText(L.Get("draft-remise"), label, B(0, y + 6, 100, 20));
            // Ouvrage offers no choice of remise, and OnKind forces EnMainPropre for it.
            if (spec.Kind == ContractKind.Ouvrage)
            {
                c.AddStaticText(L.Get("draft-remise-ouvrage"), hint, B(100, y + 7, 460, 20));
            }
            else
            {
                string[] remises = { Capitalize(L.RemiseText(Remise.AuTableau)), Capitalize(L.RemiseText(Remise.EnMainPropre)) };
                // The button index is cast straight to Remise, and RestoreValues selects "remise-"
                // plus the enum's integer, so this array must follow the enum's order.
                c.AddTextToggleButtons(remises, CairoFont.ButtonText().WithFontSize(14), i => { spec.Remise = (Remise)i; Refresh(); },
                    new[] { B(100, y, 210, 28), B(318, y, 210, 28) }, "remise");
            }
            y += 40;

            c.AddStaticText(L.Get("draft-section-escrow"), header, B(0, y, LeftW, 22));
            y += 26;
            // Three columns over 6 slots give two rows in the 104-unit-high box. Slot changes go
            // to the server as packets.
            c.AddItemSlotGrid(escrow, packet => capi.Network.SendPacketClient(packet), 3, B(0, y, 160, 104), "escrow");
            double coinsX = 186;
            if (ctx.CoinsEnabled)
            {
                c.AddStaticText(L.Get("draft-coins"), label, B(coinsX, y + 6, 160, 20));
                // Coins per lot are clamped to 0..100000, and text that does not parse counts as
                // 0.
                c.AddNumberInput(B(coinsX + 170, y, 90, 28), text => { spec.CoinsPerLot = ParseInt(text, 0, 100000); Refresh(); }, CairoFont.TextInput(), "coins");
                c.AddDynamicText("", hint, B(coinsX, y + 32, LeftW - coinsX, 18), "purse");
            }
            c.AddStaticText(L.Get("draft-lots"), label, B(coinsX, y + 62, 160, 20));
            // Lots are clamped to 1..MaxLots, and text that does not parse counts as 1.
            c.AddNumberInput(B(coinsX + 170, y + 56, 90, 28), text => { spec.Lots = ParseInt(text, 1, ctx.MaxLots); Refresh(); }, CairoFont.TextInput(), "lots");
            y += 112;
            c.AddDynamicText("", hint, B(0, y, LeftW, 36), "escrowsum");
            y += 40;
            // Recorded here so the right column can size itself to the left.
            contentHeight = y;

            // ----- right column: the preview and the checks ----------
            double unitX = RightX + 74;
            double unitW = RightW - 74;
            double sy = 34;
            c.AddStaticText(L.Get("draft-preview"), header, B(RightX, sy, RightW, 22));
            sy += 26;
            // The preview keeps 390 units of the left column's height for the sections below it,
            // with 250 as the minimum. For example, a contentHeight of 800 gives a 410-unit
            // preview, and the buttons then line up with the left column's bottom at 766.
            double previewH = Math.Max(250, contentHeight - 390);
            c.AddStaticCustomDraw(B(RightX, sy, RightW, previewH), (cx, surf, b) =>
                Ink.Sheet(cx, b.drawX, b.drawY, b.OuterWidth, b.OuterHeight, 4242, spec.Crown));
            ElementBounds previewText = ElementBounds.Fixed(0, 0, RightW - 36, previewH - 30);
            // The rich text sits in a clipped box inset 18 by 16 from the sheet's corner, so
            // overflowing text is cut off rather than drawn over the sections below.
            ElementBounds previewClip = previewText.ForkBoundingParent(0, 0, 0, 0).WithFixedPosition(RightX + 18, sy + 16);
            c.BeginClip(previewClip);
            // Created empty; Refresh fills it with PreviewVtml's output.
            c.AddRichtext("", Ink.Body(14), previewText, preview => { }, "preview");
            c.EndClip();
            sy += previewH + 12;

            c.AddStaticText(L.Get("draft-section-display"), header, B(RightX, sy, RightW, 22));
            sy += 26;
            c.AddStaticText(L.Get("draft-board"), label, B(RightX, sy + 6, 74, 20));
            // With no board, Problems reports the missing board and the seal stays disabled.
            if (ctx.Boards.Count > 0)
            {
                string[] ids = ctx.Boards.Select(b => b.Id).ToArray();
                // Each option shows the board's name, its rounded distance, and its papers against
                // its maximum.
                string[] names = ctx.Boards.Select(b => L.Get("draft-board-option", b.Name, Math.Round(b.Distance), b.Papers, b.MaxPapers)).ToArray();
                c.AddDropDown(ids, names, Math.Clamp(boardIndex, 0, ids.Length - 1),
                    (code, _) => { boardIndex = Array.IndexOf(ids, code); Refresh(); }, B(unitX, sy, unitW, 28), "board");
            }
            else
            {
                c.AddStaticText(L.Get("draft-no-board"), hint, B(unitX, sy + 6, unitW, 20));
            }
            sy += 34;
            // The values are invariant-culture strings, so the callback's IndexOf matches them
            // exactly.
            string[] durationValues = ctx.Durations.Select(d => d.ToString(CultureInfo.InvariantCulture)).ToArray();
            string[] durationNames = ctx.Durations.Select(d => Term.Days(d)).ToArray();
            c.AddStaticText(L.Get("draft-duration"), label, B(RightX, sy + 6, 74, 20));
            c.AddDropDown(durationValues, durationNames, durationIndex,
                (code, _) => { durationIndex = Array.IndexOf(durationValues, code); Refresh(); }, B(unitX, sy, 120, 28), "duration");
            c.AddDynamicText("", hint, B(unitX + 128, sy + 7, unitW - 128, 20), "deadline");
            sy += 34;
            // Each holder is offered under its integer value as text. The callback parses it back
            // and clamps it to 0..8.
            string[] holderValues = Enum.GetValues<Holder>().Select(h => ((int)h).ToString(CultureInfo.InvariantCulture)).ToArray();
            string[] holderNames = Enum.GetValues<Holder>().Select(h => L.HolderText(h)).ToArray();
            c.AddStaticText(L.Get("draft-holder"), label, B(RightX, sy + 6, 74, 20));
            c.AddDropDown(holderValues, holderNames, Math.Clamp(spec.Holder, 0, holderValues.Length - 1),
                (code, _) => { spec.Holder = ParseInt(code, 0, 8); Refresh(); }, B(unitX, sy, 120, 28), "holder");
            // The first theme entry is the empty string, shown as the board's own theme. An unset
            // or unknown spec.Theme selects it, because IndexOf returns -1.
            string[] themeValues = new[] { "" }.Concat(ctx.Themes).ToArray();
            string[] themeNames = new[] { L.Get("draft-theme-board") }.Concat(ctx.Themes).ToArray();
            c.AddStaticText(L.Get("draft-theme"), label, B(unitX + 128, sy + 6, 56, 20));
            c.AddDropDown(themeValues, themeNames, Math.Max(0, Array.IndexOf(themeValues, spec.Theme)),
                (code, _) => { spec.Theme = code; Refresh(); }, B(unitX + 184, sy, unitW - 184, 28), "theme");
            sy += 40;

            c.AddStaticText(L.Get("draft-checks"), header, B(RightX, sy, RightW, 22));
            sy += 24;
            c.AddRichtext("", CairoFont.WhiteSmallText(), B(RightX, sy, RightW, 96), "checks");
            sy += 102;

            // The buttons sit at the left column's bottom, or below the checks when the right
            // column runs longer. That happens when the preview is held at its 250 minimum.
            double buttonsY = Math.Max(contentHeight - 34, sy);
            c.AddSmallButton(L.Get("ui-cancel"), () => TryClose(), B(RightX, buttonsY, 140, 32), EnumButtonStyle.Normal, "cancel");
            // Placed at x 740 so the 260-wide seal button ends at 1000, the right edge of the
            // right column.
            c.AddButton(L.Get("draft-seal"), OnSeal, B(740, buttonsY, 260, 32),
                CairoFont.ButtonText().WithFontSize(17).WithWeight(FontWeight.Bold), EnumButtonStyle.Normal, "seal");

            c.EndChildElements();
            // The new composer is built before the old one is disposed, so SingleComposer is never
            // left empty.
            var old = SingleComposer;
            SingleComposer = c.Compose();
            old?.Dispose();
            // Writes the spec back into the new elements, then Refresh fills every dynamic text.
            RestoreValues();
            Refresh();
        }

        /// <summary>
        /// Adds the input block for the current kind starting at y and returns the y below it.
        /// </summary>
        private double ComposeRequirement(GuiComposer c, double y, CairoFont label, CairoFont hint)
        {
            switch (spec.Kind)
            {
                case ContractKind.Commande:
                    // The click callback is empty because RestoreValues replaces the grid's
                    // CanClickSlot to select a line.
                    c.AddItemSlotGrid(wanted, _ => { }, 6, B(0, y, 320, 48), "wanted");
                    c.AddStaticText(L.Get("draft-quantity"), label, B(330, y + 14, 76, 20));
                    // Commande and Prime both use the key "quantity". Commande binds it to the
                    // selected wanted line, and Prime binds it to spec.Quantity.
                    c.AddNumberInput(B(406, y + 8, 72, 28), OnWantQuantity, CairoFont.TextInput(), "quantity");
                    c.AddSmallButton(L.Get("draft-want-remove"), OnWantRemove, B(486, y + 8, 74, 28), EnumButtonStyle.Small, "wantremove");
                    y += 54;
                    c.AddDynamicText("", CairoFont.WhiteSmallText(), B(0, y + 3, 390, 22), "itemname");
                    c.AddSwitch(OnWantAnyVariant, B(400, y, 26, 26), "anyvariant");
                    c.AddStaticText(L.Get("draft-anyvariant"), label, B(432, y + 4, 128, 20));
                    y += 32;
                    c.AddTextInput(B(0, y, 250, 28), OnItemSearch, CairoFont.TextInput(), "search");
                    c.AddSmallButton(L.Get("draft-from-bag"), OnFromBag, B(258, y, 130, 28), EnumButtonStyle.Small, "frombag");
                    c.AddStaticText(L.Get("draft-want-click"), hint, B(400, y + 6, 160, 20));
                    y += 36;
                    // Eight columns show one page of results, and the arrows page through
                    // resultStacks.
                    c.AddItemSlotGrid(results, _ => { }, ResultSlots, B(0, y, 420, 48), "results");
                    c.AddSmallButton("<", () => TurnResults(-1), B(426, y + 10, 30, 28), EnumButtonStyle.Small, "resprev");
                    c.AddDynamicText("", CairoFont.WhiteDetailText().WithOrientation(EnumTextOrientation.Center), B(458, y + 16, 70, 20), "respage");
                    c.AddSmallButton(">", () => TurnResults(1), B(530, y + 10, 30, 28), EnumButtonStyle.Small, "resnext");
                    y += 56;
                    break;

                case ContractKind.Prime:
                    c.AddStaticText(L.Get("draft-creature"), label, B(0, y + 6, 100, 20));
                    c.AddTextInput(B(100, y, 260, 28), OnCreatureSearch, CairoFont.TextInput(), "creature");
                    c.AddStaticText(L.Get("draft-count"), label, B(372, y + 6, 70, 20));
                    c.AddNumberInput(B(442, y, 90, 28), text => { spec.Quantity = ParseInt(text, 1, 99); Refresh(); }, CairoFont.TextInput(), "quantity");
                    y += 34;
                    c.AddDynamicText("", CairoFont.WhiteSmallishText(), B(100, y, 460, 22), "creaturename");
                    y += 26;
                    // Only the first 8 matches get buttons.
                    creatureResults = Filter(ctx.Creatures, creatureSearch).Take(8).ToList();
                    for (int i = 0; i < creatureResults.Count; i++)
                    {
                        var creature = creatureResults[i];
                        // Four buttons per row on a 140 step and 32 rows apart. For example, i = 5
                        // lands at x 140 in the second row.
                        double cx = (i % 4) * 140;
                        double cy = y + (i / 4) * 32;
                        // Captures the per-iteration local, so each button stores its own
                        // creature's key.
                        c.AddSmallButton(Short(creature.Name, 18), () => { spec.CreatureKey = creature.Key; Refresh(); return true; },
                            B(cx, cy, 132, 28), EnumButtonStyle.Small);
                    }
                    // Two rows are always reserved, whatever the number of matches.
                    y += 68;
                    break;

                case ContractKind.Expedition:
                {
                    // "here" comes first. Each waypoint follows under its list index as a string,
                    // which ParseInt turns back into waypointIndex.
                    string[] values = new[] { "here" }.Concat(ctx.Waypoints.Select((_, i) => i.ToString(CultureInfo.InvariantCulture))).ToArray();
                    string[] names = new[] { L.Get("draft-here") }.Concat(ctx.Waypoints.Select(w => w.Title.Length > 0 ? w.Title : L.Get("draft-waypoint-untitled"))).ToArray();
                    c.AddStaticText(L.Get("draft-place"), label, B(0, y + 6, 100, 20));
                    c.AddDropDown(values, names, waypointIndex + 1,
                        (code, _) => { waypointIndex = code == "here" ? -1 : ParseInt(code, 0, 9999); ApplyPlace(); Refresh(); }, B(100, y, 290, 28), "place");
                    c.AddStaticText(L.Get("draft-radius"), label, B(402, y + 6, 60, 20));
                    c.AddNumberInput(B(462, y, 90, 28), text => { spec.Radius = ParseInt(text, 2, ctx.MaxRadius); Refresh(); }, CairoFont.TextInput(), "radius");
                    y += 36;
                    c.AddStaticText(L.Get("draft-place-name"), label, B(0, y + 6, 100, 20));
                    c.AddTextInput(B(100, y, 290, 28), text => { spec.PlaceName = text; Refresh(); }, CairoFont.TextInput(), "placename");
                    y += 36;
                    c.AddStaticText(L.Get("draft-place-hint"), hint, B(0, y, LeftW, 36));
                    y += 44;
                    // Runs on every composition, so "here" takes the player's position at that
                    // moment.
                    ApplyPlace();
                    break;
                }

                // Ouvrage, and any kind not handled above, shows only a hint.
                default:
                    c.AddStaticText(L.Get("draft-ouvrage-hint"), hint, B(0, y, LeftW, 54));
                    y += 62;
                    break;
            }
            return y;
        }

        private void RestoreValues()
        {
            // Elements absent from the current layout return null, which is why every call here
            // goes through ?.
            var composer = SingleComposer;
            composer.GetToggleButton("kind-" + (int)spec.Kind)?.SetValue(true);
            composer.GetToggleButton("remise-" + (int)spec.Remise)?.SetValue(true);
            composer.GetTextInput("title")?.SetValue(spec.Title);
            composer.GetTextInput("title")?.SetMaxLength(ctx.MaxTitle);
            composer.GetTextArea("text")?.SetMaxLength(ctx.MaxText);
            composer.GetTextArea("text")?.SetValue(spec.Text);
            var area = composer.GetElement("text") as GuiElementCgTextArea;
            if (area != null)
            {
                // Each caret move scrolls the area as needed to keep the caret's line in view.
                area.OnCursorMoved = (_, caretY) => KeepCaretVisible(caretY);
                // The visible height is the fixed viewport. The content height grows with the text
                // and is never less than the viewport.
                composer.GetScrollbar("textscroll")?.SetHeights((float)TextAreaHeight, (float)Math.Max(TextAreaHeight, area.Bounds.fixedHeight));
            }
            composer.GetTextInput("quality")?.SetValue(spec.Quality);
            composer.GetTextInput("quality")?.SetMaxLength(ctx.MaxQuality);
            composer.GetTextInput("quality")?.SetPlaceHolderText(L.Get("draft-quality-placeholder"));
            composer.GetSwitch("anon")?.SetValue(spec.Anonymous);
            composer.GetSwitch("crown")?.SetValue(spec.Crown);
            // An empty crown name shows the default; CrownSignature falls back to the same
            // default.
            composer.GetTextInput("crownname")?.SetValue(spec.CrownName.Length > 0 ? spec.CrownName : ctx.CrownDefaultName);
            // A Commande's quantity belongs to the selected wanted line, so LoadWant fills it;
            // other kinds show spec.Quantity.
            if (spec.Kind == ContractKind.Commande) LoadWant();
            else composer.GetNumberInput("quantity")?.SetValue(spec.Quantity.ToString(CultureInfo.InvariantCulture));
            composer.GetTextInput("search")?.SetValue(itemSearch);
            composer.GetTextInput("search")?.SetPlaceHolderText(L.Get("draft-search-placeholder"));
            composer.GetTextInput("creature")?.SetValue(creatureSearch);
            composer.GetTextInput("creature")?.SetPlaceHolderText(L.Get("draft-creature-placeholder"));
            composer.GetNumberInput("radius")?.SetValue(spec.Radius.ToString(CultureInfo.InvariantCulture));
            composer.GetTextInput("placename")?.SetValue(spec.PlaceName);
            composer.GetNumberInput("coins")?.SetValue(spec.CoinsPerLot.ToString(CultureInfo.InvariantCulture));
            composer.GetNumberInput("lots")?.SetValue(spec.Lots.ToString(CultureInfo.InvariantCulture));
            var grid = composer.GetSlotGrid("results");
            // Maps the clicked slot on the current page to the full list. For example, page 2 slot
            // 3 is index 19. Returning false stops the usual slot handling, so no stack is picked
            // up.
            if (grid != null) grid.CanClickSlot = slotId =>
            {
                int at = resultPage * ResultSlots + slotId;
                if (slotId >= 0 && at < resultStacks.Count) SelectItem(resultStacks[at]);
                return false;
            };
            var wants = composer.GetSlotGrid("wanted");
            // A click on a filled wanted slot selects that line and loads its quantity and variant
            // switch.
            if (wants != null) wants.CanClickSlot = slotId =>
            {
                if (slotId >= 0 && slotId < spec.Wants.Count) { wantIndex = slotId; LoadWant(); capi.Gui.PlaySound("menubutton_press"); Refresh(); }
                return false;
            };
            FillResults();
        }

        /// <summary>
        /// The notice text area: a clipped viewport of lines with its own scrollbar.
        /// </summary>
        private void ComposeTextArea(GuiComposer c, double x, double y, double w, double h)
        {
            // The text is 24 units narrower than the box, which leaves room for the 20-wide
            // scrollbar and a 4-unit gap.
            ElementBounds textBounds = ElementBounds.Fixed(0, 0, w - 24, h);
            ElementBounds clip = textBounds.ForkBoundingParent(0, 0, 0, 0).WithFixedPosition(x, y);
            ElementBounds scrollerBounds = clip.CopyOffsetedSibling(w - 20, 0, 0, 0).WithFixedWidth(20);

            c.BeginClip(clip);
            c.AddInteractiveElement(new GuiElementCgTextArea(capi, textBounds, OnNoticeText, CairoFont.TextInput().WithFontSize(15)), "text");
            c.EndClip();
            c.AddInteractiveElement(new GuiElementCgScrollbar(capi, value =>
            {
                if (SingleComposer?.GetTextArea("text") is GuiElementTextArea area)
                {
                    // Scrolling moves the text area up inside its clip by the scroll value, then
                    // recomputes its on-screen bounds.
                    area.Bounds.fixedY = -value;
                    area.Bounds.CalcWorldBounds();
                }
            }, scrollerBounds, clip), "textscroll");
        }

        private void OnNoticeText(string text)
        {
            spec.Text = text;
            if (SingleComposer?.GetTextArea("text") is GuiElementTextArea area)
            {
                // The area grows with its text, so the scrollbar's content height is reset on
                // every edit.
                SingleComposer?.GetScrollbar("textscroll")?.SetNewTotalHeight((float)Math.Max(TextAreaHeight, area.Bounds.fixedHeight));
            }
            Refresh();
        }

        /// <summary>
        /// Scrolls the text area so the caret's line stays inside the viewport.
        /// </summary>
        private void KeepCaretVisible(double caretY)
        {
            var scroller = SingleComposer?.GetScrollbar("textscroll");
            var area = SingleComposer?.GetElement("text") as GuiElementCgTextArea;
            if (scroller == null || area == null) return;
            // The caret position arrives in scaled pixels and is divided by the GUI scale into the
            // scrollbar's units.
            double caret = caretY / RuntimeEnv.GUIScale;
            // The bottom of the caret's line, with 4 units of margin.
            double bottom = caret + area.LineHeight + 4;
            double view = scroller.CurrentYPosition;
            // Scrolls up when the caret is above the view, and down when its line ends below it.
            // For example, a caret at 100 with 18-unit lines gives a bottom of 122, so from a view
            // at 0 the scroll moves to 122 - 64 = 58.
            if (caret < view)
            {
                scroller.CurrentYPosition = (float)caret;
                scroller.TriggerChanged();
            }
            else if (bottom > view + TextAreaHeight)
            {
                scroller.CurrentYPosition = (float)(bottom - TextAreaHeight);
                scroller.TriggerChanged();
            }
        }

        private void OnKind(int index)
        {
            ContractKind kind = (ContractKind)index;
            // A click on the current kind changes nothing.
            if (kind == spec.Kind) return;
            // The holder follows the new kind's default only if it still held the old kind's
            // default, so a holder the player chose is kept.
            bool defaultHolder = spec.Holder == (int)EnumKeys.DefaultHolder(spec.Kind, spec.Crown);
            spec.Kind = kind;
            if (defaultHolder) spec.Holder = (int)EnumKeys.DefaultHolder(kind, spec.Crown);
            if (kind == ContractKind.Ouvrage) spec.Remise = Remise.EnMainPropre;
            spec.Quantity = 1;
            // The rebuild is queued rather than run inside this toggle's own callback.
            Later(Compose);
        }

        // ----- requirements ---------------------------------------------------------------------

        private void OnItemSearch(string text)
        {
            itemSearch = text;
            resultStacks.Clear();
            resultPage = 0;
            // The search is normalized the same way as the catalog, then split into words.
            string[] words = Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Needs at least 2 letters over all words. For example, "a b" searches, while "a"
            // clears the results.
            if (words.Sum(w => w.Length) >= 2)
            {
                var seen = new HashSet<string>();
                foreach ((string haystack, CollectibleObject collectible) in Catalog())
                {
                    // Every word must appear somewhere in the name plus the code path.
                    if (!words.All(haystack.Contains)) continue;
                    ItemStack stack = new ItemStack(collectible, 1);
                    // Hits with the same display name are kept once, and the first one wins.
                    if (!seen.Add(stack.GetName())) continue;
                    resultStacks.Add(stack);
                    if (resultStacks.Count == MaxResults) break;
                }
            }
            FillResults();
        }

        private bool OnFromBag()
        {
            resultStacks.Clear();
            resultPage = 0;
            var seen = new HashSet<string>();
            // Scans only the hotbar and the backpack, skipping empty slots and the player's own
            // papers.
            foreach (string name in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
            {
                IInventory inventory = capi.World.Player.InventoryManager.GetOwnInventory(name);
                if (inventory == null) continue;
                foreach (ItemSlot slot in inventory)
                {
                    if (slot?.Itemstack == null || StackUtil.IsOwnPaper(slot.Itemstack)) continue;
                    // Deduplicates by item code, so variants with different codes each appear.
                    if (!seen.Add(slot.Itemstack.Collectible.Code.ToString())) continue;
                    ItemStack stack = slot.Itemstack.Clone();
                    // A size-1 clone, so the result shows a single item and the player's slot is
                    // untouched.
                    stack.StackSize = 1;
                    resultStacks.Add(stack);
                }
            }
            FillResults();
            return true;
        }

        /// <summary>
        /// Ceiling division with a minimum of one page. For example, 17 hits give (17 + 7) / 8 = 3
        /// pages, and 0 hits give 1.
        /// </summary>
        private int ResultPages => Math.Max(1, (resultStacks.Count + ResultSlots - 1) / ResultSlots);

        private void FillResults()
        {
            // Clamping absorbs any overshoot from TurnResults and any shrink from a new search.
            resultPage = Math.Clamp(resultPage, 0, ResultPages - 1);
            for (int i = 0; i < results.Count; i++)
            {
                int at = resultPage * ResultSlots + i;
                results[i].Itemstack = at < resultStacks.Count ? resultStacks[at] : null;
                results[i].MarkDirty();
            }
            var composer = SingleComposer;
            if (composer == null) return;
            composer.GetDynamicText("respage")?.SetNewText(resultStacks.Count == 0 ? "" : L.Get("draft-results-page", resultPage + 1, ResultPages));
            // The arrow buttons are disabled at either end of the pages.
            if (composer.GetButton("resprev") is GuiElementTextButton prev) prev.Enabled = resultPage > 0;
            if (composer.GetButton("resnext") is GuiElementTextButton next) next.Enabled = resultPage < ResultPages - 1;
        }

        private bool TurnResults(int delta)
        {
            resultPage += delta;
            FillResults();
            return true;
        }

        /// <summary>
        /// Puts an item on the wanted lines: an item already listed is selected, a new one
        /// opens a line up to the limit.
        /// </summary>
        private void SelectItem(ItemStack stack)
        {
            ItemStack one = stack.Clone();
            one.StackSize = 1;
            // Attributes are cleared, so a wanted line is the bare item code at size 1.
            StackData data = StackData.From(one).WithSize(1);
            data.Attributes = "";
            string name = one.GetName();
            // A line counts as existing when its code matches, or when its resolved stack has the
            // same display name.
            int existing = spec.Wants.FindIndex(w => w.Item?.Code == data.Code || (w.Item?.Resolve(capi.World)?.GetName() ?? "") == name);
            if (existing >= 0)
            {
                wantIndex = existing;
            }
            else
            {
                // Refuses a new line once MaxWanted is reached and shows an in-game error.
                if (spec.Wants.Count >= ctx.MaxWanted)
                {
                    capi.TriggerIngameError(this, "contratsgages-wants-full", L.Get("err-wants-too-many", ctx.MaxWanted));
                    return;
                }
                spec.Wants.Add(new Want { Item = data, Quantity = 1 });
                wantIndex = spec.Wants.Count - 1;
            }
            capi.Gui.PlaySound("menubutton_press");
            LoadWant();
            Refresh();
        }

        private Want CurrentWant => wantIndex < 0 || wantIndex >= spec.Wants.Count ? null : spec.Wants[wantIndex];

        private void LoadWant()
        {
            // After a removal the index can run past the end. It moves back to the last line, or
            // to -1 when none is left.
            if (wantIndex >= spec.Wants.Count) wantIndex = spec.Wants.Count - 1;
            ShowWants();
            Want selected = CurrentWant;
            SingleComposer?.GetNumberInput("quantity")?.SetValue((selected?.Quantity ?? 1).ToString(CultureInfo.InvariantCulture));
            SingleComposer?.GetSwitch("anyvariant")?.SetValue(selected?.AnyVariant ?? false);
        }

        private void ShowWants()
        {
            for (int i = 0; i < wanted.Count; i++)
            {
                ItemStack stack = i < spec.Wants.Count ? spec.Wants[i].Item?.Resolve(capi.World) : null;
                // The wanted slot shows the line's quantity as its stack size, never less than 1.
                if (stack != null) stack.StackSize = Math.Max(1, spec.Wants[i].Quantity);
                wanted[i].Itemstack = stack;
                wanted[i].MarkDirty();
            }
            var grid = SingleComposer?.GetSlotGrid("wanted");
            if (grid != null)
            {
                if (CurrentWant != null) grid.HighlightSlot(wantIndex);
                else grid.RemoveSlotHighlight();
            }
        }

        private void OnWantQuantity(string text)
        {
            // When the kind is not Commande, the value goes to spec.Quantity, clamped to 1..99.
            if (spec.Kind != ContractKind.Commande)
            {
                spec.Quantity = ParseInt(text, 1, 99);
                Refresh();
                return;
            }
            Want want = CurrentWant;
            // With no line selected, the typed quantity is dropped.
            if (want == null) return;
            // A wanted line's quantity is clamped to 1..9999.
            want.Quantity = ParseInt(text, 1, 9999);
            ShowWants();
            Refresh();
        }

        private void OnWantAnyVariant(bool on)
        {
            Want want = CurrentWant;
            if (want != null) want.AnyVariant = on;
            Refresh();
        }

        private bool OnWantRemove()
        {
            if (CurrentWant == null) return true;
            // LoadWant then selects the line that moved into this index. For example, removing
            // index 2 of three lines leaves index 2 past the end, so it falls back to 1.
            spec.Wants.RemoveAt(wantIndex);
            LoadWant();
            Refresh();
            return true;
        }

        /// <summary>
        /// Recomposes the creature buttons on the main thread when the normalized search changes,
        /// keeping the focus in the search field.
        /// </summary>
        private void OnCreatureSearch(string text)
        {
            // If only case, accents or the outer spaces changed, the filter result is the same, so
            // only the raw text is stored.
            if (Normalize(text) == Normalize(creatureSearch))
            {
                creatureSearch = text;
                return;
            }
            creatureSearch = text;
            Later(() =>
            {
                Compose();
                // Compose replaces the input, so focus is given back to the new creature field.
                SingleComposer.FocusElement(SingleComposer.GetTextInput("creature")?.TabIndex ?? 0);
            });
        }

        // ----- the conditions of sealing ---------------------------------------------------------

        private void ApplyPlace()
        {
            if (waypointIndex >= 0 && waypointIndex < ctx.Waypoints.Count)
            {
                WaypointDto waypoint = ctx.Waypoints[waypointIndex];
                spec.TargetX = waypoint.X;
                spec.TargetY = waypoint.Y;
                spec.TargetZ = waypoint.Z;
                // A waypoint's title fills the place name only while the name is empty, so a typed
                // name is kept.
                if (spec.PlaceName.Length == 0 && waypoint.Title.Length > 0)
                {
                    spec.PlaceName = waypoint.Title;
                    SingleComposer?.GetTextInput("placename")?.SetValue(waypoint.Title);
                }
            }
            else
            {
                // "here", or an index no longer in the list, uses the player's current position.
                spec.TargetX = capi.World.Player.Entity.Pos.X;
                spec.TargetY = capi.World.Player.Entity.Pos.Y;
                spec.TargetZ = capi.World.Player.Entity.Pos.Z;
            }
            spec.HasTarget = true;
        }

        private bool OnSeal()
        {
            // Checks again at click time, since the state may have changed since the last Refresh.
            if (Problems(out _).Count > 0) return true;
            spec.Days = ctx.Durations.Length == 0 ? ctx.DefaultDays : ctx.Durations[Math.Clamp(durationIndex, 0, ctx.Durations.Length - 1)];
            spec.BoardId = Board()?.Id ?? "";
            // For "here", the target is read again when sealing, so it is where the player stands
            // at that moment.
            if (spec.Kind == ContractKind.Expedition && waypointIndex < 0) ApplyPlace();
            // The dialog stays open until the server confirms through OnSealed.
            cg.Request("cg.draft-seal", 0, 0, JsonUtil.ToString(spec));
            return true;
        }

        /// <summary>
        /// Updates the live texts, the split per lot, the preview, the checks and the seal button.
        /// </summary>
        private void Refresh()
        {
            var composer = SingleComposer;
            if (composer == null) return;
            Want selected = CurrentWant;
            ItemStack selectedStack = selected?.Item?.Resolve(capi.World);
            // Shows the selected line as its position over the total, plus the variant pattern
            // when any variant is accepted.
            composer.GetDynamicText("itemname")?.SetNewText(selectedStack == null
                    ? L.Get("draft-no-item")
                    : L.Get("draft-want-line", wantIndex + 1, spec.Wants.Count, selectedStack.GetName()) + (selected.AnyVariant ? " (" + StackUtil.VariantPattern(selected.Item.Code) + ")" : ""));
            CreatureDto creature = ctx.Creatures.FirstOrDefault(x => x.Key == spec.CreatureKey);
            composer.GetDynamicText("creaturename")?.SetNewText(creature == null
                ? L.Get("draft-no-creature") : L.Get("draft-creature-chosen", creature.Name));
            if (ctx.CoinsEnabled)
            {
                int purse = Money.Balance(capi.World.Player);
                // A staff crown draft outside treasury mode shows that coins are created instead
                // of the purse.
                composer.GetDynamicText("purse")?.SetNewText(spec.Crown && ctx.Staff && !ctx.TreasuryMode
                    ? L.Get("draft-coins-created")
                    : L.Get(ctx.PurseMode ? "draft-purse" : "draft-money-carried", L.Coins(purse)));
            }
            composer.GetDynamicText("escrowsum")?.SetNewText(EscrowSummary());

            // The same choice of days as in OnSeal, so the deadline shown is the one that will be
            // sealed.
            int days = ctx.Durations.Length == 0 ? ctx.DefaultDays : ctx.Durations[Math.Clamp(durationIndex, 0, ctx.Durations.Length - 1)];
            Contract term = new Contract();
            // A throwaway contract is started only to compute the deadline that is shown.
            Term.Start(term, capi.World.Calendar, ctx.RealClock, days);
            composer.GetDynamicText("deadline")?.SetNewText(Term.Until(term, capi.World.Calendar) + (ctx.RealClock ? " " + L.Get("draft-real-time") : ""));

            composer.GetRichtext("preview")?.SetNewText(PreviewVtml(term), Ink.Body(14), _ => { });

            List<string> problems = Problems(out List<string> notes);
            StringBuilder checks = new StringBuilder();
            // Problems come first, then notes, each in its own colour, and the ready line appears
            // only when there are no problems.
            foreach (string problem in problems) checks.Append("<font color=\"#ff9a8a\">• ").Append(problem).Append("</font><br>");
            foreach (string note in notes) checks.Append("<font color=\"#e8d08a\">• ").Append(note).Append("</font><br>");
            if (problems.Count == 0) checks.Append("<font color=\"#9fe39a\">").Append(L.Get("draft-ready")).Append("</font>");
            composer.GetRichtext("checks")?.SetNewText(checks.ToString(), CairoFont.WhiteSmallText());

            // Sealing is possible only with an empty problem list; OnSeal checks the same list
            // again.
            if (composer.GetButton("seal") is GuiElementTextButton seal) seal.Enabled = problems.Count == 0;
        }

        /// <summary>
        /// The sheet as it will read on the board, built by the same notice builder from a
        /// contract filled in with the draft's values.
        /// </summary>
        private string PreviewVtml(Contract term)
        {
            // Empty title, place and creature fall back to placeholder texts, so the preview
            // always reads as a full sheet.
            Contract contract = new Contract
            {
                Id = 0,
                Kind = spec.Kind,
                Crown = spec.Crown,
                Anonymous = spec.Anonymous,
                Title = spec.Title.Trim().Length > 0 ? spec.Title.Trim() : L.Get("draft-preview-title"),
                Text = spec.Text.Trim(),
                IssuerName = spec.Crown ? CrownSignature() : ctx.IssuerName,
                IssuerQuality = spec.Crown ? "" : spec.Quality.Trim(),
                Remise = spec.Kind == ContractKind.Ouvrage ? Remise.EnMainPropre : spec.Remise,
                Wants = spec.Wants.ToList(),
                Quantity = Math.Max(1, spec.Quantity),
                CreatureName = ctx.Creatures.FirstOrDefault(x => x.Key == spec.CreatureKey)?.Name ?? "…",
                PlaceName = spec.PlaceName.Trim().Length > 0 ? spec.PlaceName.Trim() : L.Get("ui-place-default"),
                Lots = Math.Max(1, spec.Lots),
                CoinsPerLot = spec.CoinsPerLot,
                DeadlineHours = term.DeadlineHours,
                DeadlineUtc = term.DeadlineUtc,
            };
            List<ItemStack> escrow = EscrowStacks();
            // When the escrow does not split evenly, the preview shows no reward per lot, and
            // Problems reports the split.
            if (StackUtil.TrySplitPerLot(capi.World, escrow, contract.Lots, out List<ItemStack> lot, out _))
            {
                contract.RewardPerLot = lot.Select(StackData.From).ToList();
            }
            string body = NoticeText.Build(contract, capi.World, Lang.CurrentLocale);
            // the link: its real target once the server has minted the number
            body = body.Replace(L.Get("notice-link", contract.Reference), L.Get("notice-link", "…"));
            // The issuer line is prepended unless the draft is anonymous or crown.
            return (spec.Anonymous || spec.Crown ? "" : "<font size=\"13\"><i>" + NoticeText.Clean(ctx.IssuerName) + "</i></font><br>") + body;
        }

        private List<ItemStack> EscrowStacks() =>
            escrow.Where(s => !s.Empty).Select(s => s.Itemstack.Clone()).ToList();

        /// <summary>
        /// The escrow's total over all lots, coins and items, in one line.
        /// </summary>
        private string EscrowSummary()
        {
            int n = Math.Max(1, spec.Lots);
            List<ItemStack> stacks = EscrowStacks();
            // Multiplied as long and capped at int.MaxValue, so a large coin amount times many
            // lots cannot wrap. For example, 150 coins × 3 lots = 450.
            int coins = (int)Math.Min((long)spec.CoinsPerLot * n, int.MaxValue);
            // Counts every escrowed item once, as the total over all lots and not per lot.
            int items = stacks.Sum(s => s.StackSize);
            if (coins == 0 && items == 0) return L.Get("draft-escrow-empty");
            string coinsText = coins > 0 ? L.Coins(coins) : "";
            string itemsText = items > 0 ? L.Get("draft-escrow-items", items) : "";
            // Joins only the parts that are present, so coins alone, items alone, or both with
            // "+".
            string content = string.Join(" + ", new[] { coinsText, itemsText }.Where(t => t.Length > 0));
            return n == 1
                ? L.Get("draft-escrow-sum-one", content)
                : L.Get("draft-escrow-sum", content, n);
        }

        /// <summary>What hinders the seal, with notes alongside.</summary>
        private List<string> Problems(out List<string> notes)
        {
            var problems = new List<string>();
            notes = new List<string>();
            // The staff exemptions apply only to a crown draft by a staff member.
            bool staff = spec.Crown && ctx.Staff;
            if (spec.Title.Trim().Length == 0) problems.Add(L.Get("err-title-missing"));
            if (spec.Kind == ContractKind.Commande && spec.Wants.Count == 0) problems.Add(L.Get("err-item-missing"));
            if (spec.Kind == ContractKind.Commande && OverlapProblem() is string overlap) problems.Add(overlap);
            if (spec.Kind == ContractKind.Prime && ctx.Creatures.All(x => x.Key != spec.CreatureKey)) problems.Add(L.Get("err-creature-missing"));
            // The writing tool is checked only when the context requires it, and never for staff
            // crown drafts.
            if (ctx.RequireWritingTool && !staff && !HasWritingTool()) problems.Add(L.Get("err-no-quill"));

            BoardDto board = Board();
            if (board == null) problems.Add(L.Get("err-no-board"));
            else if (!board.CanPost) problems.Add(board.Problem);
            if (!staff && ctx.OpenContracts >= ctx.MaxOpen) problems.Add(L.Get("err-too-many-open", ctx.MaxOpen));

            int n = Math.Max(1, spec.Lots);
            int coins = (int)Math.Min((long)spec.CoinsPerLot * n, int.MaxValue);
            // Coins are checked against the purse, except for a staff crown draft outside treasury
            // mode, where they are created.
            if (coins > 0 && (!staff || ctx.TreasuryMode))
            {
                int balance = Money.Balance(capi.World.Player);
                if (!ctx.CoinsEnabled) problems.Add(L.Get("err-coins-disabled"));
                else if (balance < coins) problems.Add(L.Get("err-purse-low", L.Coins(coins), L.Coins(balance)));
            }
            List<ItemStack> escrow = EscrowStacks();
            // The escrow must divide evenly into n lots, and the leftover stack names what does
            // not divide.
            if (!StackUtil.TrySplitPerLot(capi.World, escrow, n, out _, out ItemStack leftover))
                problems.Add(L.Get("err-escrow-split", n, leftover?.GetName() ?? "?"));
            if (coins == 0 && escrow.Count == 0)
                notes.Add(L.Get("draft-note-no-reward"));

            // In treasury mode a staff crown reward of coins or items needs a treasury chosen from
            // the list.
            if (staff && ctx.TreasuryMode && (coins > 0 || escrow.Count > 0) && Treasury() == null)
                problems.Add(L.Get("err-no-treasury"));
            if (staff)
            {
                TreasuryDto treasury = Treasury();
                notes.Add(!ctx.TreasuryMode ? L.Get("draft-note-crown-created")
                    : treasury != null ? L.Get("draft-note-crown-treasury", treasury.Name)
                    : L.Get("draft-note-crown-no-treasury"));
            }
            return problems;
        }

        /// <summary>
        /// Two wanted lines that one delivery could both satisfy are refused before sealing.
        /// </summary>
        private string OverlapProblem()
        {
            // Compares every pair once, checking both directions, since only one line of the pair
            // may accept any variant.
            for (int a = 0; a < spec.Wants.Count; a++)
            {
                for (int b = a + 1; b < spec.Wants.Count; b++)
                {
                    Want first = spec.Wants[a];
                    Want other = spec.Wants[b];
                    ItemStack firstStack = first.Item?.Resolve(capi.World);
                    ItemStack otherStack = other.Item?.Resolve(capi.World);
                    if (firstStack == null || otherStack == null) continue; // the unknown is the server's verdict
                    if (StackUtil.Matches(otherStack, first.Item.Code, first.AnyVariant) || StackUtil.Matches(firstStack, other.Item.Code, other.AnyVariant))
                        return L.Get("err-wants-overlap", firstStack.GetName(), otherStack.GetName());
                }
            }
            return null;
        }

        private TreasuryDto Treasury() => ctx.Treasuries.FirstOrDefault(t => t.Id == spec.TreasuryId);

        /// <summary>For the notice: the chosen treasury's name, or the typed crown name, or the default.</summary>
        private string CrownSignature() => ctx.TreasuryMode ? Treasury()?.Name ?? ctx.CrownDefaultName
            : spec.CrownName.Trim().Length > 0 ? spec.CrownName.Trim() : ctx.CrownDefaultName;

        private bool HasWritingTool()
        {
            EntityAgent player = capi.World.Player.Entity;
            // Only the left-hand item counts, and its collectible must carry the attribute
            // writingTool set to true.
            return player?.LeftHandItemSlot?.Itemstack?.Collectible?.Attributes?.IsTrue("writingTool") == true;
        }

        /// <summary>
        /// The searchable list of items to choose from: the collectibles the creative menu holds,
        /// names normalized once per session.
        /// </summary>
        private List<(string, CollectibleObject)> Catalog()
        {
            // Built once per dialog and reused by every later search.
            if (catalog != null) return catalog;
            catalog = new List<(string, CollectibleObject)>();
            foreach (CollectibleObject collectible in capi.World.Collectibles)
            {
                // Only collectibles with a creative tab are listed.
                if (collectible?.Code == null || collectible.CreativeInventoryTabs == null || collectible.CreativeInventoryTabs.Length == 0) continue;
                if (collectible.Code.Domain == "contratsgages") continue; // our own sheets and paper come back through "from bag"
                try
                {
                    string name = new ItemStack(collectible, 1).GetName();
                    // The haystack is the normalized display name, then the code path with hyphens
                    // made spaces, so a search can match either.
                    catalog.Add((Normalize(name) + " " + Normalize(collectible.Code.Path.Replace('-', ' ')), collectible));
                }
                catch (Exception) { } // an item without a printable name is not offered
            }
            catalog.Sort((a, b) => a.Item1.Length.CompareTo(b.Item1.Length)); // the shortest names first
            return catalog;
        }

        /// <summary>The creature list narrowed down by the search text, normalized the same way.</summary>
        private static IEnumerable<CreatureDto> Filter(List<CreatureDto> creatures, string search)
        {
            string needle = Normalize(search);
            // An empty search keeps every creature.
            return needle.Length == 0 ? creatures : creatures.Where(c => Normalize(c.Name).Contains(needle));
        }

        public static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // FormD splits accented letters into base and mark, and the loop drops the marks. For
            // example, "Épée" becomes "epee".
            string decomposed = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) builder.Append(c);
            }
            return builder.ToString();
        }

        private static int ParseInt(string text, int min, int max) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? Math.Clamp(v, min, max) : min;

        /// <summary>
        /// Cuts to max - 1 characters plus an ellipsis. For example, a 25-letter name at max 18
        /// shows 17 letters and "…".
        /// </summary>
        private static string Short(string text, int max) => text.Length > max ? text.Substring(0, max - 1) + "…" : text;

        /// <summary>
        /// Runs the action as a main-thread task, and only if the dialog is still open by then.
        /// </summary>
        private void Later(Action action) => capi.Event.EnqueueMainThreadTask(() => { if (IsOpened()) action(); }, "contratsgages-draft");
        private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
