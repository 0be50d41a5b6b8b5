/*
 * Runs the server side of the contract system. The constructor builds the boards, contract
 * service, drafts, views, treasury and Discord feed, then hands the service callbacks for online
 * lookup, refresh broadcasts, staff notices and treasury delivery. Client requests arrive on one
 * network channel and go through OnRequest to Handle, which dispatches on the action string to
 * service calls and answers with toasts or view payloads through Send. The registry is stored as
 * UTF-8 JSON in the save game: it is read on SaveGameLoaded and written on GameWorldSave. Load
 * also resolves the currency that OnNowPlaying later sends to each joining player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ContratsGages;

public class CgServer
{
    /// <summary>
    /// The whole registry is kept under this single save-game key, so changing it makes existing
    /// worlds load with no contracts.
    /// </summary>
    const string SaveKey = "contratsgages-registry";

    public readonly ICoreServerAPI Api;
    public readonly CgConfig Config;
    public readonly NoticeBoards Boards;
    public readonly ContractService Service;
    public readonly DraftManager Drafts;
    public readonly Views Views;
    public readonly TreasuryBook Treasury;
    public readonly DiscordFeed Discord;
    /// <summary>
    /// Created in the constructor; Send and Broadcast both push CgResponse packets through it.
    /// </summary>
    readonly IServerNetworkChannel channel;

    public CgServer(ICoreServerAPI api, CgConfig config)
    {
        Api = api;
        Config = config;
        // Construction order matters: the service needs the boards, and drafts, views and treasury
        // all take the service.
        Boards = new NoticeBoards(api);
        Service = new ContractService(api, config, Boards);
        Drafts = new DraftManager(api, Service);
        Views = new Views(api, Service, Boards);
        Treasury = new TreasuryBook(api, Service);
        // The treasury is built after the service because it takes the service, so the service's
        // treasury reference and delivery delegate are filled in here rather than through its
        // constructor.
        Service.Treasury = Treasury;
        Service.DeliverToTreasury = Treasury.Deliver;
        Discord = new DiscordFeed(api, config, Service, Treasury);
        // The lookup yields null for players who are offline, not yet playing or without an
        // entity, as Online shows.
        Service.FindOnline = uid => Online(uid);
        // Each change notice goes to every playing client as cg.refresh carrying the contract id.
        Service.OnChanged = id => Broadcast("cg.refresh", new RefreshView { ContractId = id });
        Service.NotifyStaff = (key, args) =>
        {
            // A new actor wrapper is built for each online player, and only those whose IsStaff is
            // true get the chat line.
            foreach (var pl in api.World.AllOnlinePlayers.Cast<IServerPlayer>())
            {
                var actor = new PlayerActor(pl, api);
                if (actor.IsStaff) actor.Chat(key, args);
            }
        };

        // Requests are handled on this channel name, so the client side has to use the same name.
        channel = api.Network.GetChannel("contratsgages");
        channel.SetMessageHandler<CgRequest>(OnRequest);

        // The registry is only replaced when the save game loads, and it is only written when the
        // world is saved.
        api.Event.SaveGameLoaded += Load;
        api.Event.GameWorldSave += Save;
        api.Event.PlayerNowPlaying += OnNowPlaying;
        api.Event.PlayerDisconnect += OnDisconnect;
        api.Event.OnEntityDeath += OnEntityDeath;
        // The intervals are in milliseconds: Tick every 5 s, expeditions every 2 s, notices every
        // 30 s and Purge every 10 minutes.
        api.Event.RegisterGameTickListener(_ => Service.Tick(), 5000);
        api.Event.RegisterGameTickListener(_ => Service.CheckExpeditions(), 2000);
        api.Event.RegisterGameTickListener(_ => Service.CheckNotices(), 30000);
        api.Event.RegisterGameTickListener(_ => Service.Purge(), 600000);

        // Commands receives this whole instance, so it can reach every service exposed above.
        new Commands(this).Register();

        // Adds this mod's lines to the purse summary raised on the event bus under
        // "salarycoin:summary".
        api.Event.RegisterEventBusListener(OnPurseSummary, 0.5, "salarycoin:summary");
    }

    public PlayerActor Online(string uid)
    {
        // A fresh actor is returned on each call, and null covers an unknown uid, any connection
        // state other than Playing, and a missing entity.
        var pl = Api.World.PlayerByUid(uid) as IServerPlayer;
        if (pl == null || pl.ConnectionState != EnumClientState.Playing || pl.Entity == null) return null;
        return new PlayerActor(pl, Api);
    }

    void Load()
    {
        try
        {
            var raw = Api.WorldManager.SaveGame.GetData(SaveKey);
            // Missing or empty data leaves Service.Reg as it was, and a JSON null becomes a new
            // empty registry.
            if (raw != null && raw.Length > 0)
            {
                Service.Reg = JsonUtil.FromString<Registry>(Encoding.UTF8.GetString(raw)) ?? new Registry();
                // Migrate runs on every loaded contract before anything else reads them.
                foreach (var c in Service.Reg.Contracts.Values) c.Migrate();
            }
        }
        catch (Exception e)
        {
            // Any read or parse failure logs only the exception message and continues with an
            // empty registry.
            Api.Logger.Error("[ContratsGages] Could not read the contract registry, starting empty: " + e.Message);
            Service.Reg = new Registry();
        }
        // Currency is resolved after the registry and before draft recovery and Discord seeding,
        // on every load.
        Money.Info = Money.Resolve(Api, Config);
        Api.Logger.Notification("[ContratsGages] Currency: {0} ({1}).", Money.Info.Mode,
            string.Join(", ", Money.Info.Items.Select(i => i.Code + "=" + i.Value)));
        Drafts.RecoverAfterLoad();
        Discord.Seed();
        Api.Logger.Notification("[ContratsGages] {0} contrat(s) chargé(s).", Service.Reg.Contracts.Count);
    }

    public void Dispose() => Discord.Dispose();

    public void Save()
    {
        // The full registry is serialized on each save, and Dirty is then cleared. Other code sets
        // it, for example when a booklet start is recorded.
        Api.WorldManager.SaveGame.StoreData(SaveKey, Encoding.UTF8.GetBytes(JsonUtil.ToString(Service.Reg)));
        Service.Dirty = false;
    }

    public void OnPurseSummary(string eventName, ref EnumHandling handling, IAttribute data)
    {
        // Payloads that are not tree attributes are ignored. A missing uid becomes "", which
        // matches no issuer or taker.
        if (data is not ITreeAttribute tree) return;
        var uid = tree.GetString("uid", "");
        // Existing lines from other listeners are kept; a missing array starts an empty list.
        var lines = (tree["lines"] as StringArrayAttribute)?.value?.ToList() ?? new List<string>();
        var all = Service.Reg.Contracts.Values.ToList();
        // Pledged coins count only open, non-crown contracts issued by this uid. Example: 5 coins
        // × 3 escrowed lots plus 2 × 4 gives 23, written as "contratsgages:purse-pledged\t23".
        int pledged = all.Where(c => c.IsOpen && !c.Crown && c.IssuerUid == uid).Sum(c => c.CoinsPerLot * c.EscrowedLots);
        // Counts engagements, so two in-progress lots on one contract count as 2.
        int works = all.Sum(c => c.Engagements.Count(e => e.TakerUid == uid && e.State == EngagementState.EnCours));
        // Counts contracts, not engagements: two filled lots on one contract add one entry and its
        // CoinsPerLot once to the sum on the next lines.
        var collect = all.Where(c => c.Engagements.Any(e => e.TakerUid == uid && e.State == EngagementState.Rempli)).ToList();
        if (pledged > 0) lines.Add("contratsgages:purse-pledged\t" + pledged);
        if (works > 0) lines.Add("contratsgages:purse-works\t" + works);
        if (collect.Count > 0) lines.Add("contratsgages:purse-to-collect\t" + collect.Count + "\t" + collect.Sum(c => c.CoinsPerLot));
        tree["lines"] = new StringArrayAttribute(lines.ToArray());
    }

    void OnNowPlaying(IServerPlayer player)
    {
        var actor = new PlayerActor(player, Api);
        // The client gets the currency description before any pending deliveries are handed over.
        Send(player, "cg.currency", Money.Info);
        Service.DeliverPending(actor);
        // The board name sync waits 3 seconds and is skipped if the player has left by then.
        if (Config.SyncRpNamesToNoticeBoard)
            Api.Event.RegisterCallback(_ =>
            {
                if (player.ConnectionState == EnumClientState.Playing) Boards.SetDisplayName(player.PlayerUID, player.PlayerName, RpName.Of(player));
            }, 3000);
    }

    void OnDisconnect(IServerPlayer player)
    {
        Drafts.OnLeave(player);
    }

    void OnEntityDeath(Entity entity, DamageSource source)
    {
        // Player deaths and entities without a code never count as kills.
        if (entity?.Code == null || entity is EntityPlayer) return;
        // Only kills whose cause entity is a player entity with a server player are credited,
        // keyed by that player's uid and the victim's code.
        if (source?.GetCauseEntity() is EntityPlayer slayer && slayer.Player is IServerPlayer pl)
            Service.OnKill(pl.PlayerUID, entity.Code);
    }

    // ==================================================================
    //  Items
    // ==================================================================

    public void UsePaper(IServerPlayer player, ItemSlot slot)
    {
        // Dispatches on the paper kind; an unrecognized kind does nothing.
        var kind = Papers.KindOf(slot.Itemstack);
        var actor = new PlayerActor(player, Api);
        switch (kind)
        {
            case "formulaire":
                OpenDraft(player, actor);
                break;
            case "contrat":
                // Contract papers carry both the contract id and the engagement number, while a
                // "souche" carries only the contract id.
                SendContract(player, actor, slot.Itemstack.Attributes.GetInt("cgContract"), "taker", slot.Itemstack.Attributes.GetInt("cgNo"));
                break;
            case "souche":
                SendContract(player, actor, slot.Itemstack.Attributes.GetInt("cgContract"), "issuer");
                break;
            case "livret":
                OpenLivret(player, actor, slot);
                break;
            case "comptes":
                Send(player, "cg.ledger-view", Treasury.View(actor));
                break;
        }
    }

    /// <summary>
    /// The draft inventory is opened first, so its id and current escrow contents can go into the
    /// context sent to the client.
    /// </summary>
    void OpenDraft(IServerPlayer player, PlayerActor actor)
    {
        var inv = Drafts.Open(player);
        // Only staff receive the treasury list, sorted by name. MaxWanted is clamped to
        // 1..WantedSlots, so a configured 0 becomes 1 and anything above the slot count becomes
        // the slot count.
        var ctx = new DraftContext
        {
            Staff = actor.IsStaff,
            CoinsEnabled = Money.Enabled,
            PurseMode = Money.IsPurse,
            PurseBalance = actor.Balance,
            TreasuryMode = Config.CrownTreasury,
            Treasuries = actor.IsStaff
                ? Service.Reg.Treasuries.Values.OrderBy(t => t.Name)
                    .Select(t => new TreasuryDto { Id = t.Id, Name = t.Name, Content = TreasuryBook.What(t.Value, t.Items, actor.Lang) }).ToList()
                : new List<TreasuryDto>(),
            RequireWritingTool = Config.RequireInkAndQuill,
            HasWritingTool = HasWritingTool(player),
            IssuerName = actor.Name,
            CrownDefaultName = Config.CrownDefaultName,
            InventoryId = inv.InventoryID,
            Escrow = Drafts.Contents(player.PlayerUID).Select(StackData.From).ToList(),
            Boards = Views.BoardsNear(player, actor),
            Waypoints = Waypoints(player.PlayerUID),
            Creatures = Creatures.List(Api, actor.Lang),
            Durations = Config.DurationChoices,
            DefaultDays = Config.DefaultDays,
            RealClock = Config.RealClock,
            MaxLots = Config.MaxLots,
            MaxTitle = Config.MaxTitleLength,
            MaxText = Config.MaxTextLength,
            MaxQuality = Config.MaxQualityLength,
            MaxRadius = Config.MaxRadius,
            MaxWanted = Math.Clamp(Config.MaxWantedItems, 1, CgConfig.WantedSlots),
            OpenContracts = Service.OpenCount(player.PlayerUID),
            MaxOpen = Config.MaxOpenContractsPerIssuer,
            PlayerX = player.Entity.Pos.X,
            PlayerY = player.Entity.Pos.Y,
            PlayerZ = player.Entity.Pos.Z,
            SpawnX = Api.World.DefaultSpawnPosition.X,
            SpawnZ = Api.World.DefaultSpawnPosition.Z,
            NowHours = Api.World.Calendar.TotalHours,
            Themes = Boards.ThemeNames(),
        };
        Send(player, "cg.draft-opened", ctx);
    }

    /// <summary>
    /// Reach is measured from the entity position to the block centre with one block of slack: with
    /// BoardReach 4, up to 5 blocks away passes.
    /// </summary>
    bool Near(IServerPlayer player, BlockPos pos)
        => player.Entity != null && player.Entity.Pos.XYZ.DistanceTo(pos.ToVec3d().Add(0.5, 0.5, 0.5)) <= Config.BoardReach + 1;

    void NameTreasury(IServerPlayer player, PlayerActor actor, PlaceDto place)
    {
        // A null place gives the same staff-only error as a non-staff player.
        if (place == null || !actor.IsStaff) { actor.Toast("error", "err-staff-only"); return; }
        var pos = BlockEntityCgTronc.PosOf(place);
        var name = (place.Name ?? "").Replace("\n", " ").Trim();
        // Newlines become spaces before trimming. The name must then be 1 to 48 characters long,
        // the block must be in reach and the block entity must be a treasury.
        if (name.Length == 0 || name.Length > 48 || !Near(player, pos)
            || Api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityCgTreasury be)
        { actor.Toast("error", "err-treasury-name"); return; }
        // Attach runs before Rename on every successful naming.
        Treasury.Attach(be);
        Treasury.Rename(be, name, actor);
        actor.Toast("info", "toast-treasury-named", name);
    }

    /// <summary>True if the player holds something flagged as a writing tool in the left hand.</summary>
    public static bool HasWritingTool(IServerPlayer player)
    {
        var stack = player.Entity?.LeftHandItemSlot?.Itemstack;
        return stack?.Collectible?.Attributes?.IsTrue("writingTool") ?? false;
    }

    /// <summary>Waypoints the player owns.</summary>
    List<WaypointDto> Waypoints(string uid)
    {
        var list = new List<WaypointDto>();
        try
        {
            // If the map manager or the waypoint layer is absent, an empty list is returned.
            var mapManager = Api.ModLoader.GetModSystem<WorldMapManager>(true);
            var layer = mapManager?.MapLayers.OfType<WaypointMapLayer>().FirstOrDefault();
            if (layer == null) return list;
            foreach (var wp in layer.Waypoints.Where(w => w.OwningPlayerUid == uid))
                list.Add(new WaypointDto { Title = wp.Title ?? "", Icon = wp.Icon ?? "", X = wp.Position.X, Y = wp.Position.Y, Z = wp.Position.Z });
        }
        catch (Exception e) { Api.Logger.Warning("[ContratsGages] Could not read waypoints: " + e.Message); }
        // Because the catch only logs, a failure part way through returns the waypoints gathered
        // up to that point.
        return list;
    }

    void OpenLivret(IServerPlayer player, PlayerActor actor, ItemSlot slot)
    {
        var stack = slot.Itemstack;
        var owner = stack.Attributes.GetString("cgOwnerUid", "");
        var ownerName = stack.Attributes.GetString("cgOwnerName", "");
        // A booklet with no owner is bound to whoever opens it first, and the slot is marked dirty
        // so the new attributes are kept.
        if (owner.Length == 0)
        {
            owner = player.PlayerUID;
            ownerName = actor.Name;
            stack.Attributes.SetString("cgOwnerUid", owner);
            stack.Attributes.SetString("cgOwnerName", ownerName);
            slot.MarkDirty();
        }
        // The start hour is recorded only when the owner opens their own booklet for the first
        // time; another reader never sets it.
        if (!Service.Reg.LivretSince.ContainsKey(owner) && owner == player.PlayerUID)
        {
            Service.Reg.LivretSince[owner] = Api.World.Calendar.TotalHours;
            Service.Dirty = true;
        }
        Send(player, "cg.livret-view", Views.Livret(owner, ownerName, actor));
    }

    void SendContract(IServerPlayer player, PlayerActor actor, int cid, string role, int no = 0)
    {
        var c = Service.Get(cid);
        if (c == null) { actor.Toast("error", "err-unknown"); return; }
        // An issuer view that is not backed by the service becomes a staff view for staff and a
        // public one for everyone else.
        if (role == "issuer" && !Service.IsIssuer(actor, c)) role = actor.IsStaff ? "staff" : "public";
        if (role == "taker")
        {
            // A taker view holds only if the engagement with that number belongs to this player;
            // otherwise the player gets the public view.
            if (c.Engagement(no)?.TakerUid != actor.Uid) role = "public";
        }
        // Issuer and staff both get the "souche" view; every other role gets the contract view.
        Send(player, role is "issuer" or "staff" ? "cg.souche-view" : "cg.contract-view", Views.Contract(c, actor, role, no));
    }

    // ==================================================================
    //  Requests
    // ==================================================================

    void OnRequest(IServerPlayer player, CgRequest req)
    {
        var actor = new PlayerActor(player, Api);
        try
        {
            // Every action runs inside this guard, so a throwing handler logs the action with the
            // full exception and the player sees only a generic error toast.
            Handle(player, actor, req);
        }
        catch (Exception e)
        {
            Api.Logger.Error("[ContratsGages] Request {0} failed: {1}", req.Action, e);
            actor.Toast("error", "err-internal");
        }
    }

    void Handle(IServerPlayer player, PlayerActor actor, CgRequest req)
    {
        // Unknown actions fall through silently.
        switch (req.Action)
        {
            case "cg.use":
                // Acts on the server's own active hotbar slot, not on anything named by the
                // client.
                UsePaper(player, player.InventoryManager.ActiveHotbarSlot);
                break;

            case "cg.draft-close":
                Drafts.Close(player, true);
                break;

            case "cg.draft-boards":
                Send(player, "cg.draft-boards-result", Views.BoardsNear(player, actor));
                break;

            case "cg.treasury-name":
                NameTreasury(player, actor, JsonUtil.FromString<PlaceDto>(req.Json));
                break;

            case "cg.tronc-give":
            {
                var place = JsonUtil.FromString<PlaceDto>(req.Json);
                // A bad place, a block out of reach or the wrong block entity ends the request
                // without any reply.
                if (place == null || !Near(player, BlockEntityCgTronc.PosOf(place))) break;
                if (Api.World.BlockAccessor.GetBlockEntity(BlockEntityCgTronc.PosOf(place)) is not BlockEntityCgTronc be) break;
                Reply(actor, Treasury.Give(be, actor, place.Amount));
                break;
            }

            case "cg.draft-seal":
                Seal(player, actor, JsonUtil.FromString<DraftSpec>(req.Json));
                break;

            case "cg.view":
            {
                var c = Service.Get(req.ContractId);
                if (c == null) { actor.Toast("error", "err-unknown"); return; }
                // The player's latest active engagement wins over req.No. The role is staff only
                // when "staff" is requested by a staff member; otherwise it is issuer, then taker
                // if such an engagement exists, then public.
                var eng = c.Engagements.LastOrDefault(e => e.TakerUid == actor.Uid && e.State.IsActive());
                var role = req.Json == "staff" && actor.IsStaff ? "staff" :
                    Service.IsIssuer(actor, c) ? "issuer" : eng != null ? "taker" : "public";
                SendContract(player, actor, c.Id, role, eng?.No ?? req.No);
                break;
            }

            case "cg.view-paper":
                SendContract(player, actor, req.ContractId, "taker", req.No);
                break;

            case "cg.view-souche":
                SendContract(player, actor, req.ContractId, "issuer");
                break;

            case "cg.take":
            {
                var o = Service.Take(actor, req.ContractId, out var eng);
                Reply(actor, o);
                // On success the paper is given, the client's board view is closed, and the new
                // engagement opens in the taker view.
                if (o.Ok && eng != null)
                {
                    var c = Service.Get(req.ContractId);
                    var paper = Papers.ContractFor(Api.World, c, eng);
                    if (paper != null) actor.Give(paper);
                    Send(player, "cg.close", new RefreshView { ContractId = c.Id });
                    SendContract(player, actor, c.Id, "taker", eng.No);
                }
                break;
            }

            case "cg.deliver":
                Reply(actor, Service.DeliverAtBoard(actor, req.ContractId, req.No));
                break;

            case "cg.abandon":
                Reply(actor, Service.Abandon(actor, req.ContractId, req.No));
                break;

            case "cg.dispute":
                Reply(actor, Service.Dispute(actor, req.ContractId, req.No, req.Json));
                break;

            case "cg.offer":
            {
                var o = Service.Offer(actor, req.ContractId, req.No, req.Json, out var to);
                Reply(actor, o);
                // Only a recipient that is a player actor is sent the offer view. Crown contracts
                // show their stored issuer name; other contracts show the sender's name.
                if (o.Ok && to is PlayerActor tp)
                {
                    var c = Service.Get(req.ContractId);
                    var issuerName = c.Crown ? c.IssuerName : actor.Name;
                    Send(tp.Player, "cg.offer-view", Views.Offer(c, c.Engagement(req.No), tp, issuerName, Service.OfferReview(c.Id, req.No)));
                }
                break;
            }

            case "cg.offer-answer":
                // Only the exact string "yes" accepts; any other text declines.
                Reply(actor, Service.Answer(actor, req.ContractId, req.No, req.Json == "yes"));
                break;

            case "cg.extend":
                Reply(actor, Service.Extend(actor, req.ContractId, false, 0));
                break;

            case "cg.cancel-free":
                Reply(actor, Service.CancelFree(actor, req.ContractId));
                break;

            case "cg.repost":
            {
                // An empty Json takes the first board within reach. Without an eye position both
                // the board and its problem are null.
                var board = actor.Eye == null ? null : Boards.FindNear(actor.Eye, Config.BoardReach).FirstOrDefault(b => req.Json.Length == 0 || b.Id == req.Json);
                Reply(actor, Service.Repost(actor, req.ContractId, board, board == null ? null : Boards.PostProblem(player, board)));
                break;
            }

            case "cg.registry":
                if (!actor.IsStaff) break;
                Send(player, "cg.registry-view", Views.Registry(actor));
                break;

            case "cg.staff":
                // Non-staff requests are dropped without a reply.
                if (!actor.IsStaff) break;
                var action = JsonUtil.FromString<StaffAction>(req.Json);
                var o2 = action.Action switch
                {
                    "settle" => Service.StaffSettle(actor, req.ContractId, req.No),
                    "refund" => Service.StaffRefund(actor, req.ContractId, req.No),
                    "cancel" => Service.StaffCancel(actor, req.ContractId),
                    "extend" => Service.Extend(actor, req.ContractId, true, 0),
                    _ => Outcome.Fail("err-unknown"),
                };
                Reply(actor, o2);
                // The registry view is resent after every staff action, failed ones included, so
                // the list stays current.
                Send(player, "cg.registry-view", Views.Registry(actor));
                break;
        }
    }

    void Seal(IServerPlayer player, PlayerActor actor, DraftSpec spec)
    {
        // A body that does not parse ends sealing without any reply.
        if (spec == null) return;
        var slot = FindForm(player);
        if (slot == null) { actor.Toast("error", "err-no-form"); return; }
        // The crown flag is honoured only for staff, and crown drafts skip the ink-and-quill
        // check.
        var crown = spec.Crown && actor.IsStaff;
        if (Config.RequireInkAndQuill && !crown && !HasWritingTool(player)) { actor.Toast("error", "err-no-quill"); return; }

        var board = actor.Eye == null ? null : Boards.FindNear(actor.Eye, Config.BoardReach).FirstOrDefault(b => b.Id == spec.BoardId);
        var problem = board == null ? null : Boards.PostProblem(player, board);
        var contents = Drafts.Contents(player.PlayerUID);
        // If Post fails, nothing is consumed: the form, the escrow and the open draft stay as they
        // were.
        var o = Service.Post(actor, spec, contents, board, problem, out var c);
        if (!o.Ok || c == null)
        {
            Reply(actor, o);
            return;
        }
        // Escrow is consumed before the draft closes, and Close gets false here where the client's
        // close request passes true.
        Drafts.Consume(player.PlayerUID);
        Drafts.Close(player, false);

        // One form is taken from the slot FindForm found, which need not be the active hotbar
        // slot.
        slot.TakeOut(1);
        slot.MarkDirty();
        var souche = Papers.SoucheFor(Api.World, c);
        if (souche != null) actor.Give(souche);
        Api.World.PlaySoundAt(new AssetLocation("game:sounds/player/seal"), player.Entity, null, true, 12);
        // The toast text is rendered in the actor's language from the outcome key and arguments
        // before it is sent.
        Send(player, "cg.sealed", new SealedView { ContractId = c.Id, Text = L.In(actor.Lang, o.Key, o.Args) });
    }

    static ItemSlot FindForm(IServerPlayer player)
    {
        // The active slot is checked first, then the hotbar and then the backpack, and the first
        // form found wins.
        var active = player.InventoryManager.ActiveHotbarSlot;
        if (Papers.KindOf(active?.Itemstack) == "formulaire") return active;
        foreach (var invId in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
        {
            var inv = player.InventoryManager.GetOwnInventory(invId);
            if (inv == null) continue;
            foreach (var slot in inv)
                if (Papers.KindOf(slot?.Itemstack) == "formulaire") return slot;
        }
        return null;
    }

    /// <summary>
    /// Successful outcomes show as info toasts and failures as errors, with the outcome's key and
    /// arguments.
    /// </summary>
    void Reply(PlayerActor actor, Outcome o) => actor.Toast(o.Ok ? "info" : "error", o.Key, o.Args);

    // ==================================================================
    //  Sending
    // ==================================================================

    public void Send(IServerPlayer player, string action, object payload)
        => channel.SendPacket(new CgResponse { Action = action, Json = JsonUtil.ToString(payload) }, player);

    void Broadcast(string action, object payload)
    {
        var response = new CgResponse { Action = action, Json = JsonUtil.ToString(payload) };
        // Only players in the Playing state receive the packet, and nothing is sent when no such
        // player is online.
        var all = Api.World.AllOnlinePlayers.Cast<IServerPlayer>().Where(p => p.ConnectionState == EnumClientState.Playing).ToArray();
        if (all.Length > 0) channel.SendPacket(response, all);
    }
}
