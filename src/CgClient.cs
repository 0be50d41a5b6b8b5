/*
 * Connects the client to the "contratsgages" network channel in both directions. Player actions
 * (right-clicks on a noticeboard while holding a paper, "contrat" links, dialog buttons and
 * prompts) become CgRequest packets. Incoming CgResponse packets are dispatched on their Action
 * string to open, update or replace dialogs, or to show toasts. Every dialog goes through Show
 * into the open list, and Find searches that list to decide whether a response updates an existing
 * window or replaces it. A refresh response re-requests views from each open dialog's stored View,
 * so the role kept in that view decides which request goes out again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using Newtonsoft.Json;
using NoticeBoard.Extensions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace ContratsGages;

/// <summary>
/// Client side of the contracts. Opens the documents pushed by the server, refreshes them
/// when a fresh reading arrives, and forwards the player's requests.
/// </summary>
public class CgClient : IDisposable
{
    public const string LinkProtocol = "contrat";
    public readonly ICoreClientAPI Api;
    private readonly IClientNetworkChannel channel;
    /// <summary>
    /// Dialogs opened through Show, in opening order. Find searches only this list, so a dialog
    /// opened any other way is never updated by a response.
    /// </summary>
    private readonly List<GuiDialog> open = [];

    public CgClient(ICoreClientAPI api)
    {
        Api = api;
        channel = api.Network.GetChannel("contratsgages");
        channel.SetMessageHandler<CgResponse>(OnResponse);
        api.RegisterLinkProtocol(LinkProtocol, OnLink);
        api.Input.InWorldAction += OnInWorldAction;
        api.Event.RegisterEventBusListener(OnPurseChanged, 0.5, "salarycoin:changed");
    }

    /// <summary>Right-click on one of the noticeboards with one of our papers in the active
    /// slot: the click is consumed, then a quittance opens, any other paper is sent to the
    /// server as a use request. Sneaking keeps the native action.</summary>
    private void OnInWorldAction(EnumEntityAction action, bool on, ref EnumHandling handled)
    {
        // Reacts only to the press of the right button, not its release.
        if (action != EnumEntityAction.InWorldRightMouseDown || !on) return;
        IClientPlayer player = Api.World.Player;
        // Sneaking, or pointing at no block, leaves the click to the game.
        if (player?.Entity == null || player.Entity.Controls.ShiftKey
            || player.CurrentBlockSelection == null) return;
        ItemStack carried = player.InventoryManager.ActiveHotbarSlot?.Itemstack;
        string kind = Papers.KindOf(carried);
        if (kind == null) return;
        // Runs after the paper test, so the block entity lookup happens only while a paper is
        // held.
        if (Api.GetNoticeBoardEntity(player.CurrentBlockSelection.Position) == null) return;

        // The click is swallowed before the debounce, so a second click within 600 ms neither
        // reaches the game nor sends anything.
        handled = EnumHandling.PreventDefault;
        long now = Api.World.ElapsedMilliseconds;
        // Debounce: with lastUse at 10 000, a click at 10 400 is dropped, while one at 10 700
        // passes and becomes the new reference.
        if (now - lastUse < 600) return;
        lastUse = now;
        // the paper still whispers under the fingers when the reading shows up
        Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/writing"), player.Entity,
            null, true, 8, 0.4f);
        // A quittance is read from the stack and opened locally without a request; every other
        // paper kind sends cg.use with no contract id or number.
        if (kind == "quittance")
        {
            QuittanceData data = Papers.ReadQuittance(carried);
            if (data != null) OpenQuittance(data);
        }
        else Request("cg.use");
    }

    /// <summary>
    /// World elapsed milliseconds of the last accepted paper click; it starts at 0, so the first
    /// click passes once the clock is past 600.
    /// </summary>
    private long lastUse;

    public void Request(string action, int contractId = 0, int no = 0, string json = "")
    {
        // A null json is sent as an empty string.
        channel.SendPacket(new CgRequest { Action = action, ContractId = contractId, No = no, Json = json ?? "" });
    }

    /// <summary>Asks for the view of an entry, with the role we know the entry has.</summary>
    public void RequestView(ContractView v)
    {
        // The role chooses the request: a taker's paper also sends the player's own number (0 when
        // the view has no Mine), staff puts "staff" in the Json slot, and any other role gets the
        // plain view.
        switch (v.Role)
        {
            case "taker": Request("cg.view-paper", v.Id, v.Mine?.No ?? 0); break;
            case "issuer": Request("cg.view-souche", v.Id); break;
            case "staff": Request("cg.view", v.Id, 0, "staff"); break;
            default: Request("cg.view", v.Id); break;
        }
    }

    /// <summary>
    /// The staff verb travels as a serialized StaffAction in the request's Json.
    /// </summary>
    public void StaffAction(int contractId, int no, string action)
        => Request("cg.staff", contractId, no, JsonUtil.ToString(new StaffAction { Action = action }));

    private void OnLink(LinkTextComponent link)
    {
        string url = link.Href ?? "";
        string[] parts = (url.Contains("://") ? url[(url.IndexOf("://", StringComparison.Ordinal) + 3)..] : url)
            .Trim('/').Split('/');
        // Only "voir" links with a positive integer id do anything; other links are ignored.
        if (parts.Length >= 2 && parts[0] == "voir" && int.TryParse(parts[1], out int id) && id > 0)
        {
            Api.Gui.PlaySound(new AssetLocation("game:sounds/effect/writing"), true, 0.4f);
            Request("cg.view", id);
        }
    }

    private void OnResponse(CgResponse r)
    {
        // Actions not listed here fall through and are ignored.
        switch (r.Action)
        {
            // A null parse result is replaced by an empty CurrencyInfo, so Money.Info is not set
            // to null.
            case "cg.currency": Money.Info = JsonUtil.FromString<CurrencyInfo>(r.Json) ?? new CurrencyInfo(); break;
            case "cg.treasury-prompt":
            {
                PlaceDto place = JsonUtil.FromString<PlaceDto>(r.Json);
                Show(new GuiDialogPrompt(this, L.Get("prompt-treasury-title"),
                    L.Get("prompt-treasury-text", place.Name), L.Get("prompt-treasury-confirm"),
                    withInput: true, limit: 48, accept: name =>
                    {
                        // The received place is edited and sent back whole, so its other fields
                        // return to the server as they came.
                        place.Name = name;
                        Request("cg.treasury-name", json: JsonUtil.ToString(place));
                    }));
                break;
            }
            case "cg.tronc-prompt":
            {
                PlaceDto place = JsonUtil.FromString<PlaceDto>(r.Json);
                Show(new GuiDialogPrompt(this, L.Get("prompt-tronc-title"),
                    L.Get("prompt-tronc-text", L.Coins(place.Amount)), L.Get("prompt-tronc-confirm"),
                    withInput: true, limit: 6, accept: text =>
                    {
                        // Text that is not an integer after trimming, including empty text, is
                        // sent as 0; the limit of 6 caps what can be typed.
                        place.Amount = int.TryParse(text.Trim(), out int amount) ? amount : 0;
                        Request("cg.tronc-give", json: JsonUtil.ToString(place));
                    }));
                break;
            }
            case "cg.ledger-view":
                // The ledger is replaced, not updated: the old window closes and a new one opens
                // with the new data, as for livret, offer and quittance.
                Find<GuiDialogComptes>(_ => true)?.TryClose();
                Show(new GuiDialogComptes(this, JsonUtil.FromString<LedgerView>(r.Json) ?? new LedgerView()));
                break;
            case "cg.draft-opened":
            {
                DraftContext ctx = JsonUtil.FromString<DraftContext>(r.Json);
                GuiDialogDraft existing = Find<GuiDialogDraft>(_ => true);
                // An open draft keeps what has been entered and only receives the new board list.
                if (existing != null) existing.UpdateBoards(ctx.Boards);
                else Show(new GuiDialogDraft(this, ctx));
                break;
            }
            case "cg.draft-boards-result":
                Find<GuiDialogDraft>(_ => true)?.UpdateBoards(
                    JsonUtil.FromString<List<BoardDto>>(r.Json) ?? []);
                break;
            case "cg.sealed":
            {
                SealedView view = JsonUtil.FromString<SealedView>(r.Json);
                // The draft is told it was sealed before the discovery message appears.
                Find<GuiDialogDraft>(_ => true)?.OnSealed();
                Api.TriggerIngameDiscovery(this, "contratsgages", view.Text);
                break;
            }
            case "cg.contract-view":
            {
                ContractView view = JsonUtil.FromString<ContractView>(r.Json);
                // A window is updated in place only for the same contract and the same role; for
                // example, a public view that becomes a taker's paper swaps windows.
                GuiDialogContract existing = Find<GuiDialogContract>(d => d.ContractId == view.Id && d.View.Role == view.Role);
                if (existing != null)
                {
                    existing.Update(view);
                    break;
                }
                // Closes only the first window of that contract in another role, since Find
                // returns one match.
                Find<GuiDialogContract>(d => d.ContractId == view.Id)?.TryClose();
                Show(new GuiDialogContract(this, view));
                break;
            }
            case "cg.souche-view":
            {
                ContractView view = JsonUtil.FromString<ContractView>(r.Json);
                GuiDialogSouche existing = Find<GuiDialogSouche>(d => d.ContractId == view.Id && d.View.Role == view.Role);
                // Unlike contract views, a souche in another role is not closed, and a second one
                // opens alongside it.
                if (existing != null) existing.Update(view);
                else Show(new GuiDialogSouche(this, view));
                break;
            }
            case "cg.livret-view":
                Find<GuiDialogLivret>(_ => true)?.TryClose();
                Show(new GuiDialogLivret(this, JsonUtil.FromString<LivretView>(r.Json)));
                break;
            case "cg.registry-view":
            {
                RegistryView view = JsonUtil.FromString<RegistryView>(r.Json);
                GuiDialogRegistre existing = Find<GuiDialogRegistre>(_ => true);
                if (existing != null) existing.Update(view);
                else Show(new GuiDialogRegistre(this, view));
                break;
            }
            case "cg.offer-view":
                Find<GuiDialogOffer>(_ => true)?.TryClose();
                Show(new GuiDialogOffer(this, JsonUtil.FromString<OfferView>(r.Json)));
                break;
            case "cg.toast":
                ShowToast(JsonUtil.FromString<ToastView>(r.Json));
                break;
            case "cg.refresh":
            {
                int id = JsonUtil.FromString<RefreshView>(r.Json)?.ContractId ?? 0;
                // Works on a snapshot of matching dialogs, and each request reuses the dialog's
                // own View, so its role is kept; a missing payload gives id 0.
                foreach (GuiDialogContract dialog in open.OfType<GuiDialogContract>().Where(d => d.ContractId == id).ToList())
                    RequestView(dialog.View);
                foreach (GuiDialogSouche dialog in open.OfType<GuiDialogSouche>().Where(d => d.ContractId == id).ToList())
                    RequestView(dialog.View);
                // An open registry is re-requested whatever contract changed.
                if (open.OfType<GuiDialogRegistre>().Any()) Request(Act.Registry);
                break;
            }
            case "cg.close":
            {
                int id = JsonUtil.FromString<RefreshView>(r.Json)?.ContractId ?? 0;
                // Only public views of that contract close; taker, issuer and staff windows stay
                // open.
                foreach (GuiDialogContract dialog in open.OfType<GuiDialogContract>()
                    .Where(d => d.ContractId == id && d.View.Role == "public").ToList())
                    dialog.TryClose();
                break;
            }
        }
    }

    private void ShowToast(ToastView toast)
    {
        if (toast == null) return;
        // "error" goes to the error channel, "tally" adds a chalk sound, and any other kind is a
        // plain discovery message.
        switch (toast.Kind)
        {
            case "error": Api.TriggerIngameError(this, "contratsgages", toast.Text); break;
            case "tally":
                // Rand.Next(3) yields 0 to 2, so the sound suffix is 1, 2 or 3.
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/player/chalkdraw" + (1 + Api.World.Rand.Next(3))),
                    Api.World.Player.Entity, null, true, 6, 0.5f);
                Api.TriggerIngameDiscovery(this, "contratsgages", toast.Text);
                break;
            default: Api.TriggerIngameDiscovery(this, "contratsgages", toast.Text); break;
        }
    }

    private void Show(GuiDialog dialog)
    {
        // Added before TryOpen, so the dialog stays tracked even if opening returns false.
        open.Add(dialog);
        dialog.TryOpen();
    }

    /// <summary>
    /// Until this is called, Find can still return the dialog.
    /// </summary>
    public void Forget(GuiDialog dialog) => open.Remove(dialog);

    /// <summary>
    /// Returns the first match in opening order, or null.
    /// </summary>
    private T Find<T>(Func<T, bool> match) where T : GuiDialog
        => open.OfType<T>().FirstOrDefault(match);

    public void OpenQuittance(QuittanceData data)
    {
        Find<GuiDialogQuittance>(_ => true)?.TryClose();
        Show(new GuiDialogQuittance(this, data));
    }

    public void AskOffer(ContractView v, int no)
        => Show(new GuiDialogPrompt(this, L.Get("prompt-offer-title"), L.Get("prompt-offer-text"),
            L.Get("prompt-offer-confirm"), withInput: true, limit: 120,
            accept: review => Request("cg.offer", v.Id, no, review)));

    public void AskDispute(ContractView v)
    {
        // The player's own number is captured now (0 without Mine), so the prompt sends the value
        // the view had when it was asked.
        int no = v.Mine?.No ?? 0;
        Show(new GuiDialogPrompt(this, L.Get("prompt-dispute-title"), L.Get("prompt-dispute-text"),
            L.Get("prompt-dispute-confirm"), withInput: true, limit: 200,
            accept: note => Request("cg.dispute", v.Id, no, note)));
    }

    public void ConfirmAbandon(ContractView v)
    {
        int no = v.Mine?.No ?? 0;
        Show(new GuiDialogPrompt(this, L.Get("prompt-abandon-title"), L.Get("prompt-abandon-text"),
            L.Get("prompt-abandon-confirm"), withInput: false, limit: 0,
            accept: _ => Request("cg.abandon", v.Id, no)));
    }

    public void ConfirmCancelFree(ContractView v)
        => Show(new GuiDialogPrompt(this, L.Get("prompt-cancel-title"), L.Get("prompt-cancel-text", v.Free),
            L.Get("prompt-cancel-confirm"), withInput: false, limit: 0,
            accept: _ => Request("cg.cancel-free", v.Id)));

    public void ConfirmStaffCancel(ContractView v)
        => Show(new GuiDialogPrompt(this, L.Get("prompt-staff-cancel-title"), L.Get("prompt-staff-cancel-text"),
            L.Get("prompt-staff-cancel-confirm"), withInput: false, limit: 0,
            accept: _ => StaffAction(v.Id, 0, "cancel")));

    /// <summary>/waypoint at the place, by its place numbering (no external mod involved).</summary>
    public void MarkOnMap(ContractView v)
    {
        // Target minus spawn: with TargetX 512 200 and SpawnX 512 000 the waypoint gets x 200; the
        // cast truncates toward zero, and y is sent as 0.
        int x = (int)(v.TargetX - v.SpawnX);
        int z = (int)(v.TargetZ - v.SpawnZ);
        // A blank place name falls back to the document reference.
        string title = v.PlaceName.Trim().Length > 0 ? v.PlaceName.Trim() : L.Get("doc-ref", v.Ref);
        Api.SendChatMessage($"/waypoint addati x {x} 0 {z} false crimson {title}");
        Api.TriggerIngameDiscovery(this, "contratsgages", L.Get("toast-marked", title));
    }

    /// <summary>How many of this item the player is carrying (hotbar + backpack).</summary>
    public int CountInBags(string code, bool anyVariant)
    {
        int count = 0;
        // Only the hotbar and backpack inventories are counted.
        foreach (string invId in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
        {
            IInventory bag = Api.World.Player?.InventoryManager.GetOwnInventory(invId);
            if (bag == null) continue;
            foreach (ItemSlot slot in bag)
                if (slot?.Itemstack != null && StackUtil.Matches(slot.Itemstack, code, anyVariant))
                    count += slot.StackSize;
        }
        return count;
    }

    public void Dispose()
    {
        Api.Input.InWorldAction -= OnInWorldAction;
        // Loops over a copy, so any removal from open while dialogs close does not disturb the
        // loop.
        foreach (GuiDialog dialog in open.ToList()) dialog.TryClose();
        open.Clear();
    }

    private void OnPurseChanged(string name, ref EnumHandling handling, IAttribute data)
    {
        // Only the first open draft is told; the event's name and data are not read.
        Find<GuiDialogDraft>(_ => true)?.PurseChanged();
    }
}
