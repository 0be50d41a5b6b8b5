/*
 * Builds the dialog DTOs for the contract sheet, the taker's offer, a crafter's ledger, the staff
 * registry and the list of nearby boards. Each method reads the current contracts and history from
 * ContractService and boards from NoticeBoards, then renders every text in the viewer's language
 * through L and GameDate. Permission checks come from the service as a language key, or null when
 * the action is allowed; the views set each Can flag from that null test and translate the key
 * into the matching Problem text. Nothing is cached between calls, and the calendar is read from
 * the world on each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ContratsGages;

/// <summary>
/// Builds the DTOs the dialogs are rendered from. The views are never stored: they are computed at the moment a
/// dialog is requested, from the viewer and from their role on the contract (the issuer sees the fulfilment lots;
/// the taker sees his own; an outsider sees the notice and the taking conditions).
/// </summary>
public class Views
{
    private readonly ICoreServerAPI sapi;
    private readonly ContractService service;
    private readonly NoticeBoards boards;

    public Views(ICoreServerAPI sapi, ContractService service, NoticeBoards boards)
    {
        this.sapi = sapi;
        this.service = service;
        this.boards = boards;
    }

    /// <summary>
    /// Re-read on each access, so dates follow the world's current calendar settings.
    /// </summary>
    private IGameCalendar Cal => sapi.World.Calendar;

    /// <summary>
    /// The contract dialog. In taker role, engagement `no` is shown when it is the viewer's own;
    /// in issuer role or staff, all engagements are shown.
    /// </summary>
    public ContractView Contract(Contract c, IActor viewer, string role, int no = 0)
    {
        string lang = viewer.Lang;
        CgConfig config = service.Config;
        // Staff powers need both the staff flag and the "staff" role, so a staff member who opens
        // a contract as "taker" sees only the taker view.
        bool staff = viewer.IsStaff && role == "staff";
        bool issuerSide = role == "issuer" || staff;

        // Fields shared by every role. OnBoard is true while the contract still has a board
        // message, i.e. a nonzero MessageId.
        var view = new ContractView
        {
            Id = c.Id,
            Ref = c.Reference,
            Kind = c.Kind,
            Crown = c.Crown,
            Anonymous = c.Anonymous,
            Header = c.Crown ? L.In(lang, "notice-header-crown", c.IssuerName) : L.In(lang, "notice-header-" + EnumKeys.Key(c.Kind)),
            KindText = L.Kind(c.Kind, lang),
            Title = c.Title,
            Text = c.Text,
            IssuerLine = IssuerLine(c, lang, issuerSide),
            CreatedText = GameDate.Format(Cal, c.CreatedHours, lang),
            DeadlineText = Term.Full(c, Cal, config.GraceHours, lang),
            DeadlinePassed = service.Passed(c),
            BoardName = c.BoardName,
            OnBoard = c.MessageId != 0,
            Remise = c.Remise,
            RemiseText = L.RemiseText(c.Remise, lang),
            Wants = c.Wants.Select(w => new WantView
            {
                Item = w.Item,
                Name = w.Item == null ? "?" : w.Item.Name(sapi.World, lang),
                Quantity = w.Quantity,
                AnyVariant = w.AnyVariant,
                Pattern = w.Item != null && w.AnyVariant ? StackUtil.VariantPattern(w.Item.Code) : ""
            }).ToList(),
            Quantity = c.Quantity,
            CreatureName = c.CreatureName,
            HasPlace = c.Kind == ContractKind.Expedition,
            PlaceName = c.PlaceName,
            Radius = c.Radius,
            TargetX = c.TargetX,
            TargetY = c.TargetY,
            TargetZ = c.TargetZ,
            Coins = c.CoinsPerLot,
            Reward = c.RewardPerLot,
            RewardText = NoticeText.RewardSummary(c.CoinsPerLot, c.RewardPerLot, sapi.World, lang, 6),
            Lots = c.Lots,
            Free = c.FreeLots,
            Engaged = c.EngagedLots,
            Settled = c.SettledLots,
            Role = role,
            Staff = viewer.IsStaff,
            SpawnX = sapi.World.DefaultSpawnPosition.X,
            SpawnZ = sapi.World.DefaultSpawnPosition.Z
        };

        // The viewer's own engagement (taker view).
        Engagement mine = role == "taker" ? c.Engagement(no) : null;
        // The taker view needs both the "taker" role and an engagement owned by the viewer. With
        // another player's engagement number, mine is rejected; since issuerSide is false without
        // the issuer or staff role, the viewer falls through to the outsider branch.
        if (mine != null && mine.TakerUid == viewer.Uid)
        {
            view.Mine = EngagementView(c, mine, viewer, lang, false);
            string problem = service.DeliverProblem(viewer, c, mine);
            view.CanDeliver = problem == null;
            view.DeliverProblem = problem == null ? "" : L.In(lang, problem);
            view.DeliverLabel = L.In(lang, c.Kind == ContractKind.Commande ? "doc-deliver" : "doc-claim");
            // Abandoning and disputing are offered only while the engagement is EnCours or Rempli.
            view.CanAbandon = mine.State == EngagementState.EnCours || mine.State == EngagementState.Rempli;
            view.CanDispute = view.CanAbandon;
            // StampFor has no side effects, so calling it twice yields the same word and colour.
            view.Stamp = StampFor(mine.State, lang).Word;
            view.StampColor = StampFor(mine.State, lang).Color;
        }
        else if (issuerSide)
        {
            // Engagements are listed in ascending engagement number, each built with the
            // issuer-side actions.
            view.Engagements = c.Engagements.OrderBy(e => e.No).Select(e => EngagementView(c, e, viewer, lang, true)).ToList();
            bool issuer = service.IsIssuer(viewer, c);
            // Staff bypass the extension cap. With MaxExtensions 2 and Extensions 2, the issuer is
            // refused with err-extend-max while staff may still extend; a contract that is no
            // longer open is refused for everyone.
            view.CanExtend = (issuer || staff) && c.IsOpen && (staff || c.Extensions < config.MaxExtensions);
            view.ExtendProblem = view.CanExtend ? "" : L.In(lang, c.IsOpen ? "err-extend-max" : "err-closed", config.MaxExtensions);
            // Cancelling free lots needs at least one free lot left on an open contract.
            view.CanCancelFree = (issuer || staff) && c.IsOpen && c.FreeLots > 0;
            string repostProblem = service.RepostProblem(viewer, c);
            view.CanRepost = repostProblem == null;
            view.RepostProblem = repostProblem == null ? "" : L.In(lang, repostProblem);
            var stamp = ContractStamp(c, lang);
            view.Stamp = stamp.Word;
            view.StampColor = stamp.Color;
            if (staff)
            {
                // Only staff see the journal, each line as the formatted date, a dash, and the
                // recorded key rendered with its stored arguments.
                view.Journal = c.Journal.Select(j => GameDate.Format(Cal, j.Hours, lang) + " — " + L.Render(lang, j.Key, j.Args)).ToList();
            }
        }
        else
        {
            // Outsider branch: only whether the contract can be taken, plus the contract-level
            // stamp.
            string problem = service.TakeProblem(viewer, c);
            view.CanTake = problem == null;
            view.TakeProblem = problem == null ? "" : L.In(lang, problem);
            var stamp = ContractStamp(c, lang);
            view.Stamp = stamp.Word;
            view.StampColor = stamp.Color;
            // "Full" is shown only when no other stamp applies (open and not past the deadline)
            // and every lot is engaged or settled.
            if (view.Stamp.Length == 0 && c.FreeLots == 0)
            {
                view.Stamp = L.In(lang, "stamp-full");
                view.StampColor = "gray";
            }
        }
        return view;
    }

    private EngagementView EngagementView(Contract c, Engagement e, IActor viewer, string lang, bool issuerSide)
    {
        // Prime progress is counted against the contract quantity; every other kind has a target
        // of 1.
        int target = c.Kind == ContractKind.Prime ? c.Quantity : 1;
        var view = new EngagementView
        {
            No = e.No,
            TakerName = e.TakerName,
            TakenText = GameDate.Format(Cal, e.TakenHours, lang),
            State = e.State,
            StateText = L.State(e.State, lang),
            Progress = e.Progress,
            Target = target,
            Review = e.Review,
            DisputeNote = e.DisputeNote,
            Online = service.FindOnline(e.TakerUid) != null,
            ProgressText = c.Kind switch
            {
                ContractKind.Prime => L.In(lang, "doc-progress-prime", e.Progress, c.Quantity),
                ContractKind.Expedition => L.In(lang, e.State == EngagementState.Rempli || e.State == EngagementState.Regle ? "doc-place-reached" : "doc-place-not-reached"),
                _ => ""
            }
        };
        // Offer and staff-settle actions are computed only for issuer-side views; the out value of
        // OfferProblem is discarded here.
        if (issuerSide)
        {
            string problem = service.OfferProblem(viewer, c, e, out _);
            view.CanOffer = problem == null;
            view.OfferProblem = problem == null ? "" : L.In(lang, problem);
            // Staff may settle only engagements whose state counts as active.
            view.CanStaffSettle = viewer.IsStaff && e.State.IsActive();
        }
        return view;
    }

    /// <summary>The issuer line: named, anonymous, or anonymous with his revealed reputation.</summary>
    public static string IssuerLine(Contract c, string lang, bool reveal)
    {
        // An anonymous issuer is hidden unless reveal is set. When revealed, the name is wrapped
        // in the anonymous-revealed phrase; any non-empty quality is then appended through
        // ui-issuer-quality.
        if (c.Anonymous && !reveal)
        {
            return L.In(lang, "ui-anonymous");
        }
        string who = c.IssuerName;
        if (c.Anonymous)
        {
            who = L.In(lang, "ui-anonymous-revealed", who);
        }
        return c.IssuerQuality.Length > 0 ? L.In(lang, "ui-issuer-quality", who, c.IssuerQuality) : who;
    }

    /// <summary>
    /// Checked in order: cancelled (red), closed (green), then past the deadline (gray, "expired"
    /// or "due" by the Expired flag). An open contract still within its deadline yields an empty
    /// word and colour, which callers treat as no stamp.
    /// </summary>
    private (string Word, string Color) ContractStamp(Contract c, string lang)
    {
        if (c.State == ContractState.Annule)
        {
            return (L.In(lang, "stamp-cancelled"), "red");
        }
        if (c.State == ContractState.Clos)
        {
            return (L.In(lang, "stamp-closed"), "green");
        }
        if (service.Passed(c))
        {
            return ((c.Expired ? L.In(lang, "stamp-expired") : L.In(lang, "stamp-due")), "gray");
        }
        return ("", "");
    }

    /// <summary>
    /// Any engagement state not listed here falls back to the gray "expired" stamp.
    /// </summary>
    private static (string Word, string Color) StampFor(EngagementState state, string lang) => state switch
    {
        EngagementState.EnCours => (L.In(lang, "stamp-taken"), "blue"),
        EngagementState.Rempli => (L.In(lang, "stamp-fulfilled"), "amber"),
        EngagementState.Regle => (L.In(lang, "stamp-settled"), "green"),
        EngagementState.Litige => (L.In(lang, "stamp-dispute"), "purple"),
        EngagementState.Rembourse => (L.In(lang, "stamp-refunded"), "red"),
        EngagementState.Abandonne => (L.In(lang, "stamp-abandoned"), "gray"),
        _ => (L.In(lang, "stamp-expired"), "gray")
    };

    /// <summary>The offer dialog shown to a taker for one engagement.</summary>
    public OfferView Offer(Contract c, Engagement e, IActor taker, string issuerName, string review)
    {
        string lang = taker.Lang;
        return new OfferView
        {
            ContractId = c.Id,
            No = e.No,
            Ref = c.Reference + "-" + e.No,
            IssuerName = issuerName,
            Title = c.Title,
            GiveItems = c.Kind == ContractKind.Commande ? c.Wants.Where(w => w.Item != null).Select(w => w.Item.WithSize(w.Quantity)).ToList() : new(),
            GiveText = c.Kind switch
            {
                ContractKind.Commande => NoticeText.WantsSummary(c.Wants, sapi.World, lang),
                ContractKind.Prime => L.In(lang, "offer-give-prime", c.Quantity, c.CreatureName),
                ContractKind.Expedition => L.In(lang, "offer-give-expedition", c.PlaceName),
                _ => L.In(lang, "offer-give-ouvrage")
            },
            Coins = c.CoinsPerLot,
            Reward = c.RewardPerLot,
            RewardText = NoticeText.RewardSummary(c.CoinsPerLot, c.RewardPerLot, sapi.World, lang, 6),
            Review = review,
            Seconds = service.Config.OfferSeconds
        };
    }

    /// <summary>The history ledger of a crafter, as seen by `viewer`.</summary>
    public LivretView Livret(string ownerUid, string ownerName, IActor viewer)
    {
        string lang = viewer.Lang;
        // A crafter with no history gets an empty list, so Total and Coins are both 0.
        List<HistoryEntry> history = service.Reg.History.TryGetValue(ownerUid, out List<HistoryEntry> entries)
            ? entries
            : new List<HistoryEntry>();
        var view = new LivretView
        {
            OwnerName = ownerName,
            Mine = ownerUid == viewer.Uid,
            Total = history.Count,
            Coins = history.Sum(x => x.Coins)
        };
        // SinceText stays unset when no ledger start time is recorded for the owner.
        if (service.Reg.LivretSince.TryGetValue(ownerUid, out double since))
        {
            view.SinceText = GameDate.Format(Cal, since, lang);
        }
        foreach (HistoryEntry entry in history)
        {
            // ByKind is indexed by the kind's numeric value, so it needs one slot per ContractKind
            // value.
            view.ByKind[(int)entry.Kind]++;
        }
        // Newest settlement first. Ref pads the contract id to four digits, so contract 7,
        // engagement 2 gives "0007-2"; an empty issuer name is shown as anonymous.
        view.Entries = history.OrderByDescending(x => x.SettledHours).Select(x => new LivretEntry
        {
            DateText = GameDate.Format(Cal, x.SettledHours, lang),
            Ref = x.ContractId.ToString("0000") + "-" + x.No,
            Title = x.Title,
            Kind = x.Kind,
            IssuerName = x.IssuerName.Length > 0 ? x.IssuerName : L.In(lang, "ui-anonymous"),
            RewardText = NoticeText.RewardSummary(x.Coins, x.Stacks, sapi.World, lang, 3),
            Review = x.Review
        }).ToList();
        return view;
    }

    /// <summary>The registry of all contracts, newest first, each with the tab it belongs to.</summary>
    public RegistryView Registry(IActor viewer)
    {
        string lang = viewer.Lang;
        var view = new RegistryView();
        // Higher ids are listed first, so the most recently created contracts lead.
        foreach (Contract c in service.Reg.Contracts.Values.OrderByDescending(c => c.Id))
        {
            bool dispute = c.Engagements.Any(e => e.State == EngagementState.Litige);
            // Tab precedence: any disputed engagement wins, then closed for contracts no longer
            // open, then active when a lot is engaged, else posted. An open contract with one
            // engaged lot and no dispute lands in "active".
            string tab = dispute ? "dispute" : !c.IsOpen ? "closed" : c.EngagedLots > 0 ? "active" : "posted";
            // Same precedence for the status word: dispute, cancelled, closed, past the deadline
            // (expired or due), then whether the notice is still on a board.
            string status = dispute ? L.In(lang, "stamp-dispute")
                : c.State == ContractState.Annule ? L.In(lang, "stamp-cancelled")
                : c.State == ContractState.Clos ? L.In(lang, "stamp-closed")
                : service.Passed(c) ? L.In(lang, c.Expired ? "stamp-expired" : "stamp-due")
                : c.MessageId == 0 ? L.In(lang, "reg-unposted") : L.In(lang, "reg-posted");
            view.Rows.Add(new RegistryRow
            {
                Id = c.Id,
                Ref = c.Reference,
                Title = c.Title,
                Kind = c.Kind,
                IssuerName = c.IssuerName,
                BoardName = c.BoardName,
                Status = status,
                DeadlineText = Term.Short(c, Cal, lang),
                Lots = c.Lots,
                Free = c.FreeLots,
                Engaged = c.EngagedLots,
                Settled = c.SettledLots,
                Dispute = dispute,
                Tab = tab
            });
        }
        return view;
    }

    /// <summary>The notice boards within reach of the crafter, and whether he may post on each of them now.</summary>
    public List<BoardDto> BoardsNear(IServerPlayer player, PlayerActor actor)
    {
        var dtos = new List<BoardDto>();
        // Without an eye position there is no point to search from, so no boards are returned.
        if (actor.Eye == null)
        {
            return dtos;
        }
        // Boards within the configured reach of the eye; a null PostProblem means the crafter may
        // post there now.
        foreach (BoardInfo board in boards.FindNear(actor.Eye, service.Config.BoardReach))
        {
            string problem = boards.PostProblem(player, board);
            dtos.Add(new BoardDto
            {
                Id = board.Id,
                Name = board.Name,
                Distance = NoticeBoards.Distance(actor.Eye, board.Pos),
                CanPost = problem == null,
                Problem = problem == null ? "" : L.In(actor.Lang, problem),
                Papers = board.Papers,
                MaxPapers = board.MaxPapers
            });
        }
        return dtos;
    }
}
